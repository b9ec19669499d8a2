/*
 * Two IOException types that carry no caller-supplied text. CategorizedIOException stores an
 * HResult, a native code and a category, fixed in its constructor and read back through getters,
 * so ExceptionConverter can rebuild it exactly. GenericIOException carries only a fixed message.
 */
using System.IO;
using Acquisition;

namespace Backup;

/// <summary>
/// A privacy-safe wrapper for a failure cause. It preserves the HRESULT, a native Win32 code and a
/// broad category, but discards the original exception message, cause chain and runtime target.
/// </summary>
internal sealed class CategorizedIOException : IOException
{
    private readonly int nativeErrorCode;
    private readonly RedactedDiagnosticExceptionCategory category;

    internal CategorizedIOException(
        int hResult,
        int nativeErrorCode,
        RedactedDiagnosticExceptionCategory category)
        : base(Resources.Messages.CategorizedIOExceptionMessage())
    {
        // Set after the base constructor so it replaces the default HResult that IOException
        // assigns.
        HResult = hResult;
        this.nativeErrorCode = nativeErrorCode;
        this.category = category;
    }

    internal int GetErrorCode()
    {
        return nativeErrorCode;
    }

    internal RedactedDiagnosticExceptionCategory GetCategory()
    {
        return category;
    }
}

internal sealed class GenericIOException : IOException
{
    internal GenericIOException()
        : base(Resources.Messages.GenericIOExceptionMessage())
    {
    }
}
