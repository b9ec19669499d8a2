namespace WeChatDecrypt.Recovery.Core.Acquisition;

/// <summary>How deep an acquisition method reaches into a device.</summary>
public enum AcquisitionLevel
{
    Backup,
    FileSystem,
    Physical,
}

/// <summary>One acquisition method a device was checked for.</summary>
public sealed record AcquisitionCapability(AcquisitionLevel Level, bool Available, string Detail);
