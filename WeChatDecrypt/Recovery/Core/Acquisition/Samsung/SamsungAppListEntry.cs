/*
 * Describes one installed app: package name, display name, size in bytes and whether it is
 * selected.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Samsung;

public sealed record SamsungAppListEntry(string PackageName, string DisplayName, long SizeBytes, bool IsSelected);
