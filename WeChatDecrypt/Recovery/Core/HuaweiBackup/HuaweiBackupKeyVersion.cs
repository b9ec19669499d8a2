namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>Which key derivation a Huawei backup uses; Auto lets the extractor choose.</summary>
public enum HuaweiBackupKeyVersion
{
    Auto,
    V3,
    V4,
    Latest = V4,
}
