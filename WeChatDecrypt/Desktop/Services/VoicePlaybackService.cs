namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Tells a voice file's container from its first bytes.
/// </summary>
public static class VoicePlaybackService
{
    public const string WaveExtension = ".wav";
    public const string SilkExtension = ".silk";
    public const string AmrExtension = ".amr";
    public const string AacExtension = ".aac";
    public const string AudExtension = ".aud";

    /// <summary>
    /// RIFF/WAVE, "#!SILK" (also after one leading byte, as WeChat writes it), "#!AMR", and ADTS
    /// or ADIF for AAC. An unreadable or unknown file is Unknown.
    /// </summary>
    public static VoiceContainerFormat DetectFormat(string path)
    {
        var header = new byte[16];
        int read;
        try
        {
            using var stream = File.OpenRead(path);
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return VoiceContainerFormat.Unknown;
        }

        var span = header.AsSpan(0, read);
        if (span.Length >= 12 && span[..4].SequenceEqual("RIFF"u8) && span[8..12].SequenceEqual("WAVE"u8))
            return VoiceContainerFormat.Wave;
        if (span.StartsWith("#!SILK"u8) || (span.Length > 1 && span[1..].StartsWith("#!SILK"u8)))
            return VoiceContainerFormat.Silk;
        if (span.StartsWith("#!AMR"u8))
            return VoiceContainerFormat.Amr;
        if (span.StartsWith("ADIF"u8) || (span.Length >= 2 && span[0] == 0xFF && (span[1] & 0xF6) == 0xF0))
            return VoiceContainerFormat.Aac;
        return VoiceContainerFormat.Unknown;
    }
}
