namespace App.Records;

/// <summary>
/// One third-party backup source of the wizard. RunDirectory inspects a location; RunFile recovers
/// from it with an optional key into an output folder.
/// </summary>
internal sealed record BackupProvider
{
    private readonly string? _id;

    /// <summary>
    /// The key the wizard compares sources by and names its output folders after: the source's name
    /// unless the provider sets one of its own.
    /// </summary>
    internal string Id { get => _id ?? Name; init => _id = value; }

    internal required string Name { get; init; }

    internal required string Compatibility { get; init; }

    internal required string Usage { get; init; }

    internal bool SelectInputFile { get; init; }

    internal required Func<string, Task<BackupResult>> RunDirectory { get; init; }

    internal required Func<string, string?, string, IProgress<string>?, CancellationToken, Task<BackupResult>> RunFile { get; init; }
}

/// <summary>
/// What inspecting or recovering a backup found: a summary line, the evidence it rests on, the
/// items and recovered artifacts, notes, and the detail text.
/// </summary>
internal sealed record BackupResult
{
    internal string Summary { get; init; } = string.Empty;

    internal IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();

    internal IReadOnlyList<BackupSummary> Items { get; init; } = Array.Empty<BackupSummary>();

    internal IReadOnlyList<BackupDetails> Artifacts { get; init; } = Array.Empty<BackupDetails>();

    internal IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    internal string Detail { get; init; } = string.Empty;

    internal bool IsRecognized { get; init; }
}
