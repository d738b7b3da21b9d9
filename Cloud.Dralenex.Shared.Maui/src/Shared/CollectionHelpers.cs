/*
 * Read-only extension helpers for dictionaries and lists; neither changes the collection.
 */
namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class IDictionaryHelper
{
    /// <summary>
    /// Gives defaultValue when the key is absent.
    /// </summary>
    public static TValue GetValueByKeyOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
}

public static class IListHelper
{
    /// <summary>
    /// The index of the first item that matches, or -1.
    /// </summary>
    public static int FindIndex<T>(this IList<T> list, Predicate<T> match)
    {
        // Scans from index 0, so for [3, 5, 5] and a match on 5 the result is 1. List<T> has its
        // own FindIndex, which C# picks over this one.
        for (var i = 0; i < list.Count; i++)
        {
            if (match(list[i])) return i;
        }

        return -1;
    }
}
