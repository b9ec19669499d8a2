namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// A media reference decoded from a <c>40800</c> body segment: the hex md5 of the file,
/// its file name, the declared size, and the directory hint (or normalised file path)
/// the segment carries.
/// </summary>
public sealed record QqMediaInfo(string? Md5, string? FileName, long FileSize, string? DirHint)
{
    /// <summary>
    /// Clip length in seconds read from the segment; <c>0</c> when the segment carries none.
    /// </summary>
    public int DurationSeconds { get; init; }
};
