namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

public enum FatVolumeProbeIssue
{
    None,
    TruncatedImage,
    InvalidClusterGeometry,
    RangeOutsideImage,
    InvalidFatGeometry,
    ArithmeticOverflow,
    InvalidSignature,
    UnsupportedSectorSize,
    InvalidClusterHeap,
}

public enum FatVolumeKind
{
    ExFat,
    Fat32,
}

public enum FatMediaSourceKind
{
    DeletedFile,
    Carved,
}

public enum FatVolumeProbeStatus
{
    Success,
    NotFound,
    Rejected,
}
