using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WeChatDecrypt.Desktop.Services.AndroidNoRoot;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;
using PayloadCandidate = Caching.BackupCandidate;

namespace ComInterop
{
    /// <summary>
    /// One session over staged backup files. It allows at most one payload open, and disposing it
    /// releases the staging authority.
    /// </summary>
    internal sealed class BackupPayloadSession :
        IAsyncDisposable
    {
        private static long _nextSessionGeneration;

        private readonly object _gate = new();
        private readonly object _leaseGate = new();
        private readonly AndroidBackupTransferStagingAuthority _stagingAuthority;
        private readonly long _sourceOwnerGeneration;
        private Task? _disposeTask;
        private SessionState _sessionAccessState;

        internal BackupPayloadSession(
            AndroidBackupTransferStagingAuthority stagingAuthority,
            XiaomiTransferManifest manifest,
            XiaomiBackupLocateResult xiaomiStagingBackupRoot,
            IReadOnlyList<BackupCandidate> tupleCandidates)
        {
            _stagingAuthority = stagingAuthority ?? throw new ArgumentNullException(nameof(stagingAuthority));
            GetManifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            GetLocateResult = xiaomiStagingBackupRoot ?? throw new ArgumentNullException(nameof(xiaomiStagingBackupRoot));
            ArgumentNullException.ThrowIfNull(tupleCandidates, nameof(tupleCandidates));
            // The counter is static, so every session gets a distinct, increasing generation, even
            // when sessions are created concurrently.
            _sourceOwnerGeneration = Interlocked.Increment(ref _nextSessionGeneration);
            // Candidates are rebuilt and stamped with this session's lease gate and generation, so
            // GetSources holds copies bound to this session, not the caller's records.
            GetSources = Array.AsReadOnly(tupleCandidates.Select(CreateAccessCandidate).ToArray());
        }

        internal string GetOwnerRoot 
        {
            get
            {
                return _stagingAuthority.OwnerRootPath;
            }
        }

        internal string GetPayloadRoot
        {
            get
            {
                return _stagingAuthority.PayloadRootPath;
            }
        }

        internal XiaomiTransferManifest GetManifest { get; }

        internal XiaomiBackupLocateResult GetLocateResult { get; }

        internal IReadOnlyList<PayloadCandidate> GetSources { get; }

        internal ValueTask<IRandomAccessImageSource> OpenPayloadSourceAsync(
            PayloadCandidate tupleCandidate,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(tupleCandidate, nameof(tupleCandidate));

            cancellationToken.ThrowIfCancellationRequested();
            lock (_gate)
            {
                // Unlock runs before the state check, so a failure from the candidate surfaces
                // even on a disposed session.
                string sourceHandle = tupleCandidate.Unlock(_leaseGate, _sourceOwnerGeneration);
                // State only moves Idle to Opened to Disposed, so a second open throws even if the
                // session was never disposed.
                if (_sessionAccessState != SessionState.Idle)
                {
                    throw new InvalidOperationException("Backup access source has been closed.");
                }

                _sessionAccessState = SessionState.Opened;
                // The lock covers only starting the open. The returned task finishes outside it.
                return _stagingAuthority.OpenVerifiedPayloadSourceAsync(
                    sourceHandle,
                    tupleCandidate.Length,
                    tupleCandidate.Path,
                    cancellationToken);
            }
        }

        public ValueTask DisposeAsync()
        {
            lock (_gate)
            {
                // Repeated or concurrent calls share one dispose task, so staging is released
                // once. Setting Disposed here blocks any later open.
                if (_disposeTask == null)
                {
                    _sessionAccessState = SessionState.Disposed;
                    BackupPayloadSession source = this;
                    _disposeTask = source._stagingAuthority.DisposeAsync().AsTask();
                }
                // Each call gets a fresh ValueTask over the shared Task, so every caller can await
                // it safely.
                return new ValueTask(_disposeTask);
            }
        }

        private PayloadCandidate CreateAccessCandidate(BackupCandidate candidate)
        {
            return new PayloadCandidate(
                candidate.GetKind,
                candidate.GetSize,
                candidate.GetPath,
                _leaseGate,
                _sourceOwnerGeneration,
                candidate.GetName);
        }

        internal sealed record BackupCandidate
        {
            public BackupCandidate(
                XiaomiBackupCandidateKind role,
                long backupOffset,
                string expectedSha256,
                string rootPath)
            {
                GetKind = role;
                GetSize = backupOffset;
                GetPath = expectedSha256;
                GetName = rootPath;
            }

            public XiaomiBackupCandidateKind GetKind { get; init; }

            public long GetSize { get; init; }

            public string GetPath { get; init; }

            public string GetName { get; init; }

            public void Deconstruct(
                out XiaomiBackupCandidateKind role,
                out long backupOffset,
                out string expectedSha256,
                out string rootPath)
            {
                role = GetKind;
                backupOffset = GetSize;
                expectedSha256 = GetPath;
                rootPath = GetName;
            }
        }

        private enum SessionState
        {
            Idle,
            Opened,
            Disposed,
        }
    }
}
