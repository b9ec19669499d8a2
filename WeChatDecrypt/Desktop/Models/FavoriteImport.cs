/*
 * Defines integer type codes for favorite items and their parts, plus an accumulator that tallies
 * an import of favorites, parts, tags, tag bindings and resource files. Importer code calls the
 * internal Add methods for each accepted row and the CountRejected methods for each refused one,
 * so each Parsed or Rejected counter rises together with its list or reason tally, while the Raw
 * counts are set separately. IsBalanced checks that Raw equals Parsed plus Rejected in every
 * category, and IsComplete also requires no error, a passing quick check and zero rejections.
 * Unavailable builds a result that carries only an error reason.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

public static class FavoriteItemTypes
{
    public const int Voice = 3;
    public const int Video = 4;
    public const int File = 8;
    public const int MixedNote = 18;

    /// <summary>
    /// Only the four listed codes return true; for example, 5 returns false here even though it is
    /// a known part type.
    /// </summary>
    public static bool IsKnown(int type) => type is Voice or Video or File or MixedNote;
}

public static class FavoritePartTypes
{
    public const int Text = 1;
    public const int Image = 2;
    public const int Voice = 3;
    public const int Video = 4;
    public const int Link = 5;
    public const int File = 8;

    /// <summary>
    /// Only the codes 1, 2, 3, 4, 5 and 8 count as known, so 6 and 7 return false.
    /// </summary>
    public static bool IsKnown(int type) => type is Text or Image or Voice or Video or Link or File;
}

public sealed class FavoriteImportResult
{
    public const string DatabaseRole = "favorite";
    private readonly List<FavoriteRecord> favorites = [];
    private readonly List<FavoritePartRecord> parts = [];
    private readonly List<FavoriteTagRecord> tags = [];
    private readonly List<FavoriteTagBindingRecord> tagBindings = [];
    private readonly List<FavoriteResourceFileRecord> resourceFiles = [];
    /// <summary>
    /// Reason tallies use ordinal comparison, so reasons that differ only in case are counted
    /// separately.
    /// </summary>
    private readonly Dictionary<string, int> rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> warningReasons = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a favorite type code to the number of accepted favorites with that code, and is filled
    /// only by AddFavorite.
    /// </summary>
    private readonly Dictionary<int, int> favoritesByType = [];
    private readonly Dictionary<int, int> partsByType = [];

    public int RawFavoriteRows { get; internal set; }

    public int ParsedFavoriteRows { get; internal set; }

    public int RejectedFavoriteRows { get; internal set; }

    public int RawPartRows { get; internal set; }

    public int ParsedPartRows { get; internal set; }

    public int RejectedPartRows { get; internal set; }

    public int RawTagRows { get; internal set; }

    public int ParsedTagRows { get; internal set; }

    public int RejectedTagRows { get; internal set; }

    public int RawTagBindingRows { get; internal set; }

    public int ParsedTagBindingRows { get; internal set; }

    public int RejectedTagBindingRows { get; internal set; }

    public int RawResourceFiles { get; internal set; }

    public int ParsedResourceFiles { get; internal set; }

    public int RejectedResourceFiles { get; internal set; }

    public int DeclaredDataResources { get; internal set; }

    public int DeclaredThumbnailResources { get; internal set; }

    public int SizeCandidateFiles { get; internal set; }

    public int DerivedMidFiles { get; internal set; }

    public int IdentityUnverifiedFiles { get; internal set; }

    public string QuickCheckResult { get; internal set; } = string.Empty;

    public string? ErrorReason { get; internal set; }

    public IReadOnlyList<FavoriteRecord> Favorites => favorites;

    public IReadOnlyList<FavoritePartRecord> Parts => parts;

    public IReadOnlyList<FavoriteTagRecord> Tags => tags;

    public IReadOnlyList<FavoriteTagBindingRecord> TagBindings => tagBindings;

    public IReadOnlyList<FavoriteResourceFileRecord> ResourceFiles => resourceFiles;

    public IReadOnlyDictionary<string, int> RejectionReasons => rejectionReasons;

    public IReadOnlyDictionary<string, int> WarningReasons => warningReasons;

    public IReadOnlyDictionary<int, int> FavoritesByType => favoritesByType;

    public IReadOnlyDictionary<int, int> PartsByType => partsByType;

    /// <summary>
    /// Each category must satisfy Raw == Parsed + Rejected; for example, 10 raw favorite rows with
    /// 8 parsed and 1 rejected fail, because one row is unaccounted for.
    /// </summary>
    public bool IsBalanced =>
        RawFavoriteRows == ParsedFavoriteRows + RejectedFavoriteRows &&
        RawPartRows == ParsedPartRows + RejectedPartRows &&
        RawTagRows == ParsedTagRows + RejectedTagRows &&
        RawTagBindingRows == ParsedTagBindingRows + RejectedTagBindingRows &&
        RawResourceFiles == ParsedResourceFiles + RejectedResourceFiles;

    /// <summary>
    /// The comparison ignores case, so "OK" also passes, while the default empty string fails.
    /// </summary>
    public bool QuickCheckPassed =>
        string.Equals(QuickCheckResult, "ok", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A result built by Unavailable is never complete, because ErrorReason is set and
    /// QuickCheckResult stays empty.
    /// </summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(ErrorReason) &&
        QuickCheckPassed &&
        IsBalanced &&
        RejectedFavoriteRows == 0 &&
        RejectedPartRows == 0 &&
        RejectedTagRows == 0 &&
        RejectedTagBindingRows == 0 &&
        RejectedResourceFiles == 0;

    internal void AddFavorite(FavoriteRecord favorite)
    {
        favorites.Add(favorite);
        ParsedFavoriteRows++;
        Increment(favoritesByType, favorite.Type);
    }

    internal void AddPart(FavoritePartRecord part)
    {
        parts.Add(part);
        ParsedPartRows++;
        // A part with a null DataType is still listed and counted as parsed but is left out of
        // PartsByType, so that map's values can sum to less than ParsedPartRows.
        if (part.DataType is { } type)
        {
            Increment(partsByType, type);
        }
    }

    internal void AddTag(FavoriteTagRecord tag)
    {
        tags.Add(tag);
        ParsedTagRows++;
    }

    internal void AddTagBinding(FavoriteTagBindingRecord binding)
    {
        tagBindings.Add(binding);
        ParsedTagBindingRows++;
    }

    internal void AddResourceFile(FavoriteResourceFileRecord file)
    {
        resourceFiles.Add(file);
        ParsedResourceFiles++;
        // Each added file raises IdentityUnverifiedFiles, whatever its classification.
        IdentityUnverifiedFiles++;
        // Any classification other than these two strings raises only the parsed and unverified
        // counts.
        switch (file.Classification)
        {
            case "size_candidate":
                SizeCandidateFiles++;
                break;
            case "mid_derived":
                DerivedMidFiles++;
                break;
        }
    }

    /// <summary>
    /// All five CountRejected methods share one rejectionReasons tally, so a reason's count can mix
    /// categories.
    /// </summary>
    internal void CountRejectedFavorite(string reason)
    {
        RejectedFavoriteRows++;
        Increment(rejectionReasons, reason);
    }

    internal void CountRejectedPart(string reason)
    {
        RejectedPartRows++;
        Increment(rejectionReasons, reason);
    }

    internal void CountRejectedTag(string reason)
    {
        RejectedTagRows++;
        Increment(rejectionReasons, reason);
    }

    internal void CountRejectedTagBinding(string reason)
    {
        RejectedTagBindingRows++;
        Increment(rejectionReasons, reason);
    }

    internal void CountRejectedResourceFile(string reason)
    {
        RejectedResourceFiles++;
        Increment(rejectionReasons, reason);
    }

    /// <summary>
    /// Warnings raise no row counter, so they affect neither IsBalanced nor IsComplete.
    /// </summary>
    internal void CountWarning(string reason) => Increment(warningReasons, reason);

    public static FavoriteImportResult Unavailable(string reason) =>
        new() { ErrorReason = reason };

    private static void Increment<TKey>(IDictionary<TKey, int> counts, TKey key)
        where TKey : notnull
    {
        // A missing key starts at 1 and an existing count is incremented, so 2 becomes 3.
        counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
    }
}
