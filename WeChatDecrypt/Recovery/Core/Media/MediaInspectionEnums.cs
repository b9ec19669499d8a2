/*
 * Formats, outcomes and issue codes of MediaContainerInspector. The order of MediaContainerFormat
 * matters: InspectWindowAsync treats Heic through Mp4 as one range.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

public enum MediaContainerFormat
{
    Unknown,
    Jpeg,
    Png,
    Gif,
    Bmp,
    WebP,
    Tiff,
    Heic,
    Wxgf,
    Cr3,
    Cr2,
    Dng,
    Nef,
    Arw,
    Mp4,
    Heif = Heic,
    PngOrWebP = Png,
}

public enum MediaInspectionStatus
{
    NotFound,
    Pending,
    Success,
    Rejected,
    Valid = Success,
    Accepted = Success,
    Parsed = Success,
    KnownContainer = Success,
    Completed = Success,
}

public enum MediaInspectionIssueCode
{
    None,
    UnknownSignature,
    InvalidStructure,
    TruncatedContainer,
    InspectionBudgetExceeded,
    ArithmeticOverflow,
    SourceChanged,
    AmbiguousStructure,
    LengthAnchorRequired,
    ChecksumMismatch,
}
