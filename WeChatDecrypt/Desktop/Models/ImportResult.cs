/*
 * Mutable result of one import run, holding counts of imported contacts, chats and messages,
 * optional sub-results for each import area, and whether the run was partial. It also holds the
 * import mode, the per-chat preview limit, phase timings, the duration and an error message.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Outcome of importing decrypted WCDB files into the in-memory store.
/// </summary>
public class ImportResult
{
    /// <summary>
    /// Success and ErrorMessage are set independently; nothing in this class keeps them consistent.
    /// </summary>
    public bool Success { get; set; }
    public int ImportedContacts { get; set; }
    public int ImportedChats { get; set; }
    public int TotalMessages { get; set; }
    public MessageImportReconciliation? MessageReconciliation { get; set; }
    public AvatarMediaImportResult? AvatarMedia { get; set; }
    public HardlinkMediaImportResult? HardlinkMedia { get; set; }
    public SearchIndexImportResult? SearchIndex { get; set; }
    public ExtendedContentImportResult? ExtendedContent { get; set; }
    public bool IsPartial { get; set; }
    public DirectImportMode ImportMode { get; set; }
    public int? PreviewMessagesPerChat { get; set; }
    public ImportPhaseTimings? PhaseTimings { get; set; }
    public string? ErrorMessage { get; set; }
    public TimeSpan Duration { get; set; }
}
