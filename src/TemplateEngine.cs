/*
 * Renders a text template against a context dictionary in three passes over the whole string:
 * foreach blocks, then if blocks, then {{ %obj.Prop% }} placeholders. A foreach calls a
 * Func<string, IEnumerable<object>> from the context with the raw text inside its parentheses. It
 * renders the body once per item through Render, with the item added under its name to a copy of
 * the context. Ifs and placeholders inside a body therefore see the item, while the outer context
 * stays unchanged. Conditions compare the ToString text of context values, and placeholders read
 * public properties by reflection. Each pass matches its regex against the template as it stood
 * when the pass began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class TemplateEngine
{
    public string Render(string template, Dictionary<string, object> context)
    {
        template = ProcessForeach(template, context);
        template = ProcessIf(template, context);
        template = ProcessVariables(template, context);
        return template;
    }

    private string ProcessForeach(string template, Dictionary<string, object> context)
    {
        // {{ foreach %item% in %collection(args)% }} ... {{ endforeach }}
        var foreachRegex = new Regex(@"{{ foreach %(\w+)% in %(\w+)(\((.*?)\))% }}(.*?){{ endforeach }}", RegexOptions.Singleline);
        // The parentheses are required, so a collection is written %name()% even with no
        // arguments, and its function then gets an empty string; the lazy body ends at the first
        // {{ endforeach }} after the opening tag.
        foreach (Match match in foreachRegex.Matches(template))
        {
            string itemName = match.Groups[1].Value;
            string collectionName = match.Groups[2].Value;
            string parameters = match.Groups[4].Value;
            string innerTemplate = match.Groups[5].Value;

            // When the name is missing, is not a function of that exact type, or returns null, the
            // block stays in the text unchanged.
            if (context.ContainsKey(collectionName))
            {
                var collectionFunc = context[collectionName] as Func<string, IEnumerable<object>>;
                if (collectionFunc != null)
                {
                    var collection = collectionFunc(parameters);
                    if (collection != null)
                    {
                        string result = "";
                        foreach (var item in collection)
                        {
                            var innerContext = new Dictionary<string, object>(context);
                            innerContext[itemName] = item;
                            // For example, a body of {{ %p.Name% }} followed by a comma gives A,B,
                            // for two items named A and B.
                            result += Render(innerTemplate, innerContext);
                        }
                        // Replace swaps every occurrence of the same block text, so identical
                        // blocks all get this result.
                        template = template.Replace(match.Value, result);
                    }
                }
            }
        }
        return template;
    }

    private string ProcessIf(string template, Dictionary<string, object> context)
    {
        // {{ if condition }} ... {{ elseif condition }} ... {{ else }} ... {{ endif }}
        var ifRegex = new Regex(@"{{ if (.*?) }}(.*?){{ (elseif (.*?)|else|endif) }}", RegexOptions.Singleline);
        
        // The lazy body stops at the first elseif, else or endif tag, and group 4 holds an
        // elseif's condition.
        foreach (Match match in ifRegex.Matches(template))
        {
            string condition = match.Groups[1].Value.Trim();
            string content = match.Groups[2].Value;
            string nextPart = match.Groups[3].Value;
            // An elseif or else branch is the text after this match up to the first endif.
            var elseMatch = nextPart != "endif"
                ? new Regex(Regex.Escape(match.Value) + @"(.*?){{ endif }}", RegexOptions.Singleline).Match(template)
                : null;

            // With {{ if a }}X{{ else }}Y{{ endif }}, match.Value is {{ if a }}X{{ else }} and
            // elseMatch covers the whole block, so a true a leaves X and a false a leaves Y.
            if (EvaluateCondition(condition, context))
            {
                // A true condition keeps its body and drops the other branches with their endif.
                template = template.Replace(elseMatch?.Success == true ? elseMatch.Value : match.Value, content);
            }
            else if (nextPart.StartsWith("elseif"))
            {
                // The elseif and what follows it are rendered as an if of their own, e.g.
                // {{ elseif b }}x{{ else }}y{{ endif }} as {{ if b }}x{{ else }}y{{ endif }}.
                if (elseMatch.Success)
                {
                    template = template.Replace(elseMatch.Value, ProcessIf("{{ if " + match.Groups[4].Value + " }}" + elseMatch.Groups[1].Value + "{{ endif }}", context));
                }
            }
            else if (nextPart == "else")
            {
                if (elseMatch.Success)
                {
                    template = template.Replace(elseMatch.Value, elseMatch.Groups[1].Value);
                }
            }
            else
            {
                // Just remove the whole if block
                template = template.Replace(match.Value, "");
            }
        }
        return template;
    }

    /// <summary>
    /// Splitting on || before &amp;&amp; makes &amp;&amp; bind tighter, e.g. a || b &amp;&amp; c
    /// holds when a holds or when both b and c hold.
    /// </summary>
    private bool EvaluateCondition(string condition, Dictionary<string, object> context)
    {
        // Simple evaluation: key == "string", key != "string", numeric comparison or not empty
        // Also support contains; the condition holds when one of its || alternatives does, and an
        // alternative when every part split by && holds
        if (condition.Contains("||"))
            return condition.Split("||").Any(alternative => EvaluateCondition(alternative, context));

        // Every && part must pass, and a part fails only by returning false below, so a comparison
        // whose key is not in the context counts as passing.
        var parts = condition.Split(new[] { "&&" }, StringSplitOptions.None);
        foreach (var part in parts)
        {
            string p = part.Trim();
            if (p.StartsWith("contains"))
            {
                // contains("pos", product)
                var args = p.Split(new[] { "(", ")" }, StringSplitOptions.RemoveEmptyEntries);
                // For contains("pos", product) the split gives contains and "pos", product; the
                // quotes are trimmed and pos is searched in the text of product, while any other
                // shape, such as a comma inside the quoted text, is not checked and the part
                // passes.
                if (args.Length == 2)
                {
                    var values = args[1].Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length == 2)
                    {
                        string searchStr = values[0].Trim().Trim('"');
                        string key = values[1].Trim();
                        // The search is case-sensitive, and a null value is searched as empty
                        // text.
                        if (context.ContainsKey(key) && !(context[key]?.ToString() ?? "").Contains(searchStr)) return false;
                    }
                }
            }
            else if (p.Contains("=="))
            {
                var sides = p.Split(new[] { "==" }, StringSplitOptions.None);
                if (sides.Length == 2)
                {
                    string left = sides[0].Trim();
                    string right = sides[1].Trim().Trim('"');

                    // Values are compared as ToString text, so status == "paid" passes only for
                    // the exact text paid, and a null value fails against any right side.
                    if (context.ContainsKey(left) && context[left]?.ToString() != right) return false;
                }
            }
            else if (p.Contains("!="))
            {
                var sides = p.Split(new[] { "!=" }, StringSplitOptions.None);
                if (sides.Length == 2)
                {
                    string left = sides[0].Trim();
                    string right = sides[1].Trim().Trim('"');

                    // A null value passes here, because null never equals the trimmed right side.
                    if (context.ContainsKey(left) && context[left]?.ToString() == right) return false;
                }
            }
            else if (p.Contains(">=") || p.Contains("<=") || p.Contains(">") || p.Contains("<"))
            {
                // The lazy left side stops at the first operator, and >= is tried before >, so
                // age>=18 splits into age, >= and 18.
                var match = new Regex(@"(.*?)\s*(>=|<=|>|<)\s*(.*)").Match(p);
                if (match.Success)
                {
                    string leftPath = match.Groups[1].Value.Trim();
                    string op = match.Groups[2].Value.Trim();
                    string rightVal = match.Groups[3].Value.Trim();

                    // If the key is missing or either side does not parse as a double in the
                    // current culture, the part is not checked and passes; with age 17, age >= 18
                    // fails.
                    if (context.ContainsKey(leftPath) && double.TryParse(context[leftPath]?.ToString(), out double leftNum) && double.TryParse(rightVal, out double rightNum))
                    {
                        bool result = false;
                        switch (op)
                        {
                            case ">=": result = leftNum >= rightNum; break;
                            case "<=": result = leftNum <= rightNum; break;
                            case ">": result = leftNum > rightNum; break;
                            case "<": result = leftNum < rightNum; break;
                        }
                        if (!result) return false;
                    }
                }
            }
            else if (context.ContainsKey(p))
            {
                // Boolean or not empty
                if (context[p] == null || string.IsNullOrEmpty(context[p].ToString())) return false;
            }
            else
            {
                // A bare name in the context passes only when its value is non-null with non-empty
                // ToString text; a name not in the context fails the whole condition.
                return false;
            }
        }
        return true;
    }

    private string ProcessVariables(string template, Dictionary<string, object> context)
    {
        // Only two-level placeholders like {{ %user.Name% }} are replaced; an unknown or null object
        // or a property name not found by GetProperty becomes an empty string.
        var varRegex = new Regex(@"{{ %(\w+)\.(\w+)% }}");
        return varRegex.Replace(template, match =>
        {
            string objName = match.Groups[1].Value;
            string propName = match.Groups[2].Value;

            if (context.ContainsKey(objName))
            {
                var obj = context[objName];
                // GetProperty finds a public property by its exact, case-sensitive name.
                var prop = obj?.GetType().GetProperty(propName);
                if (prop != null)
                {
                    var val = prop.GetValue(obj)?.ToString() ?? "";
                    return val;
                }
            }
            return "";
        });
    }
}
