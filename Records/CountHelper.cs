/*
 * Counts occurrences per key, starting a new key at one.
 */
namespace Records;

internal static class CountHelper
{
    public static void Increment(IDictionary<string, int> counts, string key)
    {
        counts[key] = counts.TryGetValue(key, out var current) ? current + 1 : 1;
    }
}
