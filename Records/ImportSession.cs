using WeChatDecrypt.Desktop.Models;

namespace Records;

/// <summary>State of a single import step: its phase, source path, result and an optional note.</summary>
internal sealed record ImportSession(
    PhaseKind Source,
    string? SourcePath = null,
    ImportResult? Result = null,
    string? Note = null);
