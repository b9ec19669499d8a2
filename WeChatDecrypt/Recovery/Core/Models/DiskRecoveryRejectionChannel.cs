namespace WeChatDecrypt.Recovery.Core.Models;

/// <summary>Which part of a disk-image scan rejected a candidate.</summary>
public enum DiskRecoveryRejectionChannel
{
    Mft,
    Carve,
    Scanner,
}
