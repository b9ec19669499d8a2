/*
 * Bundles one backup's photo, note, voice-memo and browser-history results with the discovered
 * files and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosExtendedArtifactsReport(
    string? BackupRoot,
    string SourceLayout,
    IReadOnlyList<string> DiscoveredFiles,
    IosPhotosReport Photos,
    IosNotesReport Notes,
    IosVoiceMemosReport VoiceMemos,
    IosSafariHistoryReport SafariHistory,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Snapshotting the list at construction keeps later changes by the caller out of this record.
    /// </summary>
    public IReadOnlyList<string> DiscoveredFiles { get; } = Array.AsReadOnly(DiscoveredFiles.ToArray());
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}
