/*
 * The exceptions of the Android backup workspace and archive, each carrying only a kind code (no
 * caller text, so ExceptionConverter can rebuild them), and the categories a redacted I/O failure
 * is sorted into.
 */
namespace Backup;

internal enum RedactedDiagnosticExceptionCategory
{
    Other,
    IOFailure,
    FileNotFound,
    PathNotFound,
    AccessDenied,
    SharingViolation,
    LockViolation,
    OperationAborted,
}

/// <summary>Why an extraction target was refused.</summary>
internal enum RecordKind
{
    Value0 = 0,
    Value2 = 2,
    Value7 = 7,
    Value10 = 10,
}

/// <summary>Why an artifact operation was refused.</summary>
internal enum EntryKind
{
    Value0 = 0,
    Value6 = 6,
    Value7 = 7,
}

/// <summary>Which lock check an entry failed.</summary>
internal enum LockState
{
    Value1 = 1,
}

internal sealed class ExtractionException : IOException
{
    private readonly RecordKind kind;

    internal ExtractionException(RecordKind kind)
        : base("The Android backup extraction target was refused (" + kind + ").")
    {
        this.kind = kind;
    }

    internal RecordKind GetKind() => kind;
}

internal sealed class ArtifactException : IOException
{
    private readonly EntryKind kind;

    internal ArtifactException(EntryKind kind)
        : base("The Android backup artifact operation was refused (" + kind + ").")
    {
        this.kind = kind;
    }

    internal EntryKind GetKind() => kind;
}

internal sealed class EntryFormat : IOException
{
    private readonly LockState kind;
    private readonly int detail;

    internal EntryFormat(LockState kind, int hResult, int detail)
        : base("An Android backup workspace entry failed its lock check (" + kind + ").")
    {
        this.kind = kind;
        HResult = hResult;
        this.detail = detail;
    }

    internal LockState GetKind() => kind;

    internal int GetDetail() => detail;
}

internal sealed class ArchiveReadException : IOException
{
    internal ArchiveReadException()
        : base("The backup archive could not be read.")
    {
    }
}
