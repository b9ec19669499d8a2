namespace AdbBackup;

/// <summary>
/// One file that a device channel lists under a path.
/// </summary>
internal sealed record BackupFile(string Path);
