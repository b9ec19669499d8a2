/*
 * Holds four on-disk identifiers that take part in record equality; the overridden ToString leaves
 * them out.
 */
namespace WeChatDecrypt.Recovery.Core.Services;

public sealed record OwnedDirectoryIdentityBinding(
    uint RootVolumeSerialNumber,
    ulong RootFileIndex,
    uint ChildVolumeSerialNumber,
    ulong ChildFileIndex)
{
    /// <summary>
    /// The text comes from a resource message, so it never shows the four identifier values.
    /// </summary>
    public override string ToString() => global::Resources.Messages.Hz();
}
