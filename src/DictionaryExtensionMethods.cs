/*
 * Provides two dictionary helpers: one returns the stored value for a key or builds it with the
 * factory, stores it and returns it, and the other removes a key and reports whether it was there.
 */
namespace Cyriren.SearchEngine;

internal static class DictionaryExtensionMethods
{
    public static VALUE GetOrAdd<KEY, VALUE>(
        this IDictionary<KEY, VALUE> dictionary,
        KEY key, Func<KEY, VALUE> factory)
        where VALUE : notnull
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            // The factory runs only on a miss, and the lookup and the add are separate calls with
            // no locking around them.
            value = factory(key);
            dictionary.Add(key, value);
        }

        return value;
    }

    public static bool TryRemove<KEY, VALUE>(
        this IDictionary<KEY, VALUE> dictionary,
        KEY key)
        where VALUE : notnull
    {
        if (dictionary.ContainsKey(key))
        {
            dictionary.Remove(key);
            return true;
        }

        return false;
    }
}
