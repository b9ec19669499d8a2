namespace AdbBackup;

/// <summary>
/// A file location inside a message store: its relative path and a version number that tells
/// two files at one path apart (the attachment index stores the file size there).
/// </summary>
internal sealed record VersionedKey(string Key, long Version);
