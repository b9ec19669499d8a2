/*
 * Carries one raw page with its page number, source file and hash, recovery method, and an
 * optional file offset or WAL slot, all stored as given without checks.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Raw bytes of one page together with where they came from.
/// </summary>
public readonly struct MessageCarvePageInput
{
    /// <summary>
    /// The page array is kept by reference, not copied; reserved bytes default to 80 when the
    /// caller passes none.
    /// </summary>
    public MessageCarvePageInput(
        byte[] page,
        int pageNumber,
        string sourceFile,
        string sourceFileSha256,
        RecoveryMethod method,
        long? pageFileOffset = null,
        int? walSlotNumber = null,
        int reservedBytes = 80)
    {
        Page = page;
        PageNumber = pageNumber;
        SourceFile = sourceFile;
        SourceFileSha256 = sourceFileSha256;
        Method = method;
        PageFileOffset = pageFileOffset;
        WalSlotNumber = walSlotNumber;
        ReservedBytes = reservedBytes;
    }

    public byte[] Page { get; }
    public int PageNumber { get; }
    public string SourceFile { get; }
    public string SourceFileSha256 { get; }
    public RecoveryMethod Method { get; }

    public long? PageFileOffset { get; }
    public int? WalSlotNumber { get; }
    public int ReservedBytes { get; }
}
