/*
 * Holds fixed totals from a media indexing run: raw, parsed, mapped and exported counts, plus a
 * per-reason breakdown of rejected records. The constructor derives rejections as raw minus parsed
 * and refuses any reason table that does not sum to that; WithError builds an all-zero instance
 * marking the source unavailable.
 */
namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Outcome totals for media indexing.
/// </summary>
public sealed class MediaIndexStatistics
{
    /// <param name="rejectionReasons">
    /// Discrete reasons whose sum must equal <see cref="RejectedCount"/>.
    /// </param>
    internal MediaIndexStatistics(
        int rawCount,
        int parsedCount,
        int mappedCount,
        int exportedCount,
        IDictionary<string, int>? rejectionReasons = null,
        bool sourceAvailable = true,
        string? sourceError = null)
    {
        // Parsed records are a subset of raw ones, so parsed may not exceed raw.
        if (rawCount < 0 || parsedCount < 0 || parsedCount > rawCount)
        {
            throw new ArgumentOutOfRangeException(
                Localization.UiStrings.xh(),
                Localization.UiStrings.xI());
        }

        // Mapped and exported counts are checked only for being non-negative, not against parsed.
        if (mappedCount < 0 || exportedCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                Localization.UiStrings.xi(),
                Localization.UiStrings.xJ());
        }

        RawCount = rawCount;
        ParsedCount = parsedCount;
        // For example, 10 raw and 7 parsed give 3 rejected.
        RejectedCount = rawCount - parsedCount;
        MappedCount = mappedCount;
        ExportedCount = exportedCount;
        SourceAvailable = sourceAvailable;
        SourceError = sourceError;

        // Copying keeps later changes to the caller's map from altering these totals; null means
        // no reasons, which passes only when nothing was rejected.
        var normalizedReasons = rejectionReasons is null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : new Dictionary<string, int>(rejectionReasons, StringComparer.Ordinal);
        if (normalizedReasons.Values.Any(static count => count < 0) ||
            normalizedReasons.Values.Sum() != RejectedCount)
        {
            throw new ArgumentException(
                Localization.UiStrings.xj(),
                Localization.UiStrings.xK());
        }

        RejectionReasons = new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(
            normalizedReasons);
    }

    public int RawCount { get; }
    public int ParsedCount { get; }
    public int RejectedCount { get; }
    public int MappedCount { get; }
    public int ExportedCount { get; }
    public IReadOnlyDictionary<string, int> RejectionReasons { get; }
    public bool SourceAvailable { get; }
    public string? SourceError { get; }

    internal static MediaIndexStatistics WithError(string error) =>
        new(0, 0, 0, 0, sourceAvailable: false, sourceError: error);
}
