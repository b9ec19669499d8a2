namespace AdbBackup;

/// <summary>
/// The folder type that a stored media path names after the message store: the image folder,
/// the same one that MediaResolving.MediaResolver builds image paths under.
/// </summary>
internal static class MessageMediaResolver
{
    internal static string ImagePathType => LocalizedText.LocalizedStrings.ImageDirectoryPrefix().TrimEnd('/');
}
