/*
 * Flattens an object graph into a map from dotted path keys to strings, so nested data can be
 * written as flat fields. ToFlatDictionary starts the recursive Flatten, which handles
 * string-keyed dictionaries first, then other dictionaries, then sequences, then scalar values,
 * and walks public properties for everything else. For example, an object with A = { B = 1 } and L
 * = [x, y] gives the keys "A.B", "L[0]" and "L[1]".
 */
using System.Collections;
using System.Collections.Immutable;
using System.Reflection;

namespace obrono.lib.helpers.Services.Repositories.General;

public static class HelperLogService
{
    public static Dictionary<string, string> ToFlatDictionary(object? obj, string? prefix = "")
    {
        var result = new Dictionary<string, string>();
        if (obj == null)
            return result;

        // A null object never reaches Flatten here, so the result is empty rather than holding a
        // single null entry under the prefix.
        Flatten(obj, prefix?.Trim('.'), result);
        return result;
    }

    /// <summary>
    /// walking holds the objects on the way down, so an object met again inside itself, such as a
    /// child's link back to its parent, is left out there.
    /// </summary>
    public static void Flatten(object? obj, string? prefix, Dictionary<string, string> result, ImmutableHashSet<object>? walking = null)
    {
        prefix ??= "";
        if (obj == null)
        {
            result[prefix] = null;
            return;
        }

        walking ??= ImmutableHashSet.Create<object>(ReferenceEqualityComparer.Instance);
        // Only reference objects are tracked. The set is immutable and each Add creates a new set
        // for that branch, so an object reached along two separate branches is still flattened
        // both times.
        if (!obj.GetType().IsValueType)
        {
            if (walking.Contains(obj))
                return;
            walking = walking.Add(obj);
        }

        // Dictionaries are tested before IEnumerable, which they also implement, so their entries
        // get key paths rather than [i] indexes.
        if (obj is IDictionary<string, object> dict)
        {
            foreach (var kvp in dict)
                Flatten(kvp.Value, $"{prefix}.{kvp.Key}".Trim('.'), result, walking);
            return;
        }

        if (obj is IDictionary map)
        {
            foreach (DictionaryEntry entry in map)
                Flatten(entry.Value, $"{prefix}.{entry.Key}".Trim('.'), result, walking);
            return;
        }

        if (obj is IEnumerable list && obj is not string)
        {
            int i = 0;
            foreach (var item in list)
            {
                Flatten(item, $"{prefix}[{i}]", result, walking);
                i++;
            }
            return;
        }


        var type = obj.GetType();

        if (type.IsPrimitive || obj is string || obj is DateTime || obj is Guid || obj is decimal || obj is Enum)
        {
            result[prefix] = obj.ToString();
            return;
        }

        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped because GetValue would need index arguments to read them.
            if (prop.GetIndexParameters().Length == 0)
                Flatten(prop.GetValue(obj), $"{prefix}.{prop.Name}".Trim('.'), result, walking);
        }
    }
}
