namespace Records;

/// <summary>A titled batch of export items with an optional comment.</summary>
internal sealed record ExportBatch(string Title, IReadOnlyList<string> Items, string? Comment = null);
