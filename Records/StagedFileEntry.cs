namespace Records;

/// <summary>
/// One file written into the exporter's staging directory: its path relative to that directory,
/// its length and its SHA-256 in hex, as the staging area verifies them.
/// </summary>
internal sealed record StagedFileEntry(string RelativePath, long Length, string Sha256);
