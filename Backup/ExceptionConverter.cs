/*
 * Turns any exception into a new instance built only from its type and a few kept fields, with
 * messages taken from Resources.Messages. CopyException checks known types in a fixed order and
 * recurses into aggregate members. Any type it does not recognise becomes a
 * CategorizedIOException, whose code comes from NativeErrorCode and whose category comes from
 * RedactionCategory. CopyNonNullException wraps CopyException for callers that must not pass null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Acquisition;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace Backup;

/// <summary>
/// Creates bounded diagnostic exception instances. Exception messages are replaced, and apart from
/// Android backup failures inner exceptions are dropped, to avoid leaking source names, paths, URLs
/// or command content.
/// </summary>
internal static class ExceptionConverter
{
    /// <summary>
    /// Returns null for null input; for any other input every branch builds a new instance, so the
    /// original is never returned.
    /// </summary>
    internal static Exception CopyException(Exception innerFailure)
    {
        if (innerFailure is null)
        {
            return null;
        }

        if (innerFailure is AggregateException aggregate)
        {
            // Each member is copied by this same method, so nested aggregates are rebuilt to any
            // depth and every leaf is redacted on its own.
            var redactedInnerExceptions = aggregate.InnerExceptions
                .Select(static inner => CopyException(inner))
                .ToArray();
            return new AggregateException(Resources.Messages.AggregateExceptionMessage(), redactedInnerExceptions);
        }

        if (innerFailure is AndroidBackupOperationException backupFailure)
        {
            // Failure kind and cleanup status are kept, and the inner exception is passed on as it
            // is, without being copied.
            return new AndroidBackupOperationException(
                backupFailure.FailureKind,
                backupFailure.CleanupStatus,
                backupFailure.InnerException);
        }

        if (innerFailure is ImageSourceChangedException)
        {
            return new ImageSourceChangedException(Resources.Messages.ImageSourceChangedMessage());
        }

        if (innerFailure is ObjectDisposedException)
        {
            return new ObjectDisposedException(Resources.Messages.ObjectDisposedMessage(), innerException: null);
        }

        if (innerFailure is GenericIOException)
        {
            return new GenericIOException();
        }

        if (innerFailure is ExtractionException extraction)
        {
            // Kind RecordKind.Value10 is reported as RecordKind.Value0; every other kind is kept.
            // ArtifactException below maps EntryKind.Value7 the same way.
            return new ExtractionException(
                extraction.GetKind() == RecordKind.Value10 ? RecordKind.Value0 : extraction.GetKind());
        }

        if (innerFailure is ArtifactException artifact)
        {
            return new ArtifactException(
                artifact.GetKind() == EntryKind.Value7 ? EntryKind.Value0 : artifact.GetKind());
        }

        if (innerFailure is EntryFormat entryFormat)
        {
            return new EntryFormat(entryFormat.GetKind(), entryFormat.HResult, entryFormat.GetDetail());
        }

        if (innerFailure is ArchiveReadException)
        {
            return new ArchiveReadException();
        }

        if (innerFailure is OperationCanceledException)
        {
            // Because this check comes after the more specific types, derived types such as
            // TaskCanceledException also land here and come back as a plain
            // OperationCanceledException.
            return new OperationCanceledException(Resources.Messages.OperationCanceledMessage());
        }

        if (innerFailure is CategorizedIOException categorized)
        {
            // An already redacted exception is rebuilt from its stored fields, so copying it again
            // gives the same HResult, code and category.
            return new CategorizedIOException(
                categorized.HResult,
                categorized.GetErrorCode(),
                categorized.GetCategory());
        }

        // Example: a FileNotFoundException with HResult 0x80070002 yields native code 2 and
        // category FileNotFound.
        var nativeError = NativeErrorCode(innerFailure);
        return new CategorizedIOException(
            innerFailure.HResult,
            nativeError,
            RedactionCategory(nativeError, innerFailure));
    }

    internal static Exception CopyNonNullException(Exception innerFailure)
    {
        // Null is rejected by throwing ArgumentNullException here; it is never copied.
        return CopyException(innerFailure ?? throw new ArgumentNullException(Resources.Messages.ExceptionParameterName()));
    }

    /// <summary>
    /// The first Win32Exception in the inner chain wins. Otherwise, an HRESULT in the Win32
    /// facility form 0x8007xxxx yields its low 16 bits, and any other HRESULT gives 0.
    /// </summary>
    private static int NativeErrorCode(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is Win32Exception win32)
            {
                return win32.NativeErrorCode;
            }
        }

        // The unchecked cast keeps the bit pattern of negative HResults so the mask test works.
        // The low word is at most 0xFFFF, so the checked cast cannot overflow.
        var hResult = unchecked((uint)exception.HResult);
        return (hResult & 0xFFFF0000) == 0x80070000
            ? checked((int)(hResult & 0xFFFF))
            : 0;
    }

    /// <summary>
    /// Only the listed codes get a specific category. Any other code, including 0, gives IOFailure
    /// for an IOException and Other for anything else.
    /// </summary>
    private static RedactedDiagnosticExceptionCategory RedactionCategory(int nativeError, Exception exception)
        => nativeError switch
        {
            2 => RedactedDiagnosticExceptionCategory.FileNotFound,
            3 => RedactedDiagnosticExceptionCategory.PathNotFound,
            5 => RedactedDiagnosticExceptionCategory.AccessDenied,
            32 => RedactedDiagnosticExceptionCategory.SharingViolation,
            33 => RedactedDiagnosticExceptionCategory.LockViolation,
            995 => RedactedDiagnosticExceptionCategory.OperationAborted,
            _ => exception is IOException
                ? RedactedDiagnosticExceptionCategory.IOFailure
                : RedactedDiagnosticExceptionCategory.Other,
        };
}
