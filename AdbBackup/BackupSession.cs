/*
 * Owns the temporary resources of one backup run, a file stream, an optional media staging area, a
 * staging directory and an optional cleanup action, and ends them on one of two paths. Complete
 * aborts the media area, runs the cleanup, releases the stream and deletes the directory;
 * CollectFailures, directly or via DiscardSession, disposes the stream, rolls media back and
 * deletes the directory. Each path gathers the errors its steps report and continues past them.
 * State, set by these paths, gates the mutators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Records;
using WeChatDecrypt.Recovery.Core.Models;

namespace AdbBackup;

internal sealed class BackupSession
{
    /// <summary>
    /// Set to null once disposed; DisposeStream clears it only after a successful Dispose, while
    /// ReleaseStream clears it before trying.
    /// </summary>
    private FileStream? _stream;
    /// <summary>
    /// When supplied, these two hooks replace SqliteConnection.ClearAllPools and the recursive
    /// directory delete in both staging-removal paths.
    /// </summary>
    private readonly Action? _clearPoolsForTests;
    private readonly Action<string>? _deleteStagingDirForTests;
    /// <summary>
    /// Set only while Disconnected and run at most once, by Complete; CollectFailures never runs
    /// it.
    /// </summary>
    private Action? _pendingCleanup;

    internal BackupSession(
        string stagingDirectory,
        string outputPath,
        string keyInfoPath,
        string sourceFile,
        string accountId,
        string encryptionKey,
        int messageCount,
        int addedMessageCount,
        bool firstEvidence,
        string? matchedKeySource,
        string rawKey,
        string sourceId,
        string pageKey,
        bool reusedExistingSnapshot,
        FileStream? stream,
        Action? clearPoolsForTests = null,
        Action<string>? deleteStagingDirForTests = null,
        StagingArea? media = null,
        OwnerIdentity? owner = null)
    {
        StagingDirectory = stagingDirectory;
        OutputPath = outputPath;
        KeyInfoPath = keyInfoPath;
        SourceFile = sourceFile;
        AccountId = accountId;
        EncryptionKey = encryptionKey;
        MessageCount = messageCount;
        AddedMessageCount = addedMessageCount;
        FirstEvidence = firstEvidence;
        MatchedKeySource = matchedKeySource;
        RawKey = rawKey;
        SourceId = sourceId;
        PageKey = pageKey;
        ReusedExistingSnapshot = reusedExistingSnapshot;
        _stream = stream;
        _clearPoolsForTests = clearPoolsForTests;
        _deleteStagingDirForTests = deleteStagingDirForTests;
        Media = media;
        Owner = owner;
    }

    /// <summary>
    /// Builds a fresh session with zero counts and no media or owner; filePath serves as both
    /// StagingDirectory and SourceFile, and KeyInfoPath is a fixed name inside filePath's parent
    /// directory.
    /// </summary>
    internal static BackupSession Create(string filePath, string outputPath, FileStream stream, Action? clearPoolsForTests = null, Action<string>? deleteStagingDirForTests = null)
        => new(filePath, outputPath, Path.Combine(Path.GetDirectoryName(filePath)!, Localization.UiStrings.GI()), filePath, Localization.UiStrings.Gi(), Localization.UiStrings.GJ(), 0, 0, false, null, new string('0', 64), Localization.UiStrings.Gj(), new string('0', 64), false, stream, clearPoolsForTests, deleteStagingDirForTests, null, null);

    internal string StagingDirectory { get; }
    internal string OutputPath { get; }
    internal string KeyInfoPath { get; }
    internal StagingArea? Media { get; }
    internal OwnerIdentity? Owner { get; }
    internal string SourceFile { get; }
    internal string AccountId { get; }
    internal string EncryptionKey { get; }
    internal int MessageCount { get; }
    internal int AddedMessageCount { get; private set; }
    internal bool FirstEvidence { get; }
    internal string? MatchedKeySource { get; }
    internal string RawKey { get; }
    internal string SourceId { get; }
    internal string PageKey { get; }
    internal bool ReusedExistingSnapshot { get; private set; }
    internal BackupSessionState State { get; private set; }

    /// <summary>
    /// Once the state is Connected or Faulted, this does nothing. A cleanup that failed is not retried here.
    /// </summary>
    internal Exception? CollectFailures()
    {
        if (State == BackupSessionState.Connected || State == BackupSessionState.Faulted) return null;
        var failures = new List<Exception>();
        var streamError = DisposeStream();
        if (streamError != null) AddFailure(failures, streamError);
        var mediaError = Media?.Rollback();
        if (mediaError != null) AddFailure(failures, mediaError);
        var stagingError = TryDeleteStaging();
        if (stagingError != null) AddFailure(failures, stagingError);
        // A single error moves the state to Faulted rather than Connected, but both states end further calls.
        State = failures.Count == 0 ? BackupSessionState.Connected : BackupSessionState.Faulted;
        return CombineFailures(failures);
    }

    /// <summary>
    /// Sets the state to Connected first, so a later CollectFailures is a no-op and SetPendingCleanup or
    /// MarkReusedSnapshot throw. Each step still runs if an earlier one fails.
    /// </summary>
    internal Exception? Complete()
    {
        State = BackupSessionState.Connected;
        var failures = new List<Exception>();
        var mediaError = Media?.Abort();
        if (mediaError != null) AddFailure(failures, mediaError);
        // The cleanup is cleared even when it throws, so its exception is reported once and the
        // action never runs again.
        try { _pendingCleanup?.Invoke(); } catch (Exception ex) { AddFailure(failures, ex); }
        _pendingCleanup = null;
        var streamError = ReleaseStream();
        if (streamError != null) AddFailure(failures, streamError);
        try
        {
            // DeleteStaging can throw from pool clearing, so this outer catch keeps that failure
            // in the returned result.
            var stagingError = DeleteStaging();
            if (stagingError != null) AddFailure(failures, stagingError);
        }
        catch (Exception ex) { AddFailure(failures, ex); }
        return CombineFailures(failures);
    }

    /// <summary>
    /// Throws unless the state is Disconnected (the open state), so an already finished session cannot be discarded this way.
    /// </summary>
    internal Exception? DiscardSession()
    {
        MarkReusedSnapshot();
        return CollectFailures();
    }

    internal void MarkReusedSnapshot()
    {
        // Also guards DiscardSession, which calls this first; a throw here means CollectFailures
        // is not reached.
        if (State != BackupSessionState.Disconnected) throw new InvalidOperationException(Localization.UiStrings.GK());
        ReusedExistingSnapshot = true;
        AddedMessageCount = 0;
    }

    internal void SetPendingCleanup(Action cleanup)
    {
        if (State != BackupSessionState.Disconnected) throw new InvalidOperationException(Localization.UiStrings.Gk());
        _pendingCleanup = cleanup;
    }

    /// <summary>
    /// Used by CollectFailures; when Dispose throws, the field keeps its value and the exception is
    /// returned instead of thrown.
    /// </summary>
    private Exception? DisposeStream()
    {
        if (_stream == null) return null;
        try { _stream.Dispose(); _stream = null; return null; }
        catch (Exception ex) { return ex; }
    }

    /// <summary>
    /// Used by Complete; the field is detached before Dispose, so the session drops the stream even
    /// if disposal throws.
    /// </summary>
    private Exception? ReleaseStream()
    {
        var localStream = _stream;
        _stream = null;
        try { localStream?.Dispose(); return null; }
        catch (Exception ex) { return ex; }
    }

    /// <summary>
    /// Everything, including clearing the SQLite pools, sits inside the try, so no exception
    /// escapes; a missing directory counts as success.
    /// </summary>
    private Exception? TryDeleteStaging()
    {
        try
        {
            // Pooled SQLite connections can hold database files open, so the pools are cleared
            // before the directory is deleted.
            if (_clearPoolsForTests != null) _clearPoolsForTests();
            else Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            if (_deleteStagingDirForTests != null) _deleteStagingDirForTests(StagingDirectory);
            else if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, true);
            return null;
        }
        catch (Exception ex) { return ex; }
    }

    /// <summary>
    /// Unlike TryDeleteStaging, a failure while clearing pools propagates to the caller; only the
    /// delete itself is caught.
    /// </summary>
    private Exception? DeleteStaging()
    {
        if (_clearPoolsForTests != null) _clearPoolsForTests();
        else Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        try
        {
            if (_deleteStagingDirForTests != null) _deleteStagingDirForTests(StagingDirectory);
            else if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, true);
            return null;
        }
        catch (Exception ex) { return ex; }
    }

    /// <summary>
    /// Flattens nested AggregateExceptions recursively: an aggregate holding one error and another
    /// aggregate of two adds three entries.
    /// </summary>
    private static void AddFailure(List<Exception> failures, Exception failure)
    {
        if (failure is AggregateException aggregate) foreach (var item in aggregate.InnerExceptions) AddFailure(failures, item);
        else failures.Add(failure);
    }

    /// <summary>
    /// Zero failures give null, exactly one gives that exception unwrapped, and two or more give a
    /// new AggregateException.
    /// </summary>
    private static Exception? CombineFailures(List<Exception> failures)
        => failures.Count == 0 ? null : failures.Count == 1 ? failures[0] : new AggregateException(failures);
}
