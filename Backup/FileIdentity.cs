/*
 * The identity of a file or directory in the backup workspace: the volume it lives on, its file
 * id there and the full path it was opened under.
 */
namespace Backup;

internal sealed record FileIdentity(ulong VolumeSerial, ulong FileId, string Path);
