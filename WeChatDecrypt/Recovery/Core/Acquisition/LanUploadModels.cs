/*
 * Records describing LAN uploads: a drive's free space, one transfer's snapshot, and a status that
 * adds the finished chunk numbers; a pause is raised as an exception.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition;

public sealed record LanWorkspaceDrive(string Root, long AvailableBytes);
public sealed record LanUploadSnapshot(string UploadId, string FileName, long TotalBytes, long ReceivedBytes, long BytesPerSecond, LanUploadState State, string CompletedPath, string FileSha256)
{
    /// <summary>
    /// Zero or negative TotalBytes gives 0 instead of dividing; 512 of 2048 bytes gives 25.
    /// </summary>
    public double ProgressPercent => TotalBytes > 0 ? ReceivedBytes * 100d / TotalBytes : 0d;
}
public sealed record LanUploadStatus(LanUploadSnapshot Transfer, IReadOnlyList<int> CompletedChunks);
public sealed class LanUploadPausedException() : InvalidOperationException("上传已被暂停。");
