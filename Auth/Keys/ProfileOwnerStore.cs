/*
 * Keeps a signed JSON registry of directories it creates under approved root folders, and removes
 * those directories again. ReadDeviceAsync (and its blocking wrapper OpenProfile) registers a
 * root, creates a fresh child directory holding a signed marker file, and records a matching row.
 * ReadStatusAsync deletes one such child, and ReadTimeoutAsync sweeps every registered root, also
 * adopting unlisted children that carry a valid marker. Every manifest read and write happens
 * while holding a lock file beside the registry, and each root entry, row, marker and the manifest
 * as a whole carry tags from the injected tag service that are checked on every read. Directories
 * are matched by volume serial and file index as well as by path, so a path that now leads to a
 * different directory is refused.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Acceptance;
using App.Records;
using Caching;
using Localization;
using WeChatDecrypt.Recovery.Core.Services;

namespace Auth.Keys {
    internal sealed class ProfileOwnerStore : IDeviceReader {
        /// <summary>
        /// Written into the manifest, into every marker and into every canonical tag payload. Reads
        /// reject any other value, so changing it makes all existing registry and marker files
        /// unreadable.
        /// </summary>
        private const int FormatVersion = 2;
        /// <summary>
        /// Upper bound on registered roots. ReadDeviceAsync refuses to register a new root once
        /// this many exist, and ValidateManifest rejects a manifest that lists more.
        /// </summary>
        private const int MaxChildren = 8;
        /// <summary>
        /// Upper bound on rows across all roots together. Both new profiles and orphans adopted
        /// during a sweep stop at this count.
        /// </summary>
        private const int MaxRows = 64;
        /// <summary>
        /// Shared budget for one ReadTimeoutAsync sweep over all roots, not a per-root budget,
        /// because the enumerated counter is declared outside the root loop.
        /// </summary>
        private const int MaxScannedDirectories = 128;
        /// <summary>
        /// Size ceiling of 64 KiB for the manifest and for marker files, enforced both when reading
        /// and before writing; a larger serialized manifest makes the write fail instead of being
        /// truncated.
        /// </summary>
        private const int MaxFileBytes = 65536;
        private const int MaxPathLength = 30000;
        /// <summary>
        /// 1024 * 1024 * 1024 = 1 GiB. This is only required by IsProbeReady, which is used when
        /// creating profiles; removal paths use IsProbeAccessible, which ignores free space.
        /// </summary>
        private const long MinFreeSpace = 1024L * 1024L * 1024L;
        internal const string OwnerFileName = ".qzone-profile-owner.v1.json";
        /// <summary>
        /// Caps both the wait for the lock and the time budget handed to the cleaner.
        /// ReadTimeoutAsync also clamps a longer caller timeout down to this value.
        /// </summary>
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// No byte order mark, and throwOnInvalidBytes is true, so TryReadSmallFile can reject
        /// content that is not valid UTF-8 by simply decoding it.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Fully qualified registry file path produced by TryNormalizeFilePath. The lock file,
        /// directory and file names below are all derived from it once in the constructor.
        /// </summary>
        private readonly string registryPath;
        private readonly string lockPath;
        private readonly string registryDirectory;
        private readonly string registryFileName;
        private readonly string lockFileName;
        /// <summary>
        /// Computes and verifies every tag. Any change to a payload built by the Describe methods
        /// makes the tags of existing files fail verification.
        /// </summary>
        private readonly Acceptance.IPathResolver tagService;
        /// <summary>
        /// Creation never uses it. Removal paths require it to also implement
        /// IIdentityBoundOwnedDirectoryTreeCleaner; without that, every removal reports failure.
        /// </summary>
        private readonly IOwnedDirectoryTreeCleaner treeCleaner;
        /// <summary>
        /// Source of ProbeResult values for root folders; Probe turns a null result or an exception
        /// into an unresolved probe.
        /// </summary>
        private readonly Caching.IPathResolver pathResolver;
        /// <summary>
        /// All deadlines are measured with this provider's timestamps, so elapsed-time checks
        /// follow whatever clock is injected.
        /// </summary>
        private readonly TimeProvider timeProvider;

        /// <summary>
        /// Static, so one sink serves every instance. WriteTrace does nothing while it is null.
        /// </summary>
        private static Action<string> TraceSink { get; set; }

        /// <summary>
        /// Validates the registry path before anything else. The lock file name is the registry
        /// path plus a fixed suffix, so both files live in the same directory, which TryAcquireLock
        /// opens. A null dependency throws ArgumentNullException.
        /// </summary>
        internal ProfileOwnerStore(
            string path,
            Acceptance.IPathResolver tags,
            IOwnedDirectoryTreeCleaner cleaner,
            Caching.IPathResolver resolver,
            TimeProvider clock) {
            if (!TryNormalizeFilePath(path, out registryPath))
                throw new ArgumentException(UiStrings.afG(), UiStrings.BRJ());
            tagService = tags ?? throw new ArgumentNullException(UiStrings.agp());
            lockPath = registryPath + UiStrings.aKC();
            registryDirectory = Path.GetDirectoryName(registryPath);
            registryFileName = Path.GetFileName(registryPath);
            lockFileName = Path.GetFileName(lockPath);
            treeCleaner = cleaner ?? throw new ArgumentNullException(UiStrings.BRj());
            pathResolver = resolver ?? throw new ArgumentNullException(UiStrings.BRK());
            timeProvider = clock ?? throw new ArgumentNullException(UiStrings.t());
        }

        /// <summary>
        /// Blocks the calling thread on the async path with no cancellation. Because the lock wait
        /// can last up to LockTimeout, this call can block for about that long.
        /// </summary>
        public ResolutionResult<FileIdentity> OpenProfile(string path) =>
            ReadDeviceAsync(path, CancellationToken.None).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// Creates one owned child directory under root and returns its identities. Every
        /// operational failure comes back as a failed ResolutionResult with a message, because the
        /// outer catch converts exceptions into failures. The steps are: probe, take the lock,
        /// probe again, load or start the manifest, register the root if new, create the child with
        /// its marker, and persist the row.
        /// </summary>
        public async ValueTask<ResolutionResult<FileIdentity>> ReadDeviceAsync(string path, CancellationToken cancellationToken) {
            if (cancellationToken.IsCancellationRequested)
                return Fail(UiStrings.ajY());
            // The stored and compared form of the root is this normalized string, so later calls
            // must pass a path that normalizes to the same text.
            if (!TryNormalizeRoot(path, out string root))
                return Fail(UiStrings.ajz());
            // Probing before taking the lock avoids waiting on the lock for a root that is
            // unusable anyway. The probe is repeated after the lock is held because conditions may
            // change during the wait.
            ProbeResult probe = Probe(root);
            if (!IsProbeReady(probe))
                return Fail(DescribeProbeFailure(probe));

            LockHandle lockHandle = null;
            try {
                // If the clock throws, timestampOk is false and no lock is attempted, so the
                // request fails with the general message.
                long start = GetTimestamp(out bool timestampOk);
                lockHandle = timestampOk
                    ? await AcquireLockAsync(start, LockTimeout, cancellationToken).ConfigureAwait(false)
                    : null;
                if (lockHandle == null)
                    return Fail(cancellationToken.IsCancellationRequested ? UiStrings.ajY() : UiStrings.Q());
                if (cancellationToken.IsCancellationRequested)
                    return Fail(UiStrings.ajY());
                probe = Probe(root);
                if (!IsProbeReady(probe))
                    return Fail(DescribeProbeFailure(probe));

                using (SecureDirectory directory = SecureDirectory.OpenDirectory(root)) {
                    // A missing registry file starts an empty manifest. Any other read or
                    // verification failure refuses the request rather than overwriting the file,
                    // so a damaged or wrongly tagged manifest blocks new profiles until it is
                    // dealt with.
                    if (!TryReadManifest(lockHandle, out ProfileManifest manifest, out bool missing)) {
                        if (!missing)
                            return Fail(UiStrings.Q());
                        manifest = new ProfileManifest();
                    }

                    // ValidateManifest guarantees that names are distinct case-insensitively, so
                    // at most one entry can match and SingleOrDefault does not throw here.
                    ChildEntry child = manifest.Children.SingleOrDefault(entry => PathEquals(entry.Name, root));
                    // The first use of a root records its volume serial and file index. Later uses
                    // must find the same identity, so a folder deleted and re-created at the same
                    // path is refused at the identity check below.
                    if (child == null) {
                        if (manifest.Children.Count >= MaxChildren)
                            return Fail(UiStrings.fp());
                        child = new ChildEntry(
                            root,
                            directory.GetVolumeSerial(),
                            directory.GetFileIndex(),
                            string.Empty);
                        // The entry is built with an empty signature and tagged afterwards;
                        // DescribeChild excludes the signature, so the tag covers only name,
                        // version and identity.
                        child.Signature = ComputeTag(UiStrings.BRr(), DescribeChild(child));
                        manifest.Children.Add(child);
                        // The root registration is persisted on its own before any child is
                        // created, so it remains registered even if a later step fails.
                        if (!WriteManifest(lockHandle, manifest))
                            return Fail(UiStrings.Q());

                        WriteTrace(UiStrings.bjR());
                    } else if (!directory.MatchesIdentity(child.VolumeSerial, child.FileIndex)) {
                        return Fail(UiStrings.ajz());
                    }

                    // Checked after root registration, so a full row table still leaves a newly
                    // registered root in place.
                    if (manifest.Rows.Count >= MaxRows)
                        return Fail(UiStrings.fp());
                    if (cancellationToken.IsCancellationRequested)
                        return Fail(UiStrings.ajY());
                    // The directory name is a fixed prefix plus the profile GUID in the same
                    // format TryParseChildName expects, which lets sweeps recover the GUID from a
                    // directory found on disk.
                    Guid profileId = Guid.NewGuid();
                    string childName = string.Concat(UiStrings.BrA(), profileId.ToString(UiStrings.Dp()));
                    string childPath = Path.Combine(root, childName);
                    // Only the combined path is checked here; root was already limited to
                    // MaxPathLength by TryNormalizeRoot.
                    if (childPath.Length > MaxPathLength)
                        return Fail(UiStrings.ajz());
                    // Decides cleanup on failure. Before the marker exists, the new directory is
                    // deleted; after the marker is written, the directory is left in place because
                    // the marker lets ReadTimeoutAsync adopt and remove it later.
                    bool markerWritten = false;
                    SecureDirectory childDirectory = null;
                    try {
                        childDirectory = directory.OpenChild(childName, true);
                        WriteTrace(UiStrings.bjr());
                        directory.VerifyIntact();
                        // 16 random bytes give 32 lowercase hex digits after the prefix.
                        // Lowercasing matters because IsHex accepts only 0-9 and a-f, and
                        // IsMarkerName requires this exact shape.
                        string markerName = string.Concat(
                            UiStrings.Bra(),
                            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
                        // A second GUID, independent of the profile id; VerifyMarker requires the
                        // marker's record id to equal the row's.
                        Guid recordId = Guid.NewGuid();
                        // The marker stores the same fields as the row. Its marker serial and
                        // index come from the child directory, not from the marker file; the
                        // marker file's own key is returned separately in the FileIdentity.
                        RowMarker marker = new RowMarker(
                            profileId,
                            recordId,
                            EntryState.Active,
                            root,
                            childPath,
                            markerName,
                            directory.GetVolumeSerial(),
                            directory.GetFileIndex(),
                            childDirectory.GetVolumeSerial(),
                            childDirectory.GetFileIndex(),
                            string.Empty);
                        marker.Signature = ComputeTag(UiStrings.BRu(), DescribeMarker(marker));
                        // The marker is written before the row. If the process stops between the
                        // two, the directory still holds a verifiable marker, and a later sweep
                        // can adopt it.
                        FileKeyInfo markerKey = WriteMarker(marker, childDirectory);
                        markerWritten = true;
                        WriteTrace(UiStrings.bjS());
                        WriteTrace(UiStrings.bjs());
                        // Field for field identical to the marker, because VerifyMarker and
                        // TryLoadOrphan later compare the two one value at a time.
                        RowEntry row = new RowEntry(
                            profileId,
                            recordId,
                            EntryState.Active,
                            root,
                            childPath,
                            markerName,
                            directory.GetVolumeSerial(),
                            directory.GetFileIndex(),
                            childDirectory.GetVolumeSerial(),
                            childDirectory.GetFileIndex(),
                            string.Empty);
                        row.Signature = ComputeTag(UiStrings.BRL(), DescribeRow(row));
                        manifest.Rows.Add(row);
                        // On a failed write, the in-memory row is dropped so the manifest object
                        // matches disk again. The child directory and its marker stay on disk
                        // because markerWritten is already true.
                        if (!WriteManifest(lockHandle, manifest)) {
                            manifest.Rows.Remove(row);
                            return Fail(UiStrings.Q());
                        }

                        WriteTrace(UiStrings.bjT());
                        // Carries three identity pairs: root, child directory, and marker file.
                        // TryCreateRecord later reads the root path, child path and marker name
                        // back through GetPath, GetLabel and GetRoot.
                        return new ResolutionResult<FileIdentity>(
                            true,
                            new FileIdentity(
                                profileId,
                                root,
                                childPath,
                                markerName,
                                directory.GetVolumeSerial(),
                                directory.GetFileIndex(),
                                childDirectory.GetVolumeSerial(),
                                childDirectory.GetFileIndex(),
                                markerKey.GetVolumeSerial(),
                                markerKey.GetFileIndex()),
                            null);
                    } catch {
                        // Deletes the new directory only while it holds no marker; once the marker
                        // exists, the directory stays for a later sweep to remove.
                        if (!markerWritten)
                            childDirectory?.TryDelete();
                        return Fail(UiStrings.Q());
                    } finally {
                        childDirectory?.Dispose();
                    }
                }
            } catch {
                // Exceptions from lock acquisition or from opening the root also land here. The
                // finally block releases the lock on every path.
                return Fail(UiStrings.Q());
            } finally {
                lockHandle?.Dispose();
            }
        }

        /// <summary>
        /// Removes one profile identified by a FileIdentity from ReadDeviceAsync. Under the lock it
        /// finds the row and root entry, checks the root identity and the marker, persists the
        /// Removing state, asks the cleaner to delete the child, and then drops the row only once
        /// the directory is confirmed gone.
        /// </summary>
        public async ValueTask<FetchResult> ReadStatusAsync(FileIdentity identity, CancellationToken cancellationToken) {
            // The identity must round-trip exactly. The root must already be in normalized form,
            // the child must sit directly under it, its name must parse to the same GUID, and the
            // marker name must be well-formed.
            if (!TryCreateRecord(identity, out ProfileRecord profile))
                return Failed();
            long start = GetTimestamp(out bool timestampOk);
            if (!timestampOk)
                return Failed();

            LockHandle lockHandle = null;
            try {
                lockHandle = await AcquireLockAsync(start, LockTimeout, cancellationToken);
                if (lockHandle == null)
                    return cancellationToken.IsCancellationRequested ? Cancelled() : Limited();
                // The non-short-circuit | evaluates both; either an unreadable manifest or no
                // registry file at all means there is nothing this call can remove.
                if (!TryReadManifest(lockHandle, out ProfileManifest manifest, out bool missing) | missing)
                    return Failed();

                // The row is matched on profile id, root, full child path and marker name, so an
                // identity with any stale part finds nothing and fails.
                RowEntry row = manifest.Rows.SingleOrDefault(entry => Matches(entry, profile));
                ChildEntry child = manifest.Children.SingleOrDefault(entry => PathEquals(entry.Name, profile.RootPath));
                // The cleaner type is checked before touching disk, so a cleaner without identity
                // binding can never delete anything here.
                if (row == null ||
                    child == null ||
                    treeCleaner is not IIdentityBoundOwnedDirectoryTreeCleaner cleaner) {
                    return Failed();
                }

                // Only accessibility is required, not free space or writability, so removal still
                // works on a nearly full volume.
                if (!IsProbeAccessible(Probe(child.Name)))
                    return Failed();

                using (SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name)) {
                    // Both the root entry and the row must still describe this exact directory; a
                    // root replaced since registration is refused.
                    if (!directory.MatchesIdentity(child.VolumeSerial, child.FileIndex) ||
                        !directory.MatchesIdentity(row.VolumeSerial, row.FileIndex)) {
                        return Failed();
                    }

                    // A row already marked Removing whose directory is gone only needs the row
                    // dropped. The success result then reports zero inspected entries and bytes.
                    if (row.State == EntryState.Removing && directory.IsMissing(profile.ChildPath)) {
                        manifest.Rows.Remove(row);
                        return WriteManifest(lockHandle, manifest)
                            ? new FetchResult(AccountKind.Succeeded, 0, 0L, null)
                            : Failed();
                    }

                    if (!directory.TryOpenChild(profile.ChildPath, false, out SecureDirectory childDirectory) ||
                        childDirectory == null) {
                        return Failed();
                    }

                    using (childDirectory) {
                        // The child must still be the directory recorded at creation, and its
                        // marker file must agree with the row in every field.
                        if (!childDirectory.MatchesIdentity(row.MarkerVolumeSerial, row.MarkerFileIndex) ||
                            !VerifyMarker(profile, row, directory, childDirectory)) {
                            return Failed();
                        }

                        // Active becomes Removing on disk before deletion starts, so an
                        // interrupted deletion is still recognised. A row already in Removing
                        // skips this write.
                        if (row.State == EntryState.Active && !MarkRemoving(lockHandle, manifest, row))
                            return Failed();
                    }
                }

                // The budget counts from before the lock wait. For example, 28 s spent waiting for
                // the lock leaves 2 s for deletion, and a wait of 30 s or more returns Limited
                // without calling the cleaner.
                TimeSpan remaining = GetRemaining(start, LockTimeout);
                if (remaining <= TimeSpan.Zero)
                    return Limited();

                // The lock stays held during deletion, so no other instance can change the
                // manifest meanwhile. Note that profile.ChildPath holds the bare directory name,
                // as ProfileRecord is filled.
                OwnedDirectoryCleanupResult result = await cleaner.DeleteDirectChildAsync(
                    profile.RootPath,
                    profile.ChildPath,
                    CreateBinding(row),
                    CreateBudget(remaining),
                    cancellationToken);
                return CompleteRemoval(lockHandle, manifest, row, child, profile, result);
            } catch (OperationCanceledException) {
                return Cancelled();
            } catch {
                return Failed();
            } finally {
                lockHandle?.Dispose();
            }
        }

        /// <summary>
        /// Sweeps every registered root within one time budget. It removes listed rows and adopts
        /// and removes orphan children that carry a valid marker, then returns counts. A timeout of
        /// zero or less returns an empty truncated result without taking the lock.
        /// </summary>
        public async ValueTask<RecoverySnapshot> ReadTimeoutAsync(TimeSpan timeout, CancellationToken cancellationToken) {
            if (timeout <= TimeSpan.Zero)
                return new RecoverySnapshot(0, 0, 0, 0, true);

            // For example, a 120 s request runs with 30 s, while a 10 s request keeps 10 s.
            TimeSpan limit = timeout > LockTimeout
                ? LockTimeout
                : timeout;
            long start = GetTimestamp(out bool timestampOk);
            // A clock failure is reported as one failure with the result marked truncated.
            if (!timestampOk)
                return new RecoverySnapshot(0, 0, 0, 1, true);

            LockHandle lockHandle = null;
            ScanCounters counters = new ScanCounters();
            try {
                lockHandle = await AcquireLockAsync(start, limit, cancellationToken);
                if (lockHandle == null)
                    return new RecoverySnapshot(0, 0, 0, 0, true);
                if (!TryReadManifest(lockHandle, out ProfileManifest manifest, out bool missing) | missing)
                    return new RecoverySnapshot(0, 0, 0, 1, false);

                // Holds full child paths already handled in this sweep, compared
                // case-insensitively like PathEquals, so a listed row's directory is not picked up
                // again as an orphan.
                HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
                // Counts enumerated directories across all roots, which is what makes
                // MaxScannedDirectories a limit on the whole sweep.
                int enumerated = 0;
                // Iterates copies because WriteManifest sorts these lists in place and removals
                // add and remove rows; enumerating the live lists would throw once they change.
                ChildEntry[] children = manifest.Children.ToArray();
                foreach (ChildEntry child in children) {
                    if (IsExpired(start, limit, cancellationToken)) {
                        counters.Truncated = true;
                        break;
                    }

                    RowEntry[] rows = manifest.Rows.Where(entry => PathEquals(entry.ParentPath, child.Name)).ToArray();
                    // An unusable root's rows are counted as scanned and failed but left in the
                    // manifest, so a later sweep can retry them.
                    if (!IsChildUsable(child)) {
                        counters.Scanned += rows.Length;
                        counters.Failed += rows.Length;
                        continue;
                    }

                    using (SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name)) {
                        if (!directory.MatchesIdentity(child.VolumeSerial, child.FileIndex)) {
                            counters.Scanned += rows.Length;
                            counters.Failed += rows.Length;
                            continue;
                        }

                        foreach (RowEntry row in rows) {
                            if (IsExpired(start, limit, cancellationToken)) {
                                counters.Truncated = true;
                                break;
                            }

                            if (!TryCreateRecord(row, out ProfileRecord profile)) {
                                counters.Scanned++;
                                counters.Failed++;
                                continue;
                            }

                            // Recorded before removal is attempted, so even a failed removal keeps
                            // its directory out of orphan handling for the rest of this sweep.
                            seen.Add(profile.ChildName);
                            await RemoveEntryAsync(
                                lockHandle,
                                manifest,
                                row,
                                child,
                                profile,
                                start,
                                limit,
                                cancellationToken,
                                counters);
                            if (counters.Truncated)
                                break;
                        }

                        if (counters.Truncated)
                            break;

                        // The listing is finished before any removal starts, so no deletion
                        // happens while the directory enumerator is open.
                        List<string> candidates = [];
                        bool capped = false;
                        try {
                            foreach (string candidate in Directory.EnumerateDirectories(
                                         child.Name,
                                         UiStrings.aKb(),
                                         SearchOption.TopDirectoryOnly)) {
                                if (IsExpired(start, limit, cancellationToken)) {
                                    counters.Truncated = true;
                                    break;
                                }

                                // The cap is tested before a directory is added, so at most
                                // MaxScannedDirectories are collected in total. When reached, this
                                // root's candidates are still processed, and then the sweep ends
                                // as truncated.
                                if (enumerated >= MaxScannedDirectories) {
                                    capped = true;
                                    break;
                                }

                                enumerated++;
                                candidates.Add(candidate);
                            }
                        } catch {
                            // A listing error counts once, and whatever candidates were collected
                            // before it are still processed.
                            counters.Failed++;
                        }

                        foreach (string candidate in candidates) {
                            if (IsExpired(start, limit, cancellationToken)) {
                                counters.Truncated = true;
                                break;
                            }

                            if (seen.Contains(candidate))
                                continue;
                            // Anything under the root that matches the search pattern but lacks a
                            // valid marker for this root counts as a scanned failure; it is never
                            // deleted.
                            if (!TryLoadOrphan(child, candidate, out ProfileRecord profile, out RowMarker marker)) {
                                counters.Scanned++;
                                counters.Failed++;
                                continue;
                            }

                            seen.Add(profile.ChildName);
                            // Once the row table is full, adoption stops and the sweep ends as
                            // truncated. The orphan stays on disk for a later run.
                            if (manifest.Rows.Count >= MaxRows) {
                                counters.Scanned++;
                                counters.Limited++;
                                counters.Truncated = true;
                                break;
                            }

                            // An adopted orphan enters the manifest directly in Removing state,
                            // built from its marker's values, and is persisted before any
                            // deletion.
                            RowEntry row = new RowEntry(
                                marker.ProfileId,
                                marker.RecordId,
                                EntryState.Removing,
                                marker.ParentPath,
                                marker.ChildPath,
                                marker.MarkerName,
                                marker.VolumeSerial,
                                marker.FileIndex,
                                marker.MarkerVolumeSerial,
                                marker.MarkerFileIndex,
                                string.Empty);
                            row.Signature = ComputeTag(UiStrings.BRL(), DescribeRow(row));
                            manifest.Rows.Add(row);
                            // If the manifest cannot record the adoption, the row is taken back
                            // out of memory and the directory is not deleted, since deleting an
                            // unlisted directory could not be tracked.
                            if (!WriteManifest(lockHandle, manifest)) {
                                manifest.Rows.Remove(row);
                                counters.Scanned++;
                                counters.Failed++;
                                continue;
                            }

                            await RemoveEntryAsync(
                                lockHandle,
                                manifest,
                                row,
                                child,
                                profile,
                                start,
                                limit,
                                cancellationToken,
                                counters);
                            if (counters.Truncated)
                                break;
                        }

                        // The cap sets truncation only after the current root's candidates have
                        // been handled.
                        if (capped)
                            counters.Truncated = true;
                        if (counters.Truncated)
                            break;
                    }
                }

                return counters.ToSummary();
            } catch (OperationCanceledException) {
                counters.Truncated = true;
                // Counts gathered so far are returned; the cancelled sweep is marked truncated.
                return counters.ToSummary();
            } catch {
                // Any other exception adds one failure to the counts gathered so far.
                counters.Failed++;
                return counters.ToSummary();
            } finally {
                lockHandle?.Dispose();
            }
        }

        /// <summary>
        /// Per-row version of the ReadStatusAsync removal that records outcomes in counters instead
        /// of returning a result. Apart from an exception thrown by the cleaner, which propagates
        /// to ReadTimeoutAsync, each call adds one to Scanned and one to exactly one of Deleted,
        /// Limited or Failed.
        /// </summary>
        private async ValueTask RemoveEntryAsync(
            LockHandle lockHandle,
            ProfileManifest manifest,
            RowEntry row,
            ChildEntry child,
            ProfileRecord profile,
            long start,
            TimeSpan limit,
            CancellationToken cancellationToken,
            ScanCounters counters) {
            counters.Scanned++;
            if (treeCleaner is not IIdentityBoundOwnedDirectoryTreeCleaner cleaner) {
                counters.Failed++;
                return;
            }

            try {
                using SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name);
                if (!directory.MatchesIdentity(child.VolumeSerial, child.FileIndex) ||
                    !directory.MatchesIdentity(row.VolumeSerial, row.FileIndex)) {
                    counters.Failed++;
                    return;
                }

                // Finishes a removal whose directory is already gone by dropping the row. If the
                // write fails, the row is put back so memory matches disk.
                if (row.State == EntryState.Removing && directory.IsMissing(profile.ChildPath)) {
                    manifest.Rows.Remove(row);
                    if (WriteManifest(lockHandle, manifest)) {
                        counters.Deleted++;
                    } else {
                        manifest.Rows.Add(row);
                        counters.Failed++;
                    }

                    return;
                }

                // A lookup failure here counts as a failure; the row stays as it is for a later
                // sweep.
                if (!directory.TryOpenChild(profile.ChildPath, false, out SecureDirectory childDirectory) ||
                    childDirectory == null) {
                    counters.Failed++;
                    return;
                }

                using (childDirectory) {
                    // Same checks as in ReadStatusAsync: the child must be the recorded directory
                    // and its marker must match the row. A mismatch counts as a failure and
                    // nothing is deleted.
                    if (!childDirectory.MatchesIdentity(row.MarkerVolumeSerial, row.MarkerFileIndex) ||
                        !VerifyMarker(profile, row, directory, childDirectory)) {
                        counters.Failed++;
                        return;
                    }

                    if (row.State == EntryState.Active && !MarkRemoving(lockHandle, manifest, row)) {
                        counters.Failed++;
                        return;
                    }
                }
            } catch {
                counters.Failed++;
                return;
            }

            // Time is measured from the start of the sweep against the sweep's limit, so each row
            // gets only what earlier rows left over.
            TimeSpan remaining = GetRemaining(start, limit);
            if (remaining <= TimeSpan.Zero ||
                cancellationToken.IsCancellationRequested) {
                counters.Limited++;
                counters.Truncated = true;
                return;
            }

            // Budget and binding are built exactly as in ReadStatusAsync; the lock is still held
            // for the whole deletion.
            OwnedDirectoryCleanupResult result = await cleaner.DeleteDirectChildAsync(
                profile.RootPath,
                profile.ChildPath,
                CreateBinding(row),
                CreateBudget(remaining),
                cancellationToken);
            switch (result.Status) {
                case OwnedDirectoryCleanupStatus.Deleted:
                case OwnedDirectoryCleanupStatus.AlreadyAbsent:
                    // The trace call sits inside a try so that a throwing sink counts as a failure
                    // instead of escaping the sweep.
                    try {
                        if (result.Status == OwnedDirectoryCleanupStatus.Deleted)
                            WriteTrace(UiStrings.BRk());
                    } catch {
                        counters.Failed++;
                        return;
                    }

                    // The cleaner's report alone is not enough. The root is reopened and the child
                    // confirmed absent before the row is dropped; otherwise the row stays in
                    // Removing state.
                    if (!IsChildRemoved(child, row, profile)) {
                        counters.Failed++;
                        return;
                    }

                    manifest.Rows.Remove(row);
                    if (!WriteManifest(lockHandle, manifest)) {
                        manifest.Rows.Add(row);
                        counters.Failed++;
                        return;
                    }

                    counters.Deleted++;
                    return;
                // The cleaner refused ownership. The row stays in Removing state and the sweep
                // continues with the next entry.
                case OwnedDirectoryCleanupStatus.NotOwned:
                    counters.Limited++;
                    return;
                // The budget ran out or the operation was cancelled. Both end the whole sweep as
                // truncated.
                case OwnedDirectoryCleanupStatus.BudgetExhausted:
                case OwnedDirectoryCleanupStatus.Cancelled:
                    counters.Limited++;
                    counters.Truncated = true;
                    return;
                default:
                    counters.Failed++;
                    return;
            }
        }

        /// <summary>
        /// Maps the cleaner's result to a FetchResult and passes the inspected entry and byte
        /// counts through. A Deleted or AlreadyAbsent report succeeds only if the root still
        /// matches and the child is confirmed missing and the row removal is persisted.
        /// </summary>
        private FetchResult CompleteRemoval(
            LockHandle lockHandle,
            ProfileManifest manifest,
            RowEntry row,
            ChildEntry child,
            ProfileRecord profile,
            OwnedDirectoryCleanupResult result) {
            if (result.Status is OwnedDirectoryCleanupStatus.Deleted or OwnedDirectoryCleanupStatus.AlreadyAbsent) {
                if (result.Status == OwnedDirectoryCleanupStatus.Deleted)
                    WriteTrace(UiStrings.BRk());
                if (!IsChildRemoved(child, row, profile))
                    return new FetchResult(AccountKind.Failed, result.InspectedEntries, result.InspectedBytes, UiStrings.ajy());
                manifest.Rows.Remove(row);
                if (!WriteManifest(lockHandle, manifest))
                    return new FetchResult(AccountKind.Failed, result.InspectedEntries, result.InspectedBytes, UiStrings.Q());
                return new FetchResult(AccountKind.Succeeded, result.InspectedEntries, result.InspectedBytes, null);
            }

            switch (result.Status) {
                case OwnedDirectoryCleanupStatus.NotOwned:
                    return new FetchResult(AccountKind.NotOwned, result.InspectedEntries, result.InspectedBytes, UiStrings.ajy());
                case OwnedDirectoryCleanupStatus.BudgetExhausted:
                    return new FetchResult(AccountKind.Limited, result.InspectedEntries, result.InspectedBytes, UiStrings.fp());
                case OwnedDirectoryCleanupStatus.Cancelled:
                    return new FetchResult(AccountKind.Cancelled, result.InspectedEntries, result.InspectedBytes, UiStrings.ajY());
                default:
                    return new FetchResult(AccountKind.Failed, result.InspectedEntries, result.InspectedBytes, UiStrings.ajy());
            }
        }

        /// <summary>
        /// Pairs the root identity with the child directory identity stored in the row's marker
        /// fields, so the cleaner can check it is deleting the same directories.
        /// </summary>
        private static OwnedDirectoryIdentityBinding CreateBinding(RowEntry row) =>
            new OwnedDirectoryIdentityBinding(row.VolumeSerial, row.FileIndex, row.MarkerVolumeSerial, row.MarkerFileIndex);

        /// <summary>
        /// Changes state and signature together and restores both if the write fails or throws, so
        /// the in-memory row always matches what is on disk. WriteManifest may still have reordered
        /// the lists and replaced Id and Label; the next write recomputes those.
        /// </summary>
        private bool MarkRemoving(LockHandle lockHandle, ProfileManifest manifest, RowEntry row) {
            EntryState previousState = row.State;
            string previousSignature = row.Signature;
            try {
                row.State = EntryState.Removing;
                row.Signature = ComputeTag(UiStrings.BRL(), DescribeRow(row));
                if (WriteManifest(lockHandle, manifest))
                    return true;
            } catch {
            }

            row.State = previousState;
            row.Signature = previousSignature;
            return false;
        }

        /// <summary>
        /// Any exception, including one from opening the root, counts as not removed, so the caller
        /// keeps the row.
        /// </summary>
        private static bool IsChildRemoved(ChildEntry child, RowEntry row, ProfileRecord profile) {
            try {
                using SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name);
                return directory.MatchesIdentity(child.VolumeSerial, child.FileIndex) &&
                       directory.MatchesIdentity(row.VolumeSerial, row.FileIndex) &&
                       directory.IsMissing(profile.ChildPath);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// missing is true only when the registry file could not be opened at all; any other
        /// problem returns false with missing false.
        /// </summary>
        private bool TryReadManifest(LockHandle lockHandle, out ProfileManifest manifest, out bool missing) {
            manifest = null;
            missing = false;
            if (!TryReadSmallFile(lockHandle.Directory, registryFileName, out byte[] content, out missing))
                return false;

            try {
                using JsonDocument document = JsonDocument.Parse(content, CreateDocumentOptions(8));
                JsonElement root = document.RootElement;
                // Property names are compared in order, so a missing, extra, duplicated or
                // reordered property rejects the whole file. GetInt32 throws on a non-numeric
                // version, which the catch also handles.
                if (!HasExactProperties(
                        root,
                        UiStrings.BRl(),
                        UiStrings.BRM(),
                        UiStrings.BRm(),
                        UiStrings.JJ(),
                        UiStrings.agp()) ||
                    root.GetProperty(UiStrings.BRl()).GetInt32() != FormatVersion ||
                    !TryParseGuid(root.GetProperty(UiStrings.BRM()).GetString(), out Guid manifestId) ||
                    root.GetProperty(UiStrings.BRm()).ValueKind != JsonValueKind.Array ||
                    root.GetProperty(UiStrings.JJ()).ValueKind != JsonValueKind.Array) {
                    return false;
                }

                ProfileManifest parsed = new ProfileManifest {
                    Id = manifestId
                };
                foreach (JsonElement item in root.GetProperty(UiStrings.BRm()).EnumerateArray()) {
                    if (!HasExactProperties(
                            item,
                            UiStrings.BRN(),
                            UiStrings.BRn(),
                            UiStrings.BRO(),
                            UiStrings.agp())) {
                        return false;
                    }

                    string name = item.GetProperty(UiStrings.BRN()).GetString();
                    string signature = item.GetProperty(UiStrings.agp()).GetString();
                    // GetString returns null for a JSON null; signatures must be exactly 64
                    // lowercase hex characters.
                    if (name == null || !IsSignature(signature))
                        return false;
                    // GetUInt32 and GetUInt64 throw for negative, fractional or oversized numbers,
                    // which rejects the file through the catch.
                    parsed.Children.Add(new ChildEntry(
                        name,
                        item.GetProperty(UiStrings.BRn()).GetUInt32(),
                        item.GetProperty(UiStrings.BRO()).GetUInt64(),
                        signature));
                }

                foreach (JsonElement item in root.GetProperty(UiStrings.JJ()).EnumerateArray()) {
                    if (!HasExactProperties(
                            item,
                            UiStrings.BRo(),
                            UiStrings.BRM(),
                            UiStrings.BRP(),
                            UiStrings.BRN(),
                            UiStrings.BRp(),
                            UiStrings.BRQ(),
                            UiStrings.BRn(),
                            UiStrings.BRO(),
                            UiStrings.BRq(),
                            UiStrings.BRR(),
                            UiStrings.agp()) ||
                        !TryParseGuid(item.GetProperty(UiStrings.BRo()).GetString(), out Guid profileId) ||
                        !TryParseGuid(item.GetProperty(UiStrings.BRM()).GetString(), out Guid recordId) ||
                        !Enum.TryParse(item.GetProperty(UiStrings.BRP()).GetString(), false, out EntryState state) ||
                        !Enum.IsDefined(state)) {
                        return false;
                    }

                    string parentPath = item.GetProperty(UiStrings.BRN()).GetString();
                    string childPath = item.GetProperty(UiStrings.BRp()).GetString();
                    string markerName = item.GetProperty(UiStrings.BRQ()).GetString();
                    string signature = item.GetProperty(UiStrings.agp()).GetString();
                    if (parentPath == null ||
                        childPath == null ||
                        markerName == null ||
                        !IsSignature(signature)) {
                        return false;
                    }

                    parsed.Rows.Add(new RowEntry(
                        profileId,
                        recordId,
                        state,
                        parentPath,
                        childPath,
                        markerName,
                        item.GetProperty(UiStrings.BRn()).GetUInt32(),
                        item.GetProperty(UiStrings.BRO()).GetUInt64(),
                        item.GetProperty(UiStrings.BRq()).GetUInt32(),
                        item.GetProperty(UiStrings.BRR()).GetUInt64(),
                        signature));
                }

                string label = root.GetProperty(UiStrings.agp()).GetString();
                if (!IsSignature(label))
                    return false;
                parsed.Label = label;
                // Re-serializing and comparing bytes accepts only files exactly as
                // SerializeManifest writes them, including whitespace, escaping and property
                // order, on top of the tag checks.
                if (!ValidateManifest(parsed) ||
                    !content.AsSpan().SequenceEqual(SerializeManifest(parsed))) {
                    return false;
                }

                manifest = parsed;
                return true;
            } catch {
                manifest = null;
                return false;
            }
        }

        /// <summary>
        /// Enforces the limits, uniqueness of root names, root identities, profile ids and child
        /// paths, normalized root names, well-formed rows attached to a matching root, and valid
        /// tags on every entry and on the manifest.
        /// </summary>
        private bool ValidateManifest(ProfileManifest manifest) {
            if (manifest.Children.Count > MaxChildren ||
                manifest.Rows.Count > MaxRows ||
                manifest.Children
                    .Select(child => child.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() !=
                manifest.Children.Count ||
                manifest.Children
                    .Select(child => (child.VolumeSerial, child.FileIndex))
                    .Distinct()
                    .Count() !=
                manifest.Children.Count ||
                manifest.Rows
                    .Select(row => row.ProfileId)
                    .Distinct()
                    .Count() !=
                manifest.Rows.Count ||
                manifest.Rows
                    .Select(row => row.ChildPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() !=
                manifest.Rows.Count) {
                return false;
            }

            foreach (ChildEntry child in manifest.Children) {
                // A root name must already be in the exact form TryNormalizeRoot produces, so a
                // differently cased or unnormalized spelling fails even if it names the same
                // folder.
                if (!TryNormalizeRoot(child.Name, out string normalized) ||
                    !string.Equals(child.Name, normalized, StringComparison.Ordinal) ||
                    !tagService.VerifyTag(UiStrings.BRr(), DescribeChild(child), child.Signature)) {
                    return false;
                }
            }

            foreach (RowEntry row in manifest.Rows) {
                // Each row must belong to a registered root whose recorded identity equals the
                // row's root identity.
                ChildEntry owner = manifest.Children.SingleOrDefault(child => PathEquals(child.Name, row.ParentPath));
                if (!TryCreateRecord(row, out _)) {
                    WriteTrace(UiStrings.BRS());
                    return false;
                }

                if (owner == null ||
                    owner.VolumeSerial != row.VolumeSerial ||
                    owner.FileIndex != row.FileIndex) {
                    WriteTrace(UiStrings.BRs());
                    return false;
                }

                if (!tagService.VerifyTag(UiStrings.BRL(), DescribeRow(row), row.Signature)) {
                    WriteTrace(UiStrings.BRT());
                    return false;
                }
            }

            // The manifest tag is checked last; its payload includes every entry's signature, so
            // it covers the whole document.
            return tagService.VerifyTag(UiStrings.BRt(), DescribeManifest(manifest), manifest.Label);
        }

        /// <summary>
        /// Writes the registry atomically by writing a temporary file in the locked directory and
        /// renaming it over the registry. The manifest object is changed even when the write fails:
        /// lists are re-sorted, and Id and Label are replaced.
        /// </summary>
        private bool WriteManifest(LockHandle lockHandle, ProfileManifest manifest) {
            OpenedFile file = null;
            FileStream stream = null;
            bool committed = false;
            try {
                // Sorting gives a deterministic order: roots by name, ignoring case, and rows by
                // profile id.
                manifest.Children.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));
                manifest.Rows.Sort((left, right) => left.ProfileId.CompareTo(right.ProfileId));
                // A fresh Id on every write changes the label even when nothing else changed.
                manifest.Id = Guid.NewGuid();
                manifest.Label = ComputeTag(UiStrings.BRt(), DescribeManifest(manifest));
                byte[] content = SerializeManifest(manifest);
                if (content.Length <= 0 || content.Length > MaxFileBytes)
                    return false;
                lockHandle.Directory.VerifyIntact();
                // The name includes a new GUID, so each attempt uses its own temporary file.
                string tempName = UiStrings.DT() + registryFileName + UiStrings.DT() + Guid.NewGuid().ToString(UiStrings.Dp()) + UiStrings.iR();
                file = lockHandle.Directory.OpenFileAs(tempName, true, 0u);
                stream = new FileStream(file.GetHandle(), FileAccess.Write, 4096, false);
                stream.Write(content);
                // Flush(true) pushes the bytes to storage before the rename, so the registry is
                // replaced only by a fully written file.
                stream.Flush(true);
                WriteTrace(UiStrings.BRU());
                // The rename works on the open handle inside the locked directory; a false result
                // leaves the old registry in place, and the temporary file is removed in finally.
                if (!OpenedFile.RenameOver(stream.SafeFileHandle, lockHandle.Directory.GetHandle(), registryFileName))
                    return false;

                committed = true;
                lockHandle.Directory.VerifyIntact();
                return true;
            } catch {
                return false;
            } finally {
                // An uncommitted temporary file is marked delete-on-close, so disposing the stream
                // removes it.
                if (!committed && stream != null)
                    OpenedFile.DeleteOnClose(stream.SafeFileHandle);
                stream?.Dispose();
                file?.Dispose();
            }
        }

        /// <summary>
        /// Checks both directories before and after reading the marker, so a change during the read
        /// is also caught. The marker must stay Active because marker files are never rewritten;
        /// only the row moves to Removing.
        /// </summary>
        private bool VerifyMarker(ProfileRecord profile, RowEntry row, SecureDirectory parent, SecureDirectory child) {
            parent.VerifyIntact();
            child.VerifyIntact();
            bool valid = TryReadMarker(child, out RowMarker marker) &&
                         marker.ProfileId == profile.Id &&
                         marker.RecordId == row.RecordId &&
                         marker.State == EntryState.Active &&
                         PathEquals(marker.ParentPath, profile.RootPath) &&
                         PathEquals(marker.ChildPath, profile.ChildName) &&
                         string.Equals(marker.MarkerName, profile.MarkerName, StringComparison.Ordinal) &&
                         marker.VolumeSerial == row.VolumeSerial &&
                         marker.FileIndex == row.FileIndex &&
                         marker.MarkerVolumeSerial == row.MarkerVolumeSerial &&
                         marker.MarkerFileIndex == row.MarkerFileIndex &&
                         parent.MatchesIdentity(marker.VolumeSerial, marker.FileIndex) &&
                         child.MatchesIdentity(marker.MarkerVolumeSerial, marker.MarkerFileIndex);
            child.VerifyIntact();
            parent.VerifyIntact();
            return valid;
        }

        /// <summary>
        /// Reads a marker file with the same approach as TryReadManifest: exact property order, the
        /// current version, canonical GUIDs, state Active, byte-identical re-serialization, and a
        /// valid tag.
        /// </summary>
        private bool TryReadMarker(SecureDirectory directory, out RowMarker marker) {
            marker = null;
            if (!TryReadSmallFile(directory, UiStrings.ajM(), out byte[] content, out _))
                return false;

            try {
                using JsonDocument document = JsonDocument.Parse(content, CreateDocumentOptions(4));
                JsonElement root = document.RootElement;
                if (!HasExactProperties(
                        root,
                        UiStrings.BRl(),
                        UiStrings.BRM(),
                        UiStrings.BRP(),
                        UiStrings.BRo(),
                        UiStrings.BRN(),
                        UiStrings.BRp(),
                        UiStrings.BRQ(),
                        UiStrings.BRn(),
                        UiStrings.BRO(),
                        UiStrings.BRq(),
                        UiStrings.BRR(),
                        UiStrings.agp()) ||
                    root.GetProperty(UiStrings.BRl()).GetInt32() != FormatVersion ||
                    !TryParseGuid(root.GetProperty(UiStrings.BRM()).GetString(), out Guid recordId) ||
                    !Enum.TryParse(root.GetProperty(UiStrings.BRP()).GetString(), false, out EntryState state) ||
                    state != EntryState.Active ||
                    !TryParseGuid(root.GetProperty(UiStrings.BRo()).GetString(), out Guid profileId)) {
                    return false;
                }

                string parentPath = root.GetProperty(UiStrings.BRN()).GetString();
                string childPath = root.GetProperty(UiStrings.BRp()).GetString();
                string markerName = root.GetProperty(UiStrings.BRQ()).GetString();
                string signature = root.GetProperty(UiStrings.agp()).GetString();
                if (parentPath == null ||
                    childPath == null ||
                    markerName == null ||
                    !IsSignature(signature)) {
                    return false;
                }

                marker = new RowMarker(
                    profileId,
                    recordId,
                    state,
                    parentPath,
                    childPath,
                    markerName,
                    root.GetProperty(UiStrings.BRn()).GetUInt32(),
                    root.GetProperty(UiStrings.BRO()).GetUInt64(),
                    root.GetProperty(UiStrings.BRq()).GetUInt32(),
                    root.GetProperty(UiStrings.BRR()).GetUInt64(),
                    signature);
                return content.AsSpan().SequenceEqual(SerializeMarker(marker)) &&
                       tagService.VerifyTag(UiStrings.BRu(), DescribeMarker(marker), marker.Signature);
            } catch {
                marker = null;
                return false;
            }
        }

        /// <summary>
        /// Accepts a directory found under a root only if it sits directly under that root, its
        /// name parses to a profile GUID, and its marker names that GUID, this root and this path,
        /// with identities matching the directories actually opened.
        /// </summary>
        private bool TryLoadOrphan(ChildEntry child, string path, out ProfileRecord profile, out RowMarker marker) {
            profile = default;
            marker = null;
            if (!TryGetChildName(child.Name, path, out string childName) ||
                !TryParseChildName(childName, out Guid profileId)) {
                return false;
            }

            try {
                using SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name);
                if (!directory.MatchesIdentity(child.VolumeSerial, child.FileIndex))
                    return false;
                if (!directory.TryOpenChild(childName, false, out SecureDirectory childDirectory) ||
                    childDirectory == null) {
                    return false;
                }

                using (childDirectory) {
                    if (!TryReadMarker(childDirectory, out marker) ||
                        marker.ProfileId != profileId ||
                        marker.State != EntryState.Active ||
                        !PathEquals(marker.ParentPath, child.Name) ||
                        !PathEquals(marker.ChildPath, path) ||
                        !IsMarkerName(marker.MarkerName) ||
                        !directory.MatchesIdentity(marker.VolumeSerial, marker.FileIndex) ||
                        !childDirectory.MatchesIdentity(marker.MarkerVolumeSerial, marker.MarkerFileIndex)) {
                        marker = null;
                        return false;
                    }

                    // Filled in the same positional order as TryCreateRecord, so ChildName holds
                    // the full path and ChildPath the bare name.
                    profile = new ProfileRecord(profileId, child.Name, path, childName, marker.MarkerName);
                    return true;
                }
            } catch {
                marker = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the marker into the new child directory and returns the file's key. A size
        /// problem throws IOException, and any failure propagates to the catch in ReadDeviceAsync,
        /// which then deletes the directory because markerWritten is still false.
        /// </summary>
        private FileKeyInfo WriteMarker(RowMarker marker, SecureDirectory directory) {
            byte[] content = SerializeMarker(marker);
            if (content.Length <= 0 || content.Length > MaxFileBytes)
                throw new IOException();

            OpenedFile file = null;
            FileStream stream = null;
            bool written = false;
            FileKeyInfo key = default;
            try {
                file = directory.OpenFileAs(UiStrings.ajM(), true, 0u);
                stream = new FileStream(file.GetHandle(), FileAccess.Write, 4096, false);
                WriteTrace(UiStrings.BRV());
                stream.Write(content);
                stream.Flush(true);
                // Taken from the handle that was written, so the key describes this exact file; it
                // becomes the last identity pair of the returned FileIdentity.
                key = OpenedFile.GetKeyInfo(stream.SafeFileHandle);
                written = true;
            } finally {
                // On failure the half-written marker is marked delete-on-close, so disposing the
                // stream removes it.
                if (!written && stream != null)
                    OpenedFile.DeleteOnClose(stream.SafeFileHandle);
                stream?.Dispose();
                file?.Dispose();
            }

            return key;
        }

        /// <summary>
        /// Property order here must match the name lists in TryReadManifest exactly, and the
        /// default writer output must stay unchanged, because reads compare bytes with this output.
        /// </summary>
        private static byte[] SerializeManifest(ProfileManifest manifest) {
            ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer)) {
                writer.WriteStartObject();
                writer.WriteNumber(UiStrings.BRl(), FormatVersion);
                writer.WriteString(UiStrings.BRM(), manifest.Id.ToString(UiStrings.Dp()));
                writer.WritePropertyName(UiStrings.BRm());
                writer.WriteStartArray();
                foreach (ChildEntry child in manifest.Children) {
                    writer.WriteStartObject();
                    writer.WriteString(UiStrings.BRN(), child.Name);
                    writer.WriteNumber(UiStrings.BRn(), child.VolumeSerial);
                    writer.WriteNumber(UiStrings.BRO(), child.FileIndex);
                    writer.WriteString(UiStrings.agp(), child.Signature);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WritePropertyName(UiStrings.JJ());
                writer.WriteStartArray();
                foreach (RowEntry row in manifest.Rows) {
                    writer.WriteStartObject();
                    writer.WriteString(UiStrings.BRo(), row.ProfileId.ToString(UiStrings.Dp()));
                    writer.WriteString(UiStrings.BRM(), row.RecordId.ToString(UiStrings.Dp()));
                    writer.WriteString(UiStrings.BRP(), row.State.ToString());
                    writer.WriteString(UiStrings.BRN(), row.ParentPath);
                    writer.WriteString(UiStrings.BRp(), row.ChildPath);
                    writer.WriteString(UiStrings.BRQ(), row.MarkerName);
                    writer.WriteNumber(UiStrings.BRn(), row.VolumeSerial);
                    writer.WriteNumber(UiStrings.BRO(), row.FileIndex);
                    writer.WriteNumber(UiStrings.BRq(), row.MarkerVolumeSerial);
                    writer.WriteNumber(UiStrings.BRR(), row.MarkerFileIndex);
                    writer.WriteString(UiStrings.agp(), row.Signature);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteString(UiStrings.agp(), manifest.Label);
                writer.WriteEndObject();
            }

            return buffer.WrittenSpan.ToArray();
        }

        /// <summary>
        /// Same rules as SerializeManifest; the name list in TryReadMarker depends on this property
        /// order.
        /// </summary>
        private static byte[] SerializeMarker(RowMarker marker) {
            ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer)) {
                writer.WriteStartObject();
                writer.WriteNumber(UiStrings.BRl(), FormatVersion);
                writer.WriteString(UiStrings.BRM(), marker.RecordId.ToString(UiStrings.Dp()));
                writer.WriteString(UiStrings.BRP(), marker.State.ToString());
                writer.WriteString(UiStrings.BRo(), marker.ProfileId.ToString(UiStrings.Dp()));
                writer.WriteString(UiStrings.BRN(), marker.ParentPath);
                writer.WriteString(UiStrings.BRp(), marker.ChildPath);
                writer.WriteString(UiStrings.BRQ(), marker.MarkerName);
                writer.WriteNumber(UiStrings.BRn(), marker.VolumeSerial);
                writer.WriteNumber(UiStrings.BRO(), marker.FileIndex);
                writer.WriteNumber(UiStrings.BRq(), marker.MarkerVolumeSerial);
                writer.WriteNumber(UiStrings.BRR(), marker.MarkerFileIndex);
                writer.WriteString(UiStrings.agp(), marker.Signature);
                writer.WriteEndObject();
            }

            return buffer.WrittenSpan.ToArray();
        }

        /// <summary>
        /// Tag payloads exclude the entry's own signature, so an entry can be tagged after it is
        /// built.
        /// </summary>
        private static string DescribeChild(ChildEntry child) =>
            Canonicalize(
                (UiStrings.BRl(), FormatVersion.ToString()),
                (UiStrings.BRv(), child.Name),
                (UiStrings.BRW(), child.VolumeSerial.ToString()),
                (UiStrings.BRw(), child.FileIndex.ToString()));

        /// <summary>
        /// State is part of the payload, which is why MarkRemoving must recompute the signature
        /// after changing it.
        /// </summary>
        private static string DescribeRow(RowEntry row) =>
            Canonicalize(
                (UiStrings.BRl(), FormatVersion.ToString()),
                (UiStrings.wR(), row.ProfileId.ToString(UiStrings.Dp())),
                (UiStrings.BRM(), row.RecordId.ToString(UiStrings.Dp())),
                (UiStrings.BRP(), row.State.ToString()),
                (UiStrings.BRv(), row.ParentPath),
                (UiStrings.BRX(), row.ChildPath),
                (UiStrings.BRx(), row.MarkerName),
                (UiStrings.BRW(), row.VolumeSerial.ToString()),
                (UiStrings.BRw(), row.FileIndex.ToString()),
                (UiStrings.BRY(), row.MarkerVolumeSerial.ToString()),
                (UiStrings.BRy(), row.MarkerFileIndex.ToString()));

        private static string DescribeMarker(RowMarker marker) =>
            Canonicalize(
                (UiStrings.BRl(), FormatVersion.ToString()),
                (UiStrings.wR(), marker.ProfileId.ToString(UiStrings.Dp())),
                (UiStrings.BRM(), marker.RecordId.ToString(UiStrings.Dp())),
                (UiStrings.BRP(), marker.State.ToString()),
                (UiStrings.BRv(), marker.ParentPath),
                (UiStrings.BRX(), marker.ChildPath),
                (UiStrings.BRx(), marker.MarkerName),
                (UiStrings.BRW(), marker.VolumeSerial.ToString()),
                (UiStrings.BRw(), marker.FileIndex.ToString()),
                (UiStrings.BRY(), marker.MarkerVolumeSerial.ToString()),
                (UiStrings.BRy(), marker.MarkerFileIndex.ToString()));

        /// <summary>
        /// Includes each entry's signature and the manifest Id, but not Label, which is the tag
        /// computed from this payload.
        /// </summary>
        private static string DescribeManifest(ProfileManifest manifest) {
            List<(string, string)> fields = [
                (UiStrings.BRl(), FormatVersion.ToString()),
                (UiStrings.BRM(), manifest.Id.ToString(UiStrings.Dp()))
            ];
            foreach (ChildEntry child in manifest.Children) {
                fields.Add((UiStrings.BRv(), child.Name));
                fields.Add((UiStrings.BRW(), child.VolumeSerial.ToString()));
                fields.Add((UiStrings.BRw(), child.FileIndex.ToString()));
                fields.Add((UiStrings.BRZ(), child.Signature));
            }

            foreach (RowEntry row in manifest.Rows) {
                fields.Add((UiStrings.wR(), row.ProfileId.ToString(UiStrings.Dp())));
                fields.Add((UiStrings.BRM(), row.RecordId.ToString(UiStrings.Dp())));
                fields.Add((UiStrings.BRP(), row.State.ToString()));
                fields.Add((UiStrings.BRv(), row.ParentPath));
                fields.Add((UiStrings.BRX(), row.ChildPath));
                fields.Add((UiStrings.BRx(), row.MarkerName));
                fields.Add((UiStrings.BRW(), row.VolumeSerial.ToString()));
                fields.Add((UiStrings.BRw(), row.FileIndex.ToString()));
                fields.Add((UiStrings.BRY(), row.MarkerVolumeSerial.ToString()));
                fields.Add((UiStrings.BRy(), row.MarkerFileIndex.ToString()));
                fields.Add((UiStrings.BRz(), row.Signature));
            }

            return Canonicalize(fields.ToArray());
        }

        /// <summary>
        /// Prefixes each key and value with its length, so boundaries cannot shift. For example,
        /// key "ab" and value "c" become "2:ab=1:c;", which differs from key "a" with value "bc",
        /// giving "1:a=2:bc;".
        /// </summary>
        private static string Canonicalize(params (string Key, string Value)[] fields) {
            StringBuilder builder = new StringBuilder();
            foreach ((string key, string value) in fields) {
                builder.Append(key.Length).Append(':').Append(key)
                    .Append('=')
                    .Append(value.Length).Append(':').Append(value)
                    .Append(';');
            }

            return builder.ToString();
        }

        private string ComputeTag(string purpose, string payload) =>
            tagService.ComputeTag(purpose, payload, 32);

        /// <summary>
        /// A root is usable when it probes as accessible and still has its recorded identity; any
        /// exception counts as unusable.
        /// </summary>
        private bool IsChildUsable(ChildEntry child) {
            if (!IsProbeAccessible(Probe(child.Name)))
                return false;

            try {
                using SecureDirectory directory = SecureDirectory.OpenDirectory(child.Name);
                return directory.MatchesIdentity(child.VolumeSerial, child.FileIndex);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Never throws: a null result or an exception becomes an unresolved probe carrying the
        /// general path message.
        /// </summary>
        private ProbeResult Probe(string path) {
            try {
                return pathResolver.ResolvePath(path) ?? new ProbeResult(
                    false,
                    false,
                    false,
                    false,
                    0L,
                    UiStrings.ajz());
            } catch {
                return new ProbeResult(
                    false,
                    false,
                    false,
                    false,
                    0L,
                    UiStrings.ajz());
            }
        }

        /// <summary>
        /// Free space exactly equal to MinFreeSpace passes.
        /// </summary>
        private static bool IsProbeReady(ProbeResult probe) =>
            probe.GetResolved() &&
            probe.GetReady() &&
            !probe.GetFaulted() &&
            probe.GetWritten() &&
            !(probe.GetFreeSpace() < MinFreeSpace);

        private static bool IsProbeAccessible(ProbeResult probe) =>
            probe.GetResolved() &&
            probe.GetReady() &&
            !probe.GetFaulted();

        /// <summary>
        /// Returns the second message only when every other check passes and free space is below
        /// MinFreeSpace; all other cases get the general path message.
        /// </summary>
        private static string DescribeProbeFailure(ProbeResult probe) {
            if (!probe.GetResolved() ||
                !probe.GetReady() ||
                probe.GetFaulted() ||
                !probe.GetWritten() ||
                probe.GetFreeSpace() >= MinFreeSpace) {
                return UiStrings.ajz();
            }

            return UiStrings.ajZ();
        }

        /// <summary>
        /// Rebuilds and checks a profile from an identity. The root must already be normalized, the
        /// child must be a direct child of the root, the child name must parse to the identity's
        /// GUID, and the marker name must be well-formed.
        /// </summary>
        private static bool TryCreateRecord(FileIdentity identity, out ProfileRecord profile) {
            profile = default;
            if (identity is null ||
                !TryNormalizeRoot(identity.GetPath(), out string root) ||
                !string.Equals(root, identity.GetPath(), StringComparison.Ordinal) ||
                !TryGetChildName(root, identity.GetLabel(), out string childName) ||
                !TryParseChildName(childName, out Guid profileId) ||
                profileId != identity.GetId() ||
                !IsMarkerName(identity.GetRoot())) {
                return false;
            }

            profile = new ProfileRecord(profileId, root, identity.GetLabel(), childName, identity.GetRoot());
            return true;
        }

        /// <summary>
        /// The identity numbers are zero because only ids, paths and the marker name are checked
        /// here.
        /// </summary>
        private static bool TryCreateRecord(RowEntry row, out ProfileRecord profile) =>
            TryCreateRecord(
                new FileIdentity(
                    row.ProfileId,
                    row.ParentPath,
                    row.ChildPath,
                    row.MarkerName,
                    0u,
                    0ul,
                    0u,
                    0ul,
                    0u,
                    0ul),
                out profile);

        /// <summary>
        /// Compares the row's stored full child path with profile.ChildName, which holds the full
        /// path.
        /// </summary>
        private static bool Matches(RowEntry row, ProfileRecord profile) =>
            row.ProfileId == profile.Id &&
            PathEquals(row.ParentPath, profile.RootPath) &&
            PathEquals(row.ChildPath, profile.ChildName) &&
            string.Equals(row.MarkerName, profile.MarkerName, StringComparison.Ordinal);

        /// <summary>
        /// Accepts only fully qualified paths starting with a drive letter and colon, and refuses
        /// several fixed prefixes. The result has no trailing separator except at a drive root.
        /// </summary>
        private static bool TryNormalizeRoot(
            string path,
            out string normalized) {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(path) ||
                path.Length > MaxPathLength ||
                !Path.IsPathFullyQualified(path) ||
                path.StartsWith(
                    UiStrings.abB(),
                    StringComparison.Ordinal) ||
                path.StartsWith(
                    UiStrings.aba(),
                    StringComparison.Ordinal) ||
                path.StartsWith(
                    UiStrings.ey(),
                    StringComparison.Ordinal) ||
                path.StartsWith(
                    UiStrings.aKu(),
                    StringComparison.Ordinal) ||
                path.Length < 3 ||
                !char.IsAsciiLetter(
                    path[0]) ||
                path[1] !=
                ':') {
                return false;
            }

            try {
                normalized = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(path));
                if (normalized.Length ==
                    2) {
                    // If trimming leaves a bare drive such as C:, the separator is put back so the
                    // value still names the drive's root.
                    normalized += Path.DirectorySeparatorChar;
                }

                return normalized.Length <= MaxPathLength;
            } catch {
                normalized = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Looser than TryNormalizeRoot: there is no drive-letter requirement. A path ending in a
        /// separator is rejected because it has no file name.
        /// </summary>
        private static bool TryNormalizeFilePath(
            string path,
            out string normalized) {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(path) ||
                !Path.IsPathFullyQualified(path) ||
                path.StartsWith(
                    UiStrings.abB(),
                    StringComparison.Ordinal)) {
                return false;
            }

            try {
                normalized = Path.GetFullPath(path);
                return normalized.Length <= MaxPathLength &&
                       Path.GetFileName(normalized)
                           .Length >
                       0;
            } catch {
                normalized = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Takes a child path and returns its last segment. The path must already be in normalized
        /// form and sit directly under root. For example, with root C:\data, C:\data\x gives x,
        /// C:\data\x\ fails because it differs from its trimmed form, and C:\data\a\b fails because
        /// its parent is not root.
        /// </summary>
        private static bool TryGetChildName(
            string root,
            string path,
            out string name) {
            name = string.Empty;
            if (string.IsNullOrWhiteSpace(path) ||
                path.Length > MaxPathLength) {
                return false;
            }

            try {
                string full = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(path));
                string parent = Path.GetDirectoryName(full);
                if (parent ==
                        null ||
                    !PathEquals(
                        parent,
                        root) ||
                    !string.Equals(
                        path,
                        full,
                        StringComparison.Ordinal)) {
                    return false;
                }

                name = Path.GetFileName(full);
                return name.Length >
                       0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The name must be the fixed prefix followed by exactly 32 lowercase hex characters that
        /// parse with the same format used to create it, and the result must not be Guid.Empty.
        /// </summary>
        private static bool TryParseChildName(
            string name,
            out Guid profileId) {
            profileId = Guid.Empty;
            if (name.Length != UiStrings.BrA().Length + 32 ||
                !name.StartsWith(UiStrings.BrA(), StringComparison.Ordinal)) {
                return false;
            }

            string hex = name[UiStrings.BrA().Length..];
            return IsHex(hex) &&
                   Guid.TryParseExact(
                       hex,
                       UiStrings.Dp(),
                       out profileId) &&
                   profileId != Guid.Empty;
        }

        /// <summary>
        /// Matches the shape built in ReadDeviceAsync: 36 characters, the fixed prefix, and
        /// lowercase hex from index 4 on.
        /// </summary>
        private static bool IsMarkerName(string value) =>
            value != null &&
            value.Length == 36 &&
            value.StartsWith(
                UiStrings.Bra(),
                StringComparison.Ordinal) &&
            IsHex(
                value[4..]);

        /// <summary>
        /// 64 lowercase hex characters; uppercase hex is rejected.
        /// </summary>
        private static bool IsSignature(string value) =>
            value != null &&
            value.Length ==
            64 &&
            IsHex(
                value);

        /// <summary>
        /// Returns true for an empty string, so callers check the length first.
        /// </summary>
        private static bool IsHex(string value) =>
            value.All(
                ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Requires canonical text: the value must parse, must not be Guid.Empty, and must equal
        /// its own re-formatting. Guid.ToString emits lowercase, so uppercase input fails.
        /// </summary>
        private static bool TryParseGuid(
            string value,
            out Guid id) =>
            Guid.TryParseExact(
                value,
                UiStrings.Dp(),
                out id) &&
            id != Guid.Empty &&
            string.Equals(
                value,
                id.ToString(UiStrings.Dp()),
                StringComparison.Ordinal);

        /// <summary>
        /// Every path comparison in this class ignores case through this helper or an
        /// OrdinalIgnoreCase comparer.
        /// </summary>
        private static bool PathEquals(
            string left,
            string right) =>
            string.Equals(
                left,
                right,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Order-sensitive and exact: duplicate names are also yielded by EnumerateObject, so a
        /// duplicated property fails the sequence comparison.
        /// </summary>
        private static bool HasExactProperties(
            JsonElement element,
            params string[] names) =>
            element.ValueKind ==
            JsonValueKind.Object &&
            element.EnumerateObject()
                .Select(
                    property => property.Name)
                .SequenceEqual(
                    names,
                    StringComparer.Ordinal);

        private static JsonDocumentOptions CreateDocumentOptions(int maxDepth) =>
            new() {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = maxDepth
            };

        /// <summary>
        /// Reads a whole file of 1 to MaxFileBytes bytes that must be valid UTF-8, checking the
        /// directory before and after. missing is set only when the file cannot be opened; an
        /// empty, oversized, unreadable or undecodable file returns false with missing false.
        /// </summary>
        private static bool TryReadSmallFile(
            SecureDirectory directory,
            string name,
            out byte[] content,
            out bool missing) {
            content = [];
            missing = false;
            try {
                directory.VerifyIntact();
                if (!directory.TryOpenFile(
                        name,
                        1u,
                        out OpenedFile file) ||
                    file == null) {
                    missing = true;
                    return false;
                }

                using (file)
                using (FileStream stream = new FileStream(
                           file.GetHandle(),
                           FileAccess.Read,
                           4096,
                           false)) {
                    if (stream.Length <= 0 ||
                        stream.Length > MaxFileBytes) {
                        return false;
                    }

                    content = new byte[
                        checked((int)stream.Length)];
                    stream.ReadExactly(content);
                    // The decoded string is discarded; decoding only serves to throw on invalid
                    // bytes.
                    StrictUtf8.GetString(content);
                }

                directory.VerifyIntact();
                return true;
            } catch {
                content = [];
                missing = false;
                return false;
            }
        }

        /// <summary>
        /// The first two limits are fixed; the time limit is what remains of the caller's budget,
        /// capped at LockTimeout.
        /// </summary>
        private static OwnedDirectoryCleanupBudget CreateBudget(TimeSpan remaining) =>
            new OwnedDirectoryCleanupBudget(
                2000000,
                21474836480L,
                remaining > LockTimeout ? LockTimeout : remaining);

        /// <summary>
        /// Lets callers tell a clock failure apart from a real timestamp.
        /// </summary>
        private long GetTimestamp(out bool succeeded) {
            try {
                succeeded = true;
                return timeProvider.GetTimestamp();
            } catch {
                succeeded = false;
                return 0L;
            }
        }

        /// <summary>
        /// For example, with a 30 s limit, 12 s elapsed leaves 18 s, and 31 s elapsed gives zero. A
        /// clock exception also gives zero, so it counts as expired.
        /// </summary>
        private TimeSpan GetRemaining(long start, TimeSpan limit) {
            try {
                TimeSpan elapsed = timeProvider.GetElapsedTime(start, timeProvider.GetTimestamp());
                return elapsed >= limit ? TimeSpan.Zero : limit - elapsed;
            } catch {
                return TimeSpan.Zero;
            }
        }

        private bool IsExpired(long start, TimeSpan limit, CancellationToken cancellationToken) =>
            cancellationToken.IsCancellationRequested || GetRemaining(start, limit) <= TimeSpan.Zero;

        /// <summary>
        /// Polls every 25 ms. It stops on success, on any failure that is not a sharing violation,
        /// on cancellation, or once the deadline passes; a cancelled delay returns null rather than
        /// throwing.
        /// </summary>
        private async ValueTask<LockHandle> AcquireLockAsync(long start, TimeSpan limit, CancellationToken cancellationToken) {
            while (true) {
                LockHandle handle = TryAcquireLock(out bool busy);
                if (handle != null ||
                    !busy ||
                    cancellationToken.IsCancellationRequested ||
                    GetRemaining(start, limit) <= TimeSpan.Zero) {
                    return handle;
                }

                try {
                    await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    return null;
                }
            }
        }

        /// <summary>
        /// A sharing violation sets busy so the caller keeps retrying; any other error returns null
        /// with busy false, which stops the retries.
        /// </summary>
        private LockHandle TryAcquireLock(out bool busy) {
            busy = false;
            SecureDirectory directory = null;
            OpenedFile file = null;
            FileStream stream = null;
            try {
                directory = SecureDirectory.OpenDirectory(registryDirectory);
                file = directory.CreateChildFile(lockFileName);
                stream = new FileStream(file.GetHandle(), FileAccess.ReadWrite, 1, false);
                LockHandle handle = new LockHandle(directory, stream);
                // Ownership of the directory and stream passes to LockHandle; clearing the locals
                // keeps finally from disposing them on success.
                directory = null;
                stream = null;
                return handle;
            } catch (SharingViolationException) {
                busy = true;
                return null;
            } catch {
                return null;
            } finally {
                stream?.Dispose();
                file?.Dispose();
                directory?.Dispose();
            }
        }

        private static void WriteTrace(string message) => TraceSink?.Invoke(message);

        /// <summary>
        /// Failed results carry only a message; no identity is returned.
        /// </summary>
        private static ResolutionResult<FileIdentity> Fail(string message) => new ResolutionResult<FileIdentity>(
            false,
            null,
            new ErrorInfo(
                message,
                null,
                null));

        private static FetchResult Failed() => new FetchResult(AccountKind.Failed, 0, 0L, UiStrings.ajy());

        private static FetchResult Cancelled() => new FetchResult(AccountKind.Cancelled, 0, 0L, UiStrings.ajY());

        private static FetchResult Limited() => new FetchResult(AccountKind.Limited, 0, 0L, UiStrings.fp());

        /// <summary>
        /// Filled positionally everywhere in this class, so ChildName holds the full child path and
        /// ChildPath the bare directory name.
        /// </summary>
        private readonly record struct ProfileRecord(
            Guid Id,
            string RootPath,
            string ChildName,
            string ChildPath,
            string MarkerName);

        /// <summary>
        /// Owns the open registry directory and the lock stream. The stream is swapped out with
        /// Interlocked.Exchange so it is disposed at most once, even if Dispose is called again.
        /// </summary>
        private sealed class LockHandle : IDisposable {
            private FileStream stream;

            internal LockHandle(SecureDirectory directory, FileStream lockStream) {
                Directory = directory;
                stream = lockStream;
            }

            internal SecureDirectory Directory { get; }

            public void Dispose() {
                Interlocked.Exchange(
                        ref stream,
                        null)
                    ?.Dispose();
                Directory.Dispose();
            }
        }

        private sealed class ProfileManifest {
            /// <summary>
            /// Replaced on every WriteManifest, and overwritten from the file on every successful
            /// read.
            /// </summary>
            internal Guid Id { get; set; } = Guid.NewGuid();

            internal List<ChildEntry> Children { get; } = [];

            internal List<RowEntry> Rows { get; } = [];

            /// <summary>
            /// Holds the manifest tag; it stays empty until the manifest is read or written.
            /// </summary>
            internal string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// One registered root: its normalized path, the identity recorded on first use, and its
        /// tag. Signature is settable so it can be computed after construction.
        /// </summary>
        private sealed class ChildEntry {
            internal ChildEntry(string name, uint volumeSerial, ulong fileIndex, string signature) {
                Name = name;
                VolumeSerial = volumeSerial;
                FileIndex = fileIndex;
                Signature = signature;
            }

            internal string Name { get; }

            internal uint VolumeSerial { get; }

            internal ulong FileIndex { get; }

            internal string Signature { get; set; }
        }

        /// <summary>
        /// One owned child directory. State and Signature are settable so MarkRemoving can update
        /// them together; the other fields never change once created.
        /// </summary>
        private sealed class RowEntry {
            internal RowEntry(
                Guid profileId,
                Guid recordId,
                EntryState state,
                string parentPath,
                string childPath,
                string markerName,
                uint volumeSerial,
                ulong fileIndex,
                uint markerVolumeSerial,
                ulong markerFileIndex,
                string signature) {
                ProfileId = profileId;
                RecordId = recordId;
                State = state;
                ParentPath = parentPath;
                ChildPath = childPath;
                MarkerName = markerName;
                VolumeSerial = volumeSerial;
                FileIndex = fileIndex;
                MarkerVolumeSerial = markerVolumeSerial;
                MarkerFileIndex = markerFileIndex;
                Signature = signature;
            }

            internal Guid ProfileId { get; }

            internal Guid RecordId { get; }

            internal EntryState State { get; set; }

            internal string ParentPath { get; }

            internal string ChildPath { get; }

            internal string MarkerName { get; }

            internal uint VolumeSerial { get; }

            internal ulong FileIndex { get; }

            internal uint MarkerVolumeSerial { get; }

            internal ulong MarkerFileIndex { get; }

            internal string Signature { get; set; }
        }

        /// <summary>
        /// Contents of a marker file. Its state is fixed, and marker files written here always say
        /// Active.
        /// </summary>
        private sealed class RowMarker {
            internal RowMarker(
                Guid profileId,
                Guid recordId,
                EntryState state,
                string parentPath,
                string childPath,
                string markerName,
                uint volumeSerial,
                ulong fileIndex,
                uint markerVolumeSerial,
                ulong markerFileIndex,
                string signature) {
                ProfileId = profileId;
                RecordId = recordId;
                State = state;
                ParentPath = parentPath;
                ChildPath = childPath;
                MarkerName = markerName;
                VolumeSerial = volumeSerial;
                FileIndex = fileIndex;
                MarkerVolumeSerial = markerVolumeSerial;
                MarkerFileIndex = markerFileIndex;
                Signature = signature;
            }

            internal Guid ProfileId { get; }

            internal Guid RecordId { get; }

            internal EntryState State { get; }

            internal string ParentPath { get; }

            internal string ChildPath { get; }

            internal string MarkerName { get; }

            internal uint VolumeSerial { get; }

            internal ulong FileIndex { get; }

            internal uint MarkerVolumeSerial { get; }

            internal ulong MarkerFileIndex { get; }

            internal string Signature { get; set; }
        }

        /// <summary>
        /// ToSummary passes the counters in the same order as the RecoverySnapshot values built
        /// directly in ReadTimeoutAsync.
        /// </summary>
        private sealed class ScanCounters {
            /// <summary>
            /// Rows examined, counting unusable roots' rows and rejected orphan candidates.
            /// </summary>
            internal int Scanned;
            /// <summary>
            /// Rows whose directory was confirmed gone and whose row removal was persisted.
            /// </summary>
            internal int Deleted;
            /// <summary>
            /// Entries stopped by budget, cancellation, a NotOwned answer or a full row table.
            /// </summary>
            internal int Limited;
            internal int Failed;
            /// <summary>
            /// Set when the sweep ended early; it stays true once set.
            /// </summary>
            internal bool Truncated;

            internal RecoverySnapshot ToSummary() => new RecoverySnapshot(Scanned, Deleted, Limited, Failed, Truncated);
        }

        /// <summary>
        /// Persisted by member name in JSON and in tag payloads, so renaming a member makes
        /// existing files unreadable.
        /// </summary>
        private enum EntryState {
            Active,
            Removing
        }
    }
}
