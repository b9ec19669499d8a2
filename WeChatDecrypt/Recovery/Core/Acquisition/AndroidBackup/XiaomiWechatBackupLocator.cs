/*
 * Sorts backup files found under a directory tree, or a single file, by the magic bytes in their
 * first few kilobytes, without decrypting them. LocateAsync picks the starting point: a named
 * backup root, a root reached through three fixed path segments, one timestamp directory, or one
 * file. It hands the paths to a LocateSession, which counts directories and files against the
 * option limits, reads each directory's descriptor XML and records candidates and diagnostics.
 * Limit breaches, malformed headers and I/O failures rise as exceptions that LocateAsync turns
 * into Pending, Rejected or NotFound results, so a run that stops early returns no candidates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using AndroidBackupCrypto;
using Backup;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>Finds descriptor-verified Xiaomi WeChat backup candidates without decrypting them.</summary>
public static partial class XiaomiWechatBackupLocator
{
    /// <summary>
    /// Caps the header bytes read from each candidate file, so every magic check and the whole
    /// line-based header parse must fit inside this 4 KiB prefix.
    /// </summary>
    private const int BoundedReadBufferSize = 4 * 1024;
    /// <summary>
    /// Because throwOnInvalidBytes is set, a malformed header line raises DecoderFallbackException,
    /// which ExamineDescriptor turns into BackupFormat.Invalid instead of inserting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Locates Xiaomi WeChat backup candidates below a backup directory or in a single backup file.</summary>
    public static ValueTask<XiaomiBackupLocateResult> LocateAsync(string inputPath, XiaomiBackupLocateOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The validation sits inside the async local function, so a negative limit or a blank
        // inputPath shows up as a faulted ValueTask when awaited, not as an exception thrown at
        // the call.
        return LocateAsyncCore();

        async ValueTask<XiaomiBackupLocateResult> LocateAsyncCore()
        {
            var normalized = NormalizeOptions(options ?? new XiaomiBackupLocateOptions(4096, 8192, 4 * 1024 * 1024));
            ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
            cancellationToken.ThrowIfCancellationRequested();

            // One session gathers counters, diagnostics and candidates for the whole run, so every
            // Build method reports the diagnostics collected up to the point of success or
            // failure.
            var session = new LocateSession(normalized);
            try
            {
                var fullPath = Path.GetFullPath(inputPath);
                var treatAsFile = false;
                try
                {
                    await using var archive = await ArchiveFile.OpenDirectoryAsync(fullPath, cancellationToken).ConfigureAwait(false);
                    // Trimming the trailing separator first means a path gives the same final
                    // directory name with or without a trailing separator. The name comparison
                    // ignores case.
                    if (Path.GetFileName(Path.TrimEndingDirectorySeparator(fullPath))
                        .Equals(Resources.Messages.BackupRootDirectoryName(), StringComparison.OrdinalIgnoreCase))
                    {
                        await session.ScanBackupRoot(fullPath, archive, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // When the three-segment walk finds nothing, the input itself is processed
                        // as one timestamp directory, and it does not count toward the
                        // timestamp-directory limit.
                        var located = await FindLocatedRootAsync(fullPath, archive, cancellationToken).ConfigureAwait(false);
                        if (located is not null)
                        {
                            // FindLocatedRootAsync hands ownership of the located handle to this
                            // caller, so the handle is disposed here once the scan ends.
                            await using (located.Archive)
                            {
                                await session.ScanBackupRoot(located.Path, located.Archive, cancellationToken).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            await session.ProcessTimestampDirectory(fullPath, archive, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (ArchiveReadException)
                {
                    treatAsFile = true;
                }

                if (treatAsFile)
                {
                    // A lone file has no timestamp directory name and no descriptor, so the
                    // approval flag is false and a recognized file always gets the package-hint
                    // diagnostic.
                    await session.ProcessBackupFile(fullPath, null, false, cancellationToken).ConfigureAwait(false);
                }

                return session.BuildResult();
            }
            catch (BudgetException exception)
            {
                // A limit breach stops the scan. The result carries the budget issue and the
                // diagnostics so far, but drops any candidates already found.
                return session.BuildPendingResult(exception.Issue);
            }
            catch (InvalidBackupException)
            {
                // A malformed header or a short read in any one file rejects the whole run, not
                // just that file.
                return session.BuildRejectedResult();
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException.
                // These handlers must therefore come before the IOException one, or a missing path
                // would be reported as Rejected.
                return session.BuildNotFoundResult();
            }
            catch (DirectoryNotFoundException)
            {
                return session.BuildNotFoundResult();
            }
            catch (IOException)
            {
                return session.BuildRejectedResult();
            }
            catch (UnauthorizedAccessException)
            {
                return session.BuildRejectedResult();
            }
        }
    }

    private static XiaomiBackupLocateOptions NormalizeOptions(XiaomiBackupLocateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.MaximumTimestampDirectories < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        if (options.MaximumCandidateFiles < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        if (options.MaximumDescriptorBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        // Zero is accepted for every limit. It means the first directory or file counted, or any
        // non-empty descriptor, exceeds the budget. The with expression returns a new record
        // holding the validated values.
        return options with { };
    }

    private static async ValueTask<LocatedRoot?> FindLocatedRootAsync(
        string directoryPath,
        DirectoryHandle archive,
        CancellationToken cancellationToken
    )
    {
        // The walk starts from the caller's handle, which this method never disposes. Only handles
        // taken from entries are tracked in owned.
        var currentPath = directoryPath;
        var current = archive;
        DirectoryHandle? owned = null;
        try
        {
            var segments = new[]
            {
                Resources.Messages.BackupPathFirstSegment(),
                Resources.Messages.BackupPathSecondSegment(),
                Resources.Messages.BackupRootDirectoryName(),
            };
            foreach (var segment in segments)
            {
                // Each segment must exist below the current directory. If one is missing, the
                // method returns null and the finally block disposes any handle opened so far. For
                // example, if the first two segments exist but the root name does not, the
                // second-level handle is released and the caller falls back to timestamp-directory
                // processing.
                var entry = await ArchiveFile.FindEntryAsync(current, currentPath, segment, cancellationToken).ConfigureAwait(false);
                if (entry is null)
                {
                    return null;
                }

                if (owned is not null)
                {
                    // From the second segment on, ReplaceDirectoryAsync swaps the owned handle for
                    // the new entry's directory, so owned always names the one handle this method
                    // must release.
                    owned = await ArchiveFile.ReplaceDirectoryAsync(owned, entry.Directory).ConfigureAwait(false);
                    current = owned;
                    currentPath = entry.Path;
                }
                else
                {
                    currentPath = entry.Path;
                    current = entry.Directory;
                    owned = entry.Directory;
                }
            }

            // The loop runs three times, so owned is set here. Clearing it afterwards hands the
            // handle to the LocatedRoot, so the finally block leaves it open.
            var located = new LocatedRoot(currentPath, owned!);
            owned = null;
            return located;
        }
        finally
        {
            if (owned is not null)
            {
                await owned.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Unrecognized files are skipped quietly, while Invalid stops the run as Rejected.
    /// SegmentedPending, CloudOrMigration and XiaomiAllBackup become pending candidates, and the
    /// other two recognized formats become supported ones.
    /// </summary>
    private enum BackupFormat
    {
        Unrecognized = 0,
        AndroidBackup = 1,
        XiaomiAllBackupV2 = 2,
        SegmentedPending = 3,
        CloudOrMigration = 4,
        XiaomiAllBackup = 5,
        Invalid = 6,
    }

    /// <summary>
    /// Holds the path and the open directory handle of a root found by FindLocatedRootAsync.
    /// Whoever receives it must dispose the handle.
    /// </summary>
    private sealed record LocatedRoot(string Path, DirectoryHandle Archive);

    private sealed partial class LocateSession(XiaomiBackupLocateOptions options)
    {
        private readonly List<AndroidBackupDiagnostic> diagnostics = [];
        private readonly List<XiaomiWechatBackupCandidate> supportedCandidates = [];
        private readonly List<XiaomiWechatBackupCandidate> pendingCandidates = [];
        /// <summary>
        /// These counters only grow during a run and are checked against the option limits each
        /// time they are raised.
        /// </summary>
        private int timestampDirectories;
        private int candidateFiles;
        /// <summary>
        /// Holds the first pending issue. Later pending files never replace it, and while it is
        /// set, BuildResult reports Pending.
        /// </summary>
        private AndroidBackupIssue? pendingIssue;

        internal async Task ScanBackupRoot(string rootPath, DirectoryHandle archive, CancellationToken cancellationToken)
        {
            // Each immediate subdirectory of the root counts as a timestamp directory. Counting
            // happens before opening, so with a limit of 2 the third child stops the run without
            // being opened.
            foreach (var child in Directory.EnumerateDirectories(rootPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                CountTimestampDirectory();
                await using var directory = await ArchiveFile.OpenDirectoryAsync(child, cancellationToken).ConfigureAwait(false);
                await ProcessTimestampDirectory(child, directory, cancellationToken).ConfigureAwait(false);
            }

            // Complete is reached only when every child was processed without an exception.
            archive.Complete();
        }

        internal async Task ProcessTimestampDirectory(
            string path,
            DirectoryHandle archive,
            CancellationToken cancellationToken
        )
        {
            // This is true only when the directory's descriptor holds a Permission element equal
            // to "_EVERYONE". The value feeds the package-hint check for every file in this
            // directory.
            var requireMiuiPackageHint = await IsDirectlyApprovedAsync(path, cancellationToken).ConfigureAwait(false);
            var timestampDirectoryName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            foreach (var file in Directory.EnumerateFiles(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = Path.GetFileName(file);
                // The descriptor was already read above, so it is neither counted nor examined as
                // a backup file.
                if (fileName.Equals("backup.descriptor", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                await ProcessBackupFile(
                    file,
                    timestampDirectoryName,
                    requireMiuiPackageHint,
                    cancellationToken
                ).ConfigureAwait(false);
            }

            archive.Complete();
        }

        internal async Task ProcessBackupFile(
            string file,
            string? timestampDirectoryName,
            bool requireMiuiPackageHint,
            CancellationToken cancellationToken
        )
        {
            // Counting happens before the header is examined, so files later skipped as
            // unrecognized still use up the candidate-file budget.
            CountCandidateFile();
            await using var source = await ArchiveFile.OpenAsync(file, cancellationToken).ConfigureAwait(false);
            // The prefix is the smaller of 4 KiB and the file length. A 100-byte file reads 100
            // bytes, and an empty file reads none, which leaves an empty span that
            // ExamineDescriptor reports as Unrecognized.
            var prefix = new byte[checked((int)Math.Min(BoundedReadBufferSize, source.Length))];
            var read = await source.ReadAsync(0, prefix, cancellationToken).ConfigureAwait(false);
            source.EndScope();
            // A read returning fewer bytes than the prefix length rejects the whole run instead of
            // classifying a partial header.
            if (read != prefix.Length)
            {
                throw new InvalidBackupException();
            }

            var descriptor = ExamineDescriptor(prefix);
            if (descriptor is BackupFormat.Unrecognized)
            {
                return;
            }

            if (descriptor is BackupFormat.Invalid)
            {
                throw new InvalidBackupException();
            }

            var parentApproved = string.Equals(
                Path.GetFileName(source.Path),
                "apps.tar",
                StringComparison.OrdinalIgnoreCase
            );
            // The diagnostic is added unless the descriptor approved the directory and the file
            // itself is named apps.tar, ignoring case. It never stops the file from becoming a
            // candidate.
            if (!requireMiuiPackageHint || !parentApproved)
            {
                diagnostics.Add(new(
                    AndroidBackupDiagnosticCode.MiuiPackageHintMismatch,
                    AndroidBackupStage.Locator));
            }

            var kind = MapDescriptor(descriptor);
            var candidate = new XiaomiWechatBackupCandidate(source.Path, kind, timestampDirectoryName, source.Length, source.LastWriteTimeUtc);
            // These three formats are recognized but kept apart as pending. The first one decides
            // the issue code: an ALLBACKUP header whose format is not 2 gives the
            // feature-unsupported code, and the other two give the segment-descriptor code.
            if (descriptor is BackupFormat.SegmentedPending or BackupFormat.CloudOrMigration or BackupFormat.XiaomiAllBackup)
            {
                pendingCandidates.Add(candidate);
                pendingIssue ??= new(
                    descriptor is BackupFormat.XiaomiAllBackup
                        ? AndroidBackupIssueCode.MiuiFeatureUnsupported
                        : AndroidBackupIssueCode.SegmentDescriptorRequired,
                    AndroidBackupStage.Locator);
            }
            else
            {
                supportedCandidates.Add(candidate);
            }
        }

        internal XiaomiBackupLocateResult BuildResult()
        {
            // Any pending candidate makes the whole result Pending, and only pending candidates
            // are returned. Supported candidates from the same run are left out.
            if (pendingIssue is not null)
            {
                return new(
                    XiaomiBackupLocateStatus.Pending,
                    pendingIssue,
                    ToReadOnlyList(diagnostics),
                    ToReadOnlyList(pendingCandidates));
            }

            // With no pending issue and no supported candidates, such as a folder holding only
            // unrecognized files, the result is NotFound.
            return supportedCandidates.Count == 0
                ? BuildNotFoundResult()
                : new(
                    XiaomiBackupLocateStatus.Success,
                    null,
                    ToReadOnlyList(diagnostics),
                    ToReadOnlyList(supportedCandidates));
        }

        internal XiaomiBackupLocateResult BuildNotFoundResult()
        {
            return new(
                XiaomiBackupLocateStatus.NotFound,
                null,
                ToReadOnlyList(diagnostics),
                Array.Empty<XiaomiWechatBackupCandidate>());
        }

        internal XiaomiBackupLocateResult BuildPendingResult(AndroidBackupIssue issue)
        {
            return new(
                XiaomiBackupLocateStatus.Pending,
                issue,
                ToReadOnlyList(diagnostics),
                Array.Empty<XiaomiWechatBackupCandidate>());
        }

        /// <summary>
        /// Every rejection uses the same envelope issue code, whether a header, a read or the file
        /// system failed.
        /// </summary>
        internal XiaomiBackupLocateResult BuildRejectedResult()
        {
            return new(
                XiaomiBackupLocateStatus.Rejected,
                new(AndroidBackupIssueCode.InvalidMiuiEnvelope, AndroidBackupStage.Locator),
                ToReadOnlyList(diagnostics),
                Array.Empty<XiaomiWechatBackupCandidate>());
        }

        private async Task<bool> IsDirectlyApprovedAsync(string directory, CancellationToken cancellationToken)
        {
            var descriptorPath = Path.Combine(directory, "backup.descriptor");
            try
            {
                await using var source = await ArchiveFile.OpenAsync(descriptorPath, cancellationToken).ConfigureAwait(false);
                // The length is checked before any buffer is allocated, so an oversized descriptor
                // is never read. Instead, the run ends with a HeaderTooLarge budget issue.
                if (source.Length > options.MaximumDescriptorBytes)
                {
                    throw Budget(AndroidBackupBudgetDimension.HeaderBytes, source.Length, options.MaximumDescriptorBytes);
                }

                var data = new byte[checked((int)source.Length)];
                var read = await source.ReadAsync(0, data, cancellationToken).ConfigureAwait(false);
                source.EndScope();
                if (read != data.Length)
                {
                    return false;
                }

                using var stream = new MemoryStream(data, writable: false);
                // DTDs are prohibited and no resolver is set, so the parser fetches no external
                // content. The character cap matches the byte limit.
                using var reader = XmlReader.Create(stream, new()
                {
                    XmlResolver = null,
                    DtdProcessing = DtdProcessing.Prohibit,
                    MaxCharactersInDocument = options.MaximumDescriptorBytes,
                    MaxCharactersFromEntities = 0,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                });
                while (reader.Read())
                {
                    // The first element whose local name is Permission, at any depth and in any
                    // namespace, decides the answer. The match is exact and case-sensitive, so "
                    // _EVERYONE" with a leading space fails.
                    if (reader.NodeType == XmlNodeType.Element
                        && reader.LocalName.Equals("Permission", StringComparison.Ordinal))
                    {
                        // ReadElementContentAsString throws XmlException when the element has
                        // child elements, and the handler below turns that into false.
                        return reader.ReadElementContentAsString().Equals("_EVERYONE", StringComparison.Ordinal);
                    }
                }

                return false;
            }
            catch (FileNotFoundException)
            {
                // A missing descriptor or malformed XML only withholds approval. Other I/O errors
                // and the budget exception propagate to LocateAsync.
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private void CountTimestampDirectory()
        {
            // The checked addition throws OverflowException instead of wrapping. Because the check
            // comes after the increment, the count reported in the issue is one past the limit.
            timestampDirectories = checked(timestampDirectories + 1);
            if (timestampDirectories > options.MaximumTimestampDirectories)
            {
                throw Budget(AndroidBackupBudgetDimension.ArchiveEntries, timestampDirectories, options.MaximumTimestampDirectories);
            }
        }

        private void CountCandidateFile()
        {
            candidateFiles = checked(candidateFiles + 1);
            if (candidateFiles > options.MaximumCandidateFiles)
            {
                throw Budget(AndroidBackupBudgetDimension.ArchiveEntries, candidateFiles, options.MaximumCandidateFiles);
            }
        }

        /// <summary>
        /// Both counting limits report ArchiveEntries, so the issue tells them apart only by its
        /// actual and limit values. Only the descriptor-size breach gets HeaderTooLarge.
        /// </summary>
        private static BudgetException Budget(AndroidBackupBudgetDimension dimension, long actual, long limit)
        {
            var code = dimension == AndroidBackupBudgetDimension.HeaderBytes
                ? AndroidBackupIssueCode.HeaderTooLarge
                : AndroidBackupIssueCode.BudgetExceeded;
            return new BudgetException(new AndroidBackupIssue(
                code,
                AndroidBackupStage.Locator,
                null,
                null,
                dimension,
                actual,
                limit,
                null));
        }
    }

    private static BackupFormat ExamineDescriptor(ReadOnlySpan<byte> data)
    {
        if (HasPrefix(data, "\0UB"))
        {
            return BackupFormat.AndroidBackup;
        }

        if (HasPrefix(data, "MIUIBACKUP"))
        {
            return BackupFormat.SegmentedPending;
        }

        // Order matters here: "ALLBACKUP" is itself a prefix of "ALLBACKUP1.0", so the versioned
        // magic must be tested first to route it to CloudOrMigration before the generic header
        // parse.
        if (HasPrefix(data, "ALLBACKUP1.0") || HasPrefix(data, "XMBACKUP1.0"))
        {
            return BackupFormat.CloudOrMigration;
        }

        if (!HasPrefix(data, "ALLBACKUP"))
        {
            return BackupFormat.Unrecognized;
        }

        try
        {
            // The header is six LF-terminated lines, all inside the prefix. For example,
            // "ALLBACKUP\n2\n10\nx\ny\n-1\n" gives format 2 and is supported, while the same text
            // with "3" on the second line gives the pending ALLBACKUP format.
            var cursor = 0;
            var magic = ReadLine(data, ref cursor);
            var format = ReadLine(data, ref cursor);
            var payloadLength = ReadLine(data, ref cursor);
            var compression = ReadLine(data, ref cursor);
            var cipher = ReadLine(data, ref cursor);
            var reserved = ReadLine(data, ref cursor);
            // Format may be an empty line here, but it then fails the integer parse below. The
            // payload length, compression and cipher lines only need to be non-empty and are not
            // checked further.
            if (magic != "ALLBACKUP" || format == null || string.IsNullOrEmpty(payloadLength) || string.IsNullOrEmpty(compression) || string.IsNullOrEmpty(cipher) || reserved != "-1")
            {
                return BackupFormat.Invalid;
            }

            // NumberStyles.None accepts only plain digits, so "+2", " 2" and "2.0" are Invalid,
            // while "02" parses as 2.
            if (!int.TryParse(format, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedFormat))
            {
                return BackupFormat.Invalid;
            }

            return parsedFormat == 2 ? BackupFormat.XiaomiAllBackupV2 : BackupFormat.XiaomiAllBackup;
        }
        catch (DecoderFallbackException)
        {
            return BackupFormat.Invalid;
        }
    }

    /// <summary>
    /// Returns the bytes from cursor up to the next LF as strict UTF-8, without the LF, and leaves
    /// cursor just past it. A NUL or CR before the LF, or running out of data, yields null, so CRLF
    /// line endings make the header Invalid.
    /// </summary>
    private static string? ReadLine(ReadOnlySpan<byte> data, ref int cursor)
    {
        var start = cursor;
        while (cursor < data.Length)
        {
            var value = data[cursor++];
            if (value == (byte)'\n')
            {
                return StrictUtf8.GetString(data.Slice(start, cursor - start - 1));
            }

            if (value is 0 or (byte)'\r')
            {
                return null;
            }
        }

        return null;
    }

    private static bool HasPrefix(ReadOnlySpan<byte> data, string value)
    {
        // A span shorter than the magic cannot match, which is how empty and tiny files fall
        // through to Unrecognized.
        if (data.Length < value.Length)
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            // Each byte is compared with the character's code unit. This matches byte for byte
            // only because every magic string here is ASCII.
            if (data[index] != value[index])
            {
                return false;
            }
        }

        return true;
    }

    private static XiaomiBackupCandidateKind MapDescriptor(BackupFormat descriptor)
    {
        // Both ALLBACKUP formats share one candidate kind, and ProcessBackupFile alone decides
        // whether each is supported or pending. Unrecognized and Invalid never arrive here,
        // because the caller returns or throws first.
        return descriptor switch
        {
            BackupFormat.AndroidBackup => XiaomiBackupCandidateKind.AndroidBackup,
            BackupFormat.XiaomiAllBackupV2 or BackupFormat.XiaomiAllBackup => XiaomiBackupCandidateKind.XiaomiAllBackup,
            BackupFormat.SegmentedPending => XiaomiBackupCandidateKind.XiaomiSegmentedBackupPending,
            BackupFormat.CloudOrMigration => XiaomiBackupCandidateKind.XiaomiCloudOrMigrationPending,
            _ => throw new InvalidBackupException(),
        };
    }

    /// <summary>
    /// LocateAsync catches this exception and turns it into a Rejected result.
    /// </summary>
    private sealed class InvalidBackupException : Exception;
}
