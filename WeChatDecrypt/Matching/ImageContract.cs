namespace WeChatDecrypt.Matching;

/// <summary>
/// The image media types that the image cache accepts, in their canonical spelling.
/// </summary>
internal static class ImageContract
{
    internal const string PngMediaType = "image/png";
    internal const string JpegMediaType = "image/jpeg";
    internal const string GifMediaType = "image/gif";
}

/// <summary>
/// Failure codes of an image load, as lowercase kebab-case tokens.
/// </summary>
internal static class ChatMessageImageStates
{
    internal const string Unavailable = "image-unavailable";
}

/// <summary>
/// Keys that the image sniffers report to their error observer.
/// </summary>
internal static class SniffingErrorKeys
{
    internal const string SecurityLimit = "security-limit";
}
