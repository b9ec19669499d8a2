using Acceptance;

namespace App.Records;

/// <summary>
/// One page as a source returned it: its items, how many entries the source scanned for it, and the
/// cursor to continue from.
/// </summary>
internal sealed class ResultPage<T>
{
    private readonly IReadOnlyList<T> items;
    private readonly int scannedCount;
    private readonly string? cursor;

    internal ResultPage(IReadOnlyList<T> items, int scannedCount, string? cursor)
    {
        this.items = items;
        this.scannedCount = scannedCount;
        this.cursor = cursor;
    }

    internal IReadOnlyList<T> GetItems() => items;

    internal int GetScannedCount() => scannedCount;

    internal string? GetCursor() => cursor;
}

/// <summary>
/// How a paged scan ended: the label of the guard that ended it, the account it ran for, the probe
/// policy, three guard flags and the last cursor.
/// </summary>
internal sealed record ScanTrace(string Label, Guid AccountId, ProbeStatus Policy, bool Anchored, bool Verified, bool Guarded, string? Cursor);

/// <summary>
/// The items that a paged scan collected, how complete they are, how far it got, and why it stopped
/// when it failed.
/// </summary>
internal sealed record PageLoadResult<T>(
    IReadOnlyList<T> Items,
    SearchScope Scope,
    RequestTag? Tag,
    int Offset,
    int FetchCount,
    ErrorInfo? Error,
    ScanTrace? Trace)
{
    internal bool IsComplete => Scope is SearchScope.Complete or SearchScope.Verified;
}
