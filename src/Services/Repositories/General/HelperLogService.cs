using System.Collections;
using System.Reflection;

namespace obrono.lib.helpers.Services.Repositories.General;

public static class HelperLogService
{
    /// <summary>
    /// Turns an object graph into dotted keys, e.g. {A = {B = 1}, L = ["x"]} gives "A.B" = "1" and
    /// "L[0]" = "x". Null input returns an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> ToFlatDictionary(object? obj, string? prefix = "")
    {
        var result = new Dictionary<string, string>();
        if (obj == null)
            return result;

        Flatten(obj, prefix?.Trim('.'), result);
        return result;
    }

    public static void Flatten(object? obj, string? prefix, Dictionary<string, string> result)
    {
        if (obj == null)
        {
            result[prefix] = null;
            return;
        }

        if (obj is IDictionary<string, object> dict)
        {
            foreach (var kvp in dict)
                Flatten(kvp.Value, $"{prefix}.{kvp.Key}".Trim('.'), result);
            return;
        }

        if (obj is IEnumerable list && obj is not string)
        {
            int i = 0;
            foreach (var item in list)
            {
                Flatten(item, $"{prefix}[{i}]", result);
                i++;
            }
            return;
        }


        var type = obj.GetType();

        // These values end the recursion; anything else is walked through its public instance
        // properties.
        if (type.IsPrimitive || obj is string || obj is DateTime || obj is Guid || obj is decimal || obj is Enum)
        {
            result[prefix] = obj.ToString();
            return;
        }

        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped because reading them would need index arguments.
            if (prop.GetIndexParameters().Length == 0)
                Flatten(prop.GetValue(obj), $"{prefix}.{prop.Name}".Trim('.'), result);
        }
    }
}
