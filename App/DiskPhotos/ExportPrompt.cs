using Acceptance;

namespace App.DiskPhotos;

/// <summary>
/// What the export confirmation shows: the selected item count, the number of groups they span,
/// the target kind and its label.
/// </summary>
internal sealed record ExportPrompt(int ItemCount, int GroupCount, FlushKind Target, string Label, bool IsFilterTarget);
