namespace WeChatDecrypt.Recovery.Core.Acquisition.Huawei;

public enum HuaweiHiSuiteBackupState
{
    Pending,
    Ready,
    Failed,
}

/// <summary>A control message the PC side sends to the HiSuite agent on the phone.</summary>
public enum HuaweiHiSuiteControlRequest
{
    ProbeDevice,
    QueryAuthorization,
    StartBackup,
    QueryBackup,
}

/// <summary>What the phone answers to a device probe.</summary>
public sealed record HuaweiHiSuiteDeviceProbe(bool IsOnline, bool IsAuthorized);
