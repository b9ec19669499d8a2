namespace WeChatDecrypt.Desktop.Models;

/// <summary>How much of an account a direct import reads: everything, or a preview per chat.</summary>
public enum DirectImportMode
{
    Full,
    Preview
}

/// <summary>Outcome of the search-index step of a direct import.</summary>
public sealed class SearchIndexImportResult
{
}

/// <summary>Time spent in each phase of a direct import.</summary>
public sealed class ImportPhaseTimings
{
}
