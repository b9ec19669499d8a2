/*
 * Decrypts a password-protected backup listed in Info.xml into a new output directory and, in
 * package mode, unpacks decrypted tar archives. Extract checks paths and the inventory, derives
 * and checks the key, then builds a plan of single files, .app_sp shard sets and Backup/files.sp
 * entries. It verifies checksums and decrypts everything into a hidden sibling directory, which is
 * renamed to the requested output only once every step has succeeded. One ExtractionContext holds
 * the key, the remaining byte budget and the payload list, so each later step sees the limits that
 * earlier ones used up. TarStreamReader reads every archive twice: a full validating pass, then an
 * extracting pass.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

public static class HuaweiBackupPayloadExtractor
{
    /// <summary>
    /// Default cap on payload entries. It limits the size of the inventory and also the running
    /// count of written files, which includes files expanded from tar archives.
    /// </summary>
    public const int DefaultMaximumFiles = 200_000;

    /// <summary>
    /// Top folder under which expanded archives are placed as numbered subfolders. In package mode,
    /// no listed entry may use it as its first path segment.
    /// </summary>
    private const string AppDataPackage = "_appDataTar";
    private const string WechatPackage = "WechatTar";
    /// <summary>
    /// Byte ceiling for Info.xml and Backup/files.sp, 4 MiB. The XML reader also uses it as its
    /// character cap.
    /// </summary>
    private const long MaximumInfoXmlBytes = 4L * 1024 * 1024;
    private const string ExpandedDirectoryName = ".huawei-expanded";
    private const int TarRecordSize = 512;
    /// <summary>
    /// Largest accepted GNU long-name payload: eight 512-byte records, which is 4096 bytes.
    /// </summary>
    private const int MaximumGnuLongNameBytes = TarRecordSize * 8;
    /// <summary>
    /// Decoder for tar entry names. Invalid byte sequences throw instead of being replaced, and
    /// Decode turns that into an InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Non-package mode: every listed payload and files.sp entry is decrypted straight to its own
    /// relative path, and no tar data is expanded. The byte limit defaults to 16 GiB.
    /// </summary>
    public static Task<HuaweiPayloadExtractionResult> ExtractAsync(
        string backupRoot,
        string password,
        string outputDirectory,
        long maximumTotalBytes = 16L * 1024 * 1024 * 1024,
        int maximumFiles = DefaultMaximumFiles,
        HuaweiBackupKeyVersion keyVersion = HuaweiBackupKeyVersion.Auto,
        CancellationToken cancellationToken = default)
    {
        return ExtractAsync(
            backupRoot,
            password,
            outputDirectory,
            maximumTotalBytes,
            maximumFiles,
            isPackage: false,
            keyVersion,
            cancellationToken);
    }

    /// <summary>
    /// Package mode: a decrypted payload that begins with a tar header is expanded under
    /// _appDataTar/&lt;n&gt;. Shard parts are staged in a work folder and then either expanded or
    /// moved.
    /// </summary>
    public static Task<HuaweiPayloadExtractionResult> ExtractPackageAsync(
        string backupRoot,
        string password,
        string outputDirectory,
        long maximumTotalBytes = 16L * 1024 * 1024 * 1024,
        int maximumFiles = DefaultMaximumFiles,
        HuaweiBackupKeyVersion keyVersion = HuaweiBackupKeyVersion.Auto,
        CancellationToken cancellationToken = default)
    {
        return ExtractAsync(
            backupRoot,
            password,
            outputDirectory,
            maximumTotalBytes,
            maximumFiles,
            isPackage: true,
            keyVersion,
            cancellationToken);
    }

    /// <summary>
    /// Checks the arguments on the caller's thread. Because this method is not async, a null
    /// password, a non-positive limit or overlapping directories throw at once instead of inside
    /// the returned task.
    /// </summary>
    private static Task<HuaweiPayloadExtractionResult> ExtractAsync(
        string backupRoot,
        string password,
        string outputDirectory,
        long maxTotalBytes,
        int maxFiles,
        bool isPackage,
        HuaweiBackupKeyVersion keyVersion,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (maxTotalBytes < 1 || maxFiles < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxTotalBytes));
        }

        // Both paths are made absolute and lose any trailing separator, so IsWithin compares them
        // consistently. The check runs both ways, so neither directory may contain the other and
        // they may not be the same directory.
        var fullBackupRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRoot));
        var fullOutputDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        if (IsWithin(fullBackupRoot, fullOutputDirectory) || IsWithin(fullOutputDirectory, fullBackupRoot))
        {
            throw new ArgumentException("The Huawei backup and payload output must be separate directories.");
        }

        // The blocking work runs on the thread pool. If the token is already cancelled before the
        // work starts, the task ends up cancelled.
        return Task.Run(
            () => Extract(
                fullBackupRoot,
                password,
                fullOutputDirectory,
                maxTotalBytes,
                maxFiles,
                isPackage,
                keyVersion,
                cancellation),
            cancellation);
    }

    /// <summary>
    /// Runs the whole extraction synchronously. The output directory must not exist yet, but its
    /// parent must. All writing goes into a temporary sibling, which becomes outputDirectory only
    /// after every payload succeeds and is deleted on failure.
    /// </summary>
    private static HuaweiPayloadExtractionResult Extract(
        string backupRoot,
        string password,
        string outputDirectory,
        long maximumTotalBytes,
        int maximumFiles,
        bool isPackage,
        HuaweiBackupKeyVersion keyVersion,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(outputDirectory) || Directory.Exists(outputDirectory))
        {
            throw new IOException("The payload output directory already exists.");
        }

        var parent = Path.GetDirectoryName(outputDirectory)
                     ?? throw new ArgumentException("The payload output directory must have a parent.");
        if (!Directory.Exists(parent))
        {
            throw new DirectoryNotFoundException("The payload output parent directory does not exist.");
        }

        // The parent chain is checked for reparse points before anything is created in it. It is
        // checked again just before the final move.
        EnsureNoReparsePath(parent);
        using var infoXml = OpenFile(backupRoot, "Info.xml");
        if (infoXml.Length > MaximumInfoXmlBytes)
        {
            throw new InvalidDataException("Huawei Info.xml is empty or exceeds the Core XML limit.");
        }

        // Info.xml is parsed with DTDs forbidden and a capped size. Exactly one detail element may
        // carry selected="true".
        using var xmlReader = CreateXmlReader(infoXml);
        var document = XDocument.Load(xmlReader);
        var references = document.Descendants("detail")
            .Where(element => (string?)element.Attribute("selected") == "true")
            .ToArray();
        if (references.Length != 1)
        {
            throw new InvalidDataException("The Huawei backup must select exactly one root directory.");
        }

        // ParseInfoXml supplies the selected root's inventory and key material. It receives the
        // re-serialised document, not the raw stream.
        var selectedRoot = HuaweiBackupDecryptor.ParseInfoXml(document.ToString());
        if (selectedRoot.Files.Count == 0 || selectedRoot.Files.Count > maximumFiles)
        {
            throw new InvalidDataException("The Huawei root contains no files or too many files.");
        }

        // The set ignores case, so two entries that differ only in letter case count as duplicates
        // and are rejected. They would map to the same file on a case-insensitive file system.
        var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // SafeRelativePath throws on the first unsafe name. That stops the whole extraction before
        // key derivation or any file creation.
        var sourceEntries = selectedRoot.Files
            .Select(file => (Entry: file, RelativePath: SafeRelativePath(file.Name)))
            .ToArray();
        foreach (var source in sourceEntries)
        {
            // Each entry's EncMsgV3 must be exactly 48 bytes. It is later passed to Regular
            // decryption as the per-file value.
            if (source.Entry.EncMsgV3.Length != 48 ||
                !relativePaths.Add(source.RelativePath))
            {
                throw new InvalidDataException("Huawei backup inventory contains an invalid or duplicate payload entry.");
            }

            // In package mode, an entry whose first segment is _appDataTar would collide with the
            // folders NextSharedRoot creates, so it is refused.
            if (isPackage &&
                source.RelativePath.Split(Path.DirectorySeparatorChar, StringSplitOptions.None)[0]
                    .Equals(AppDataPackage, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The Huawei package backup contains more than one root.");
            }
        }

        // The key is derived and the password checked before the temporary directory exists, so a
        // wrong password leaves nothing on disk. The finally block zeroes verifierKey.
        // ExtractionContext holds this same array, not a copy.
        var verifierKey = DeriveFileKey(password, selectedRoot, keyVersion, out var selectedKeyVersion);
        // failure keeps the exception from the try block so that a later cleanup error can be
        // reported together with it.
        string? temporaryDirectory = null;
        Exception? failure = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The work directory is a uniquely named sibling of the final output, so the closing
            // Directory.Move stays within the same parent.
            temporaryDirectory = Path.Combine(
                parent,
                ".huawei-extract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);

            // Every reference is resolved and checked before any payload is decrypted. A missing
            // or unsafe path therefore aborts before any payload data is written.
            var plan = BuildExtractionPlan(
                backupRoot,
                sourceEntries,
                cancellationToken);
            // Returns how many files matched a CheckMsgV3 verifier. A mismatch throws instead of
            // being counted.
            var verifiedFiles = VerifyReferenceFiles(
                backupRoot,
                verifierKey,
                selectedRoot.IsDirectPasswordMode,
                plan,
                cancellationToken);
            // Each shard part counts once, and so does each single-file payload and each files.sp
            // entry. The result's last positional flag is true only when verifiedFiles is positive
            // and equals this total. Example: two single files, plus one payload of three parts,
            // and no files.sp give 5.
            var expectedVerification = plan.Payloads.Sum(candidate => candidate.SingleFile is null ? candidate.Parts.Length : 1) +
                                       plan.Manifest.Count;
            var context = new ExtractionContext(
                temporaryDirectory,
                verifierKey,
                maximumTotalBytes,
                maximumFiles,
                isPackage,
                cancellationToken);
            // Payloads are handled in inventory order. The count check before each one keeps the
            // total within maximumFiles, because earlier tar expansions may already have added
            // many entries.
            foreach (var candidate in plan.Payloads)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (context.Payloads.Count >= maximumFiles)
                {
                    throw new InvalidDataException("Huawei backup exceeds the payload count limit.");
                }

                if (candidate.SingleFile is not null)
                {
                    ExtractSingleFile(backupRoot, context, candidate);
                }
                else
                {
                    // All parts of a sharded payload are decrypted with that entry's EncMsgV3.
                    // Each part's target is its own relative path.
                    ExtractJobs(
                        backupRoot,
                        context,
                        candidate.Parts
                            .Select(part => new DecryptJob(part, part, candidate.Entry.Entry.EncMsgV3, DecryptMode.Regular))
                            .ToArray());
                }
            }

            // files.sp entries use Media decryption with their own 16-byte checksum. Their outputs
            // go under Backup/<name>.
            ExtractJobs(
                backupRoot,
                context,
                plan.Manifest
                    .Select(entry => new DecryptJob(
                        entry.SourcePath,
                        Path.Combine("Backup", entry.Name),
                        entry.Checksum,
                        DecryptMode.Media))
                    .ToArray());

            // The shard work folder lives inside the temporary directory. It is removed before the
            // rename so that it does not appear in the output.
            context.DeleteWorkDirectory();
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePath(parent);
            // Once the move succeeds, clearing temporaryDirectory stops the finally block from
            // deleting the finished output.
            Directory.Move(temporaryDirectory, outputDirectory);
            temporaryDirectory = null;
            return new HuaweiPayloadExtractionResult(
                outputDirectory,
                context.Payloads.AsReadOnly(),
                context.TotalBytes,
                true,
                verifiedFiles > 0 && verifiedFiles == expectedVerification)
            {
                ExpandedArchives = context.ExpandedArchives,
                ExpandedFiles = context.ExpandedFiles,
                ExpandedRoots = context.SharedRoots.AsReadOnly(),
                KeyVersion = selectedKeyVersion,
                SkippedIncompatibleEntries = context.SkippedIncompatible
            };
        }
        catch (Exception exception)
        {
            // The exception is kept and rethrown unchanged. It only changes how a cleanup failure
            // is reported.
            failure = exception;
            throw;
        }
        finally
        {
            // The derived key is wiped on every path, whether the extraction succeeded or failed.
            CryptographicOperations.ZeroMemory(verifierKey);
            if (temporaryDirectory is not null && Directory.Exists(temporaryDirectory))
            {
                try
                {
                    // If cleanup fails after an extraction error, an AggregateException holds both
                    // exceptions, so the original error is not lost.
                    Directory.Delete(temporaryDirectory, recursive: true);
                }
                catch (Exception cleanupException) when (failure is not null)
                {
                    throw new AggregateException(
                        "Huawei extraction failed and temporary output cleanup also failed.",
                        failure,
                        cleanupException);
                }
            }
        }
    }

    /// <summary>
    /// Derives the key used for both checksum verification and decryption, and reports which
    /// version was used. Direct-password backups use only the password and accept only V3 or Auto.
    /// Other backups check the derived key against CheckMsg, and the key is zeroed before the
    /// method throws on a mismatch.
    /// </summary>
    private static byte[] DeriveFileKey(
        string password,
        HuaweiBackupInfo root,
        HuaweiBackupKeyVersion requested,
        out HuaweiBackupKeyVersion selected)
    {
        // No password check happens here. For this mode, VerifyReferenceFiles later requires at
        // least one successful verifier match.
        if (root.IsDirectPasswordMode)
        {
            if (requested == HuaweiBackupKeyVersion.V4)
            {
                throw new CryptographicException("Direct-password Huawei backups use KeyVersion 3 only.");
            }

            selected = HuaweiBackupKeyVersion.V3;
            return HuaweiBackupDecryptor.DeriveDirectPasswordKey(password);
        }

        switch (requested)
        {
            case HuaweiBackupKeyVersion.V3:
            {
                var key = HuaweiBackupDecryptor.DeriveBackupKey(password, root.PwKeySalt, root.EPerBackupKey);
                if (!HuaweiBackupDecryptor.VerifyPassword(key, root.CheckMsg))
                {
                    CryptographicOperations.ZeroMemory(key);
                    throw new CryptographicException("The Huawei backup password could not be verified.");
                }

                selected = HuaweiBackupKeyVersion.V3;
                return key;
            }
            case HuaweiBackupKeyVersion.V4:
            {
                var key = HuaweiBackupDecryptor.DeriveBackupKeyV4(password, root.PwKeySalt, root.EPerBackupKey);
                if (!HuaweiBackupDecryptor.VerifyPassword(key, root.CheckMsg))
                {
                    CryptographicOperations.ZeroMemory(key);
                    throw new CryptographicException("The Huawei backup password could not be verified.");
                }

                selected = HuaweiBackupKeyVersion.V4;
                return key;
            }
            // Auto lets DeriveBackupKeyAuto choose the version, and a result that still reports
            // Auto is recorded as V3. The key is cloned because material is disposed when this
            // block ends.
            default:
            {
                using var material = HuaweiBackupDecryptor.DeriveBackupKeyAuto(
                    password,
                    root.PwKeySalt,
                    root.EPerBackupKey,
                    root.CheckMsg);
                selected = material.Version == HuaweiBackupKeyVersion.Auto
                    ? HuaweiBackupKeyVersion.V3
                    : material.Version;
                return (byte[])material.Key.Clone();
            }
        }
    }

    /// <summary>
    /// Builds one PayloadCandidate per inventory entry, in inventory order, and adds the optional
    /// files.sp entries.
    /// </summary>
    private static ExtractionPlan BuildExtractionPlan(
        string backupRoot,
        (HuaweiBackupFileEntry Entry, string RelativePath)[] files,
        CancellationToken cancellationToken)
    {
        var packages = new List<PayloadCandidate>(files.Length);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            packages.Add(ReadReferencedPackage(backupRoot, file));
        }

        return new ExtractionPlan(packages, ReadSelfDescribedFiles(backupRoot));
    }

    /// <summary>
    /// A listed file that exists becomes a single-file candidate. If the file is missing but a
    /// sibling "&lt;path&gt;.app_sp" folder exists, the candidate uses that folder's shards
    /// instead. Any other failure from ValidateFileReference propagates.
    /// </summary>
    private static PayloadCandidate ReadReferencedPackage(
        string backupRoot,
        (HuaweiBackupFileEntry Entry, string RelativePath) file)
    {
        string[]? parts = null;
        try
        {
            ValidateFileReference(backupRoot, file.RelativePath);
        }
        catch (FileNotFoundException) when (Directory.Exists(Path.Combine(backupRoot, file.RelativePath + ".app_sp")))
        {
            parts = ListSharedParts(backupRoot, file.RelativePath);
        }

        if (parts is not null)
        {
            return new PayloadCandidate(file, null, parts);
        }

        return new PayloadCandidate(file, file.RelativePath, Array.Empty<string>());
    }

    /// <summary>
    /// Lists the shard files for one logical payload in natural order, so part2 comes before
    /// part10. Example: for x/app.db, files in x/app.db.app_sp named app.db_1.tar and app.db_10.tar
    /// are kept and other names are ignored. If nothing matches, it throws.
    /// </summary>
    private static string[]? ListSharedParts(string backupRoot, string relativePath)
    {
        var shardDirectory = relativePath + ".app_sp";
        var fullShardDirectory = Path.GetFullPath(Path.Combine(backupRoot, shardDirectory));
        if (!Directory.Exists(fullShardDirectory))
        {
            return null;
        }

        // This containment check runs again on the resolved full path, so the shard folder cannot
        // end up outside backupRoot.
        if (!IsWithin(fullShardDirectory, backupRoot))
        {
            throw new InvalidDataException("A Huawei .app_sp shard directory escapes the backup root.");
        }

        EnsureNoReparsePath(fullShardDirectory);
        var logicalName = Path.GetFileName(relativePath);
        var shards = Directory.EnumerateFiles(fullShardDirectory)
            .Select(Path.GetFileName)
            .Where(name => name is not null && IsSharedPart(name, logicalName))
            .Select(name => name!)
            .OrderBy(name => name, NaturalStringComparer.Instance)
            .ToArray();
        if (shards.Length == 0)
        {
            throw new InvalidDataException("The Huawei .app_sp shard directory contains no matching shards.");
        }

        // Each shard name still passes through SafeRelativePath and ValidateFileReference.
        // Directories or reparse points that carry shard-like names are therefore rejected.
        var relativeShards = shards
            .Select(name => Path.Combine(shardDirectory, SafeRelativePath(name)))
            .ToArray();
        foreach (var relativeShard in relativeShards)
        {
            ValidateFileReference(backupRoot, relativeShard);
        }

        return relativeShards;
    }

    /// <summary>
    /// A shard name must start with the logical file name (case-sensitive), end in .tar and be
    /// strictly longer than that name. Example: for the logical name data.tar, the file data.tar
    /// itself is not a shard.
    /// </summary>
    private static bool IsSharedPart(string name, string logicalName)
    {
        return name.Length > logicalName.Length &&
               name.StartsWith(logicalName, StringComparison.Ordinal) &&
               name.EndsWith(".tar", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the optional Backup/files.sp list. A missing file, or a root element other than
    /// file_list, yields no entries, but a malformed file element throws. Each entry names one file
    /// in Backup, whose encrypted copy carries the EncryptedFileExtension suffix.
    /// </summary>
    private static List<ManifestEntry> ReadSelfDescribedFiles(string backupRoot)
    {
        var result = new List<ManifestEntry>();
        var reference = Path.Combine("Backup", "files.sp");
        if (!File.Exists(Path.Combine(backupRoot, reference)))
        {
            return result;
        }

        using var referenceStream = OpenFile(backupRoot, reference);
        if (referenceStream.Length > MaximumInfoXmlBytes)
        {
            throw new InvalidDataException("Huawei Backup/files.sp exceeds the Core XML limit.");
        }

        using var xmlReader = CreateXmlReader(referenceStream);
        var root = XDocument.Load(xmlReader).Root;
        if (root is null || root.Name != "file_list")
        {
            return result;
        }

        foreach (var fileElement in root.Elements("file"))
        {
            var relativePath = (string?)fileElement.Element("relative_path");
            var checkMessage = ((string?)fileElement.Element("enc_msg_v3"))?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new InvalidDataException("A Huawei files.sp reference lacks its relative path.");
            }

            // The path is split on slashes of either kind and empty pieces are dropped. So a.jpg
            // and /a.jpg both pass, while x/a.jpg throws.
            var parts = relativePath.Trim().Replace('\\', '/').Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 1)
            {
                throw new InvalidDataException("A Huawei files.sp reference contains nested directories.");
            }

            var safeName = SafeRelativePath(parts[0]);
            // The verifier must be exactly 32 hex digits, which Convert.FromHexString turns into
            // 16 bytes.
            if (checkMessage.Length != 32 ||
                !checkMessage.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("A Huawei files.sp reference has an invalid verifier.");
            }

            var encrypted = Path.Combine(
                "Backup",
                safeName + HuaweiBackupConstants.EncryptedFileExtension);
            // An entry whose encrypted file does not exist is skipped without error. Other
            // validation failures still throw.
            try
            {
                ValidateFileReference(backupRoot, encrypted);
            }
            catch (FileNotFoundException)
            {
                continue;
            }

            result.Add(new ManifestEntry(safeName, Convert.FromHexString(checkMessage), encrypted));
        }

        return result;
    }

    /// <summary>
    /// Checks encrypted files against the CheckMsgV3 pairs of their inventory entry and counts each
    /// match. Single files are checked only in direct-password mode, and entries without pairs are
    /// skipped. Any failed check throws.
    /// </summary>
    private static int VerifyReferenceFiles(
        string backupRoot,
        byte[] verifierKey,
        bool directPasswordMode,
        ExtractionPlan plan,
        CancellationToken cancellationToken)
    {
        var compatibleCount = 0;
        foreach (var package in plan.Payloads)
        {
            var verifierPairs = HuaweiBackupFileEntry.TryParseCheckMsgV3Entries(package.Entry.Entry.CheckMsgV3);
            if (verifierPairs.Count == 0)
            {
                continue;
            }

            var candidates = package.SingleFile is not null
                ? directPasswordMode
                    ? new[] { package.SingleFile }
                    : Array.Empty<string>()
                : package.Parts;
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidateBaseName = Path.GetFileName(candidate);
                foreach (var (verifierBaseName, verifier) in verifierPairs)
                {
                    // A pair with no base name applies only to a single-file payload. A named pair
                    // applies to the file whose name is equal, compared case-sensitively. Example:
                    // verifier app.db_1.tar matches only the part whose file name is app.db_1.tar.
                    var applies = verifierBaseName is null
                        ? package.SingleFile is not null
                        : string.Equals(
                            verifierBaseName,
                            candidateBaseName,
                            StringComparison.Ordinal);
                    if (!applies) continue;
                    // Each match opens its own stream. A file matched by several pairs is
                    // therefore read and counted once per pair.
                    using var stream = OpenFile(backupRoot, candidate);
                    if (!HuaweiBackupDecryptor.VerifyCheckMsgV3(verifierKey, verifier, stream, cancellationToken))
                    {
                        throw new CryptographicException("Huawei key verification failed.");
                    }

                    compatibleCount++;
                }
            }
        }

        // Direct-password keys were never checked against CheckMsg, so accepting the password here
        // requires at least one verified file.
        if (directPasswordMode && compatibleCount == 0)
        {
            throw new CryptographicException("Huawei encrypted-media key verification failed.");
        }

        return compatibleCount;
    }

    /// <summary>
    /// Decrypts one listed file to its relative path under the output root and records it. In
    /// package mode, if the result begins with a tar header, it is also expanded into a new shared
    /// root, and the archive stays in place and stays listed. Any unsafe entry name aborts. The
    /// byte and count budgets given to the expansion already include the archive just written.
    /// </summary>
    private static void ExtractSingleFile(
        string backupRoot,
        ExtractionContext context,
        PayloadCandidate package)
    {
        var dataBytes = DecryptManifestFile(
            backupRoot,
            context,
            package.SingleFile!,
            Path.Combine(context.OutputRoot, package.Entry.RelativePath),
            package.Entry.Entry.EncMsgV3,
            DecryptMode.Regular);
        context.RecordPayload(package.Entry.RelativePath, dataBytes);
        if (context.IsPackage && IsTar(Path.Combine(context.OutputRoot, package.Entry.RelativePath)))
        {
            var sharedRoot = context.NextSharedRoot();
            var expanded = ExpandTarArchive(
                Path.Combine(context.OutputRoot, package.Entry.RelativePath),
                Path.Combine(context.OutputRoot, sharedRoot),
                context.RemainingBytes,
                context.MaxFiles - context.Payloads.Count,
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
                skipUnsafeNames: false,
                context.Cancellation).Payloads;
            context.MergeExpanded(sharedRoot, expanded);
        }
    }

    /// <summary>
    /// Decrypts one group of jobs: either one sharded payload's parts or the files.sp entries.
    /// Outside package mode, each job goes straight to its target. In package mode, each job is
    /// first staged in a numbered work file and then moved or expanded. Tar jobs in one call share
    /// one shared root and one reservedPaths map, so later shards add to the same tree but cannot
    /// overwrite earlier entries.
    /// </summary>
    private static void ExtractJobs(
        string backupRoot,
        ExtractionContext context,
        IReadOnlyList<DecryptJob> jobs)
    {
        string? sharedRoot = null;
        var reservedPaths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            context.Cancellation.ThrowIfCancellationRequested();
            if (!context.IsPackage)
            {
                if (context.Payloads.Count >= context.MaxFiles)
                {
                    throw new InvalidDataException("Huawei backup exceeds the payload count limit.");
                }

                var bytes = DecryptManifestFile(
                    backupRoot,
                    context,
                    job.Name,
                    Path.Combine(context.OutputRoot, job.TargetPath),
                    job.Key,
                    job.Mode);
                context.RecordPayload(job.TargetPath, bytes);
            }
            else
            {
                var partPath = context.NextPartPath();
                try
                {
                    var bytes = DecryptManifestFile(
                        backupRoot,
                        context,
                        job.Name,
                        partPath,
                        job.Key,
                        job.Mode);
                    sharedRoot = CompatibilityShardRoot(
                        context,
                        partPath,
                        job.TargetPath,
                        bytes,
                        sharedRoot,
                        reservedPaths);
                }
                finally
                {
                    // The staged part is deleted even after a failure. When the part was already
                    // moved away, no file is left and the delete has no effect.
                    File.Delete(partPath);
                }
            }
        }
    }

    /// <summary>
    /// Streams one encrypted file into targetPath with the chosen decryption mode and returns the
    /// decrypted length. The encrypted size must fit the remaining budget, which is also passed to
    /// the decryptor as its limit. CreateNew refuses an existing target, and the data is flushed to
    /// disk before the method returns.
    /// </summary>
    private static long DecryptManifestFile(
        string backupRoot,
        ExtractionContext context,
        string relativePath,
        string targetPath,
        byte[] checkMessage,
        DecryptMode mode)
    {
        using var encrypted = OpenFile(backupRoot, relativePath);
        if (encrypted.Length > context.RemainingBytes)
        {
            throw new IOException("Huawei payload exceeds the configured size limit.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        EnsureNoReparsePath(Path.GetDirectoryName(targetPath)!);
        using var destination = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = mode == DecryptMode.Media
            ? HuaweiBackupDecryptor.DecryptMediaFileToStream(
                context.Key,
                checkMessage,
                encrypted,
                destination,
                context.RemainingBytes,
                context.Cancellation)
            : HuaweiBackupDecryptor.DecryptFileToStream(
                context.Key,
                checkMessage,
                encrypted,
                destination,
                context.RemainingBytes,
                context.Cancellation);
        destination.Flush(flushToDisk: true);
        return bytes;
    }

    /// <summary>
    /// Places one decrypted shard and returns the shared root for the rest of the group. A non-tar
    /// shard is moved to its own target and recorded. A tar shard is expanded into the group's
    /// shared root, which is created on first use. Names that are unsafe but skippable are counted
    /// as skipped rather than failing.
    /// </summary>
    private static string? CompatibilityShardRoot(
        ExtractionContext context,
        string decryptedShardPath,
        string targetPath,
        long decryptedBytes,
        string? sharedRoot,
        Dictionary<string, bool> reservedPaths)
    {
        if (!IsTar(decryptedShardPath))
        {
            var destination = Path.Combine(context.OutputRoot, targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            EnsureNoReparsePath(Path.GetDirectoryName(destination)!);
            File.Move(decryptedShardPath, destination);
            context.RecordPayload(targetPath, decryptedBytes);
            return sharedRoot;
        }

        sharedRoot ??= context.NextSharedRoot();
        var expanded = ExpandTarArchive(
            decryptedShardPath,
            Path.Combine(context.OutputRoot, sharedRoot),
            context.RemainingBytes,
            context.MaxFiles - context.Payloads.Count,
            reservedPaths,
            skipUnsafeNames: true,
            context.Cancellation);
        context.MergeExpanded(sharedRoot, expanded.Payloads);
        context.AddSkippedEntries(expanded.Skipped);
        return sharedRoot;
    }

    /// <summary>
    /// Checks an inventory name and rebuilds it with the platform separator. Both slash kinds split
    /// it. Rooted paths, empty, "." or ".." segments, trailing dots or spaces, invalid characters,
    /// colons and device names all throw. Example: a\b/c.db becomes a, b, c.db joined natively,
    /// while a//b and aux.txt are rejected.
    /// </summary>
    private static string SafeRelativePath(string name)
    {
        var parts = name.Replace('\\', '/').Split('/');
        if (Path.IsPathRooted(name) ||
            parts.Any(part => part is "" or "." or ".." ||
                              part.EndsWith('.') ||
                              part.EndsWith(' ') ||
                              part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                              part.Contains(':') ||
                              IsReservedDeviceName(part)))
        {
            throw new InvalidDataException("Huawei backup contains an unsafe relative path.");
        }

        return Path.Combine(parts);
    }

    /// <summary>
    /// Checks the part before the first dot, ignoring case, so nul.txt and Com1.log are reserved.
    /// COM and LPT names are reserved only with a single trailing digit 1 to 9 or superscript 1, 2
    /// or 3. COM0 and COM10 are allowed.
    /// </summary>
    private static bool IsReservedDeviceName(string name)
    {
        var stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$")
        {
            return true;
        }

        return stem.Length == 4 &&
               (stem.StartsWith("COM", StringComparison.Ordinal) ||
                stem.StartsWith("LPT", StringComparison.Ordinal)) &&
               "123456789\u00b9\u00b2\u00b3".Contains(stem[3]);
    }

    /// <summary>
    /// Parses XML with DTDs forbidden, no external resolver and a character cap. CloseInput is
    /// false, so the caller's using statement still owns the stream and closes it.
    /// </summary>
    private static XmlReader CreateXmlReader(Stream stream) => XmlReader.Create(
        stream,
        new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumInfoXmlBytes,
            CloseInput = false
        });

    /// <summary>
    /// Resolves a backup-relative path and returns the full path. The path must stay inside
    /// backupRoot, and no directory from its parent up to the root may be a reparse point. The
    /// target itself must be neither a directory nor a reparse point. A missing target makes
    /// File.GetAttributes throw FileNotFoundException, which callers catch to treat the file as
    /// absent.
    /// </summary>
    private static string ValidateFileReference(string backupRoot, string relativePath)
    {
        var fullPath = Path.GetFullPath(Path.Combine(backupRoot, relativePath));
        if (!IsWithin(fullPath, backupRoot))
        {
            throw new InvalidDataException("A Huawei backup reference escapes the backup root.");
        }

        EnsureNoReparsePath(Path.GetDirectoryName(fullPath)!);
        if ((File.GetAttributes(fullPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("A Huawei backup reference is not a regular file.");
        }

        return fullPath;
    }

    private static FileStream OpenFile(string backupRoot, string relativePath)
    {
        return new FileStream(ValidateFileReference(backupRoot, relativePath), FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Walks from path up through every parent and throws if any level is a reparse point. Every
    /// level must exist, since File.GetAttributes throws for a missing path.
    /// </summary>
    private static void EnsureNoReparsePath(string path)
    {
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            if ((File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("A Huawei path contains a reparse point.");
            }
        }
    }

    /// <summary>
    /// Case-insensitive containment test on full paths. Adding a separator to root keeps sibling
    /// prefixes out. Example: C:\out2\x is not within C:\out, while C:\out\x and C:\out itself are.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the first 512 bytes and looks for tar magic. A file shorter than one record is not
    /// treated as tar.
    /// </summary>
    private static bool IsTar(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> header = stackalloc byte[TarRecordSize];
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length &&
               HasTarMagic(header);
    }

    /// <summary>
    /// Accepts the magic at offset 257 in either the POSIX form ("ustar" plus NUL) or the GNU form
    /// ("ustar" plus a space).
    /// </summary>
    private static bool HasTarMagic(ReadOnlySpan<byte> header)
    {
        return header.Slice(257, 6).SequenceEqual("ustar\0"u8) ||
               header.Slice(257, 6).SequenceEqual("ustar "u8);
    }

    /// <summary>
    /// Only the POSIX form counts here. ReadHeaderName treats bytes 345 to 499 as a name prefix
    /// only in that format.
    /// </summary>
    private static bool IsUstar(ReadOnlySpan<byte> header)
    {
        return header.Slice(257, 6).SequenceEqual("ustar\0"u8);
    }

    /// <summary>
    /// Extracts a tar archive into outputDirectory and returns the files written, relative to that
    /// directory, plus the number of skipped names. The whole archive is validated first, so a
    /// structural fault anywhere throws before anything is written. Directories do not count
    /// against maximumFiles or maximumBytes, but they do count as tar entries.
    /// </summary>
    private static (IReadOnlyList<HuaweiDecryptedPayload> Payloads, int Skipped) ExpandTarArchive(
        string archivePath,
        string outputDirectory,
        long maximumBytes,
        int maximumFiles,
        Dictionary<string, bool> reservedPaths,
        bool skipUnsafeNames,
        CancellationToken cancellationToken)
    {
        if (maximumFiles < 1)
        {
            throw new InvalidDataException("Huawei backup exceeds the payload count limit.");
        }

        using var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        ValidateTarArchive(stream, maximumFiles, cancellationToken);
        var reader = new TarStreamReader(stream, maximumFiles, cancellationToken);
        var files = new List<HuaweiDecryptedPayload>();
        long total = 0;
        var skipped = 0;
        Directory.CreateDirectory(outputDirectory);
        var buffer = new byte[64 * 1024];
        while (reader.ReadNextEntry() is { } entry)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isDirectory = entry.TypeFlag == (byte)'5';
            var entryName = entry.Name;
            if (isDirectory && entryName.EndsWith('/'))
            {
                entryName = entryName[..^1];
            }

            var safeName = SafeArchivePath(entryName, skipUnsafeNames);
            if (safeName is null)
            {
                skipped++;
                continue;
            }

            // A repeated path is allowed only when both occurrences are directories. Any other
            // repeat throws, including one that differs only in case. Example: data/ twice is
            // fine, but a second file a.db, or a file a.db after a directory a.db, is not.
            if (reservedPaths.TryGetValue(safeName, out var reservedAsDirectory))
            {
                if (isDirectory & reservedAsDirectory)
                {
                    continue;
                }

                throw new InvalidDataException("A Huawei archive contains an ambiguous entry path.");
            }

            reservedPaths.Add(safeName, isDirectory);
            // A second containment check on the resolved destination, in addition to
            // SafeArchivePath.
            var destination = Path.GetFullPath(Path.Combine(outputDirectory, safeName));
            if (!IsWithin(destination, outputDirectory))
            {
                throw new InvalidDataException("A nested Huawei archive entry escapes its output directory.");
            }

            var directory = isDirectory ? destination : Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(directory);
            EnsureNoReparsePath(directory);
            if (isDirectory)
            {
                continue;
            }

            // The limits are compared by subtraction, so the size test cannot overflow. Example:
            // with 100 bytes left, a 101-byte entry throws.
            if (files.Count >= maximumFiles || entry.Size > maximumBytes - total)
            {
                throw new IOException("The Huawei archive exceeds the configured safety limits.");
            }

            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // ReadNextEntry seeks for itself on its next call, so jumping to DataOffset here does
            // not disturb the reader.
            stream.Seek(entry.DataOffset, SeekOrigin.Begin);
            CopyExactly(stream, output, entry.Size, buffer, cancellationToken);
            output.Flush(flushToDisk: true);
            total += entry.Size;
            files.Add(new HuaweiDecryptedPayload(safeName, entry.Size));
        }

        return (files.AsReadOnly(), skipped);
    }

    /// <summary>
    /// Reads every header once with a separate reader, which throws on any format, checksum, size,
    /// name or entry-count problem. It then rewinds so that extraction starts from the beginning.
    /// </summary>
    private static void ValidateTarArchive(FileStream stream, int maximumEntries, CancellationToken cancellationToken)
    {
        var reader = new TarStreamReader(stream, maximumEntries, cancellationToken);
        TarHeader? entry;
        do
        {
            entry = reader.ReadNextEntry();
        }
        while (entry.HasValue);

        stream.Position = 0;
    }

    /// <summary>
    /// Copies exactly length bytes in buffer-sized chunks. If the source ends early, the method
    /// throws instead of leaving a short file.
    /// </summary>
    private static long CopyExactly(
        Stream source,
        Stream destination,
        long length,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        var remaining = length;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = source.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
            if (read <= 0)
            {
                throw new InvalidDataException("A Huawei archive entry is truncated.");
            }

            destination.Write(buffer, 0, read);
            remaining -= read;
        }

        return length;
    }

    /// <summary>
    /// Checks a tar entry name, split only on "/". Backslashes, empty, "." or ".." segments and
    /// device names always throw. Trailing dots or spaces and invalid characters either throw or,
    /// when skipUnsafeNames is set, return null so that the entry is skipped. Example: a/b. is
    /// skipped in shard mode, but a//b always throws.
    /// </summary>
    private static string? SafeArchivePath(string name, bool skipUnsafeNames)
    {
        var parts = name.Split('/');
        if (name.Contains('\\') ||
            parts.Any(part => part is "" or "." or ".." || IsReservedDeviceName(part)))
        {
            throw new InvalidDataException("A Huawei archive entry has an unsafe path.");
        }

        if (parts.Any(part => part.EndsWith('.') || part.EndsWith(' ') || part.Any(IsInvalidNameChar)))
        {
            if (!skipUnsafeNames)
            {
                throw new InvalidDataException("A Huawei archive entry has an unsafe path.");
            }

            return null;
        }

        return Path.Combine(parts);
    }

    /// <summary>
    /// True for control characters below space and for the characters Windows forbids in file
    /// names. Slashes are handled by the caller.
    /// </summary>
    private static bool IsInvalidNameChar(char character)
    {
        return character < ' ' || character is '"' or '*' or ':' or '<' or '>' or '?' or '|';
    }

    /// <summary>
    /// Parses a tar octal field padded with NULs or spaces. Padding is trimmed at both ends, and an
    /// all-padding field gives 0. Example: "0000644 " followed by a NUL gives 420. Any other byte,
    /// including the binary form with the high bit set, throws, and so does a value beyond long
    /// range.
    /// </summary>
    private static long ParseOctal(ReadOnlySpan<byte> field)
    {
        var start = 0;
        var end = field.Length;
        while (start < end && field[start] is 0 or (byte)' ')
        {
            start++;
        }

        while (end > start && field[end - 1] is 0 or (byte)' ')
        {
            end--;
        }

        long value = 0;
        for (var index = start; index < end; index++)
        {
            var digit = field[index];
            if (digit < '0' || digit > '7')
            {
                throw new InvalidDataException("A Huawei tar header contains an invalid octal field.");
            }

            try
            {
                value = checked(value * 8 + digit - '0');
            }
            catch (OverflowException exception)
            {
                throw new InvalidDataException("A Huawei tar header numeric field overflows.", exception);
            }
        }

        return value;
    }

    /// <summary>
    /// One inventory entry. SingleFile holds its relative path when the file exists. Otherwise
    /// SingleFile is null and Parts lists its shard paths in natural order.
    /// </summary>
    private sealed record PayloadCandidate(
        (HuaweiBackupFileEntry Entry, string RelativePath) Entry,
        string? SingleFile,
        string[] Parts);

    /// <summary>
    /// A files.sp entry. Name is the one-segment output name, Checksum is the decoded 16-byte
    /// verifier and SourcePath is the encrypted file under Backup.
    /// </summary>
    private sealed record ManifestEntry(string Name, byte[] Checksum, string SourcePath);

    private sealed record ExtractionPlan(List<PayloadCandidate> Payloads, List<ManifestEntry> Manifest);

    /// <summary>
    /// Name is the encrypted source relative to the backup root. TargetPath is relative to the
    /// output root. Key is the per-file value passed to the decryptor.
    /// </summary>
    private sealed record DecryptJob(string Name, string TargetPath, byte[] Key, DecryptMode Mode);

    /// <summary>
    /// Regular selects DecryptFileToStream for listed payloads, and Media selects
    /// DecryptMediaFileToStream for files.sp entries.
    /// </summary>
    private enum DecryptMode
    {
        Regular,
        Media
    }

    /// <summary>
    /// Holds the state of one extraction: the limits, the key, the output root, the running totals
    /// and the list of written payloads. RecordPayload and MergeExpanded increase TotalBytes, so
    /// RemainingBytes shrinks as files are written and every later limit check sees it.
    /// </summary>
    private sealed class ExtractionContext(
        string outputRoot,
        byte[] key,
        long maxTotalBytes,
        int maxFiles,
        bool isPackage,
        CancellationToken cancellation)
    {
        private string? workDirectory;
        private int nextPartIndex;
        public string OutputRoot { get; } = outputRoot;
        public byte[] Key { get; } = key;
        public int MaxFiles { get; } = maxFiles;
        public bool IsPackage { get; } = isPackage;
        public CancellationToken Cancellation { get; } = cancellation;
        public List<HuaweiDecryptedPayload> Payloads { get; } = [];
        public List<string> SharedRoots { get; } = [];
        public long TotalBytes { get; private set; }
        public int ExpandedFiles { get; private set; }
        public int ExpandedArchives { get; private set; }
        public int SkippedIncompatible { get; private set; }

        /// <summary>
        /// Example: a 1000-byte limit after 600 recorded bytes leaves 400.
        /// </summary>
        public long RemainingBytes => maxTotalBytes - TotalBytes;

        public void AddSkippedEntries(int count)
        {
            SkippedIncompatible += count;
        }

        /// <summary>
        /// Returns a new staging file path in a work folder that is created inside OutputRoot on
        /// first use. Successive calls give 000000.tar, 000001.tar and so on. The folder remains
        /// until DeleteWorkDirectory.
        /// </summary>
        public string NextPartPath()
        {
            workDirectory ??= Path.Combine(OutputRoot, ".huawei-parts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            var index = nextPartIndex++;
            return Path.Combine(workDirectory, index.ToString("D6", CultureInfo.InvariantCulture) + ".tar");
        }

        public void DeleteWorkDirectory()
        {
            if (workDirectory is not null && Directory.Exists(workDirectory))
            {
                Directory.Delete(workDirectory, recursive: true);
            }

            workDirectory = null;
        }

        /// <summary>
        /// Allocates the next expansion folder, numbered by how many have been handed out:
        /// _appDataTar/0, then _appDataTar/1, joined with native separators.
        /// </summary>
        public string NextSharedRoot()
        {
            var sharedRoot = Path.Combine(AppDataPackage, SharedRoots.Count.ToString(CultureInfo.InvariantCulture));
            SharedRoots.Add(sharedRoot);
            return sharedRoot;
        }

        /// <summary>
        /// Adds the bytes to the running total and stores the path with forward slashes.
        /// </summary>
        public void RecordPayload(string relativePath, long bytes)
        {
            TotalBytes += bytes;
            Payloads.Add(new HuaweiDecryptedPayload(relativePath.Replace('\\', '/'), bytes));
        }

        /// <summary>
        /// Adds each expanded file under its shared root with forward slashes, then adds their
        /// bytes and counts one more archive. Example: db/x.db from shared root _appDataTar/0
        /// becomes _appDataTar/0/db/x.db.
        /// </summary>
        public void MergeExpanded(string sharedRoot, IReadOnlyList<HuaweiDecryptedPayload> source)
        {
            foreach (var payload in source)
            {
                var copy = payload with
                {
                    RelativePath = Path.Combine(sharedRoot, payload.RelativePath).Replace('\\', '/')
                };
                Payloads.Add(copy);
            }

            TotalBytes += source.Sum(payload => payload.Bytes);
            ExpandedFiles += source.Count;
            ExpandedArchives++;
        }
    }

    /// <summary>
    /// Orders strings by treating runs of digits as numbers. Digit runs are compared first by
    /// length after leading zeros are dropped, then ordinally, so long numbers never overflow.
    /// Example: p2.tar sorts before p10.tar. Runs 01 and 1 compare equal, and the rest of the text
    /// and the length then decide. Null sorts first.
    /// </summary>
    private sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var i = 0;
            var j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    var xStart = i;
                    var yStart = j;
                    while (i < x.Length && char.IsDigit(x[i]))
                    {
                        i++;
                    }

                    while (j < y.Length && char.IsDigit(y[j]))
                    {
                        j++;
                    }

                    var xDigits = x.Substring(xStart, i - xStart).TrimStart('0');
                    var yDigits = y.Substring(yStart, j - yStart).TrimStart('0');
                    if (xDigits.Length != yDigits.Length)
                    {
                        return xDigits.Length.CompareTo(yDigits.Length);
                    }

                    var comparison = string.CompareOrdinal(xDigits, yDigits);
                    if (comparison != 0)
                    {
                        return comparison;
                    }
                }
                else
                {
                    if (x[i] != y[j])
                    {
                        return x[i].CompareTo(y[j]);
                    }

                    i++;
                    j++;
                }
            }

            return (x.Length - i).CompareTo(y.Length - j);
        }
    }

    /// <summary>
    /// One parsed header: Name after any long-name override, the type byte, the data size, and
    /// DataOffset, the archive offset where the data starts.
    /// </summary>
    private readonly record struct TarHeader(
        string Name,
        byte TypeFlag,
        long Size,
        long DataOffset);

    /// <summary>
    /// Walks tar headers by absolute position and seeks before each header instead of relying on
    /// the stream's current position. It keeps a pending GNU long name between records. Every
    /// header, directories included, counts against maxEntries.
    /// </summary>
    private sealed class TarStreamReader(Stream stream, int maxEntries, CancellationToken cancellationToken)
    {
        private readonly byte[] header = new byte[TarRecordSize];
        private long position;
        private string? pendingLongName;
        private int entryCount;
        private bool started;

        internal TarHeader? ReadNextEntry()
        {
            if (!started)
            {
                started = true;
                // Checked once, before the first header: the archive must be at least one record
                // long and a whole number of 512-byte records.
                if (stream.Length < TarRecordSize || stream.Length % TarRecordSize != 0)
                {
                    throw new InvalidDataException("The Huawei tar archive is not aligned to 512-byte records.");
                }
            }

            byte typeFlag;
            long size;
            long paddedSize;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                stream.Seek(position, SeekOrigin.Begin);
                var read = stream.ReadAtLeast(header, TarRecordSize, throwOnEndOfStream: false);
                if (read == 0)
                {
                    if (pendingLongName is not null)
                    {
                        throw new InvalidDataException("A Huawei tar long name has no following entry.");
                    }

                    return null;
                }

                if (read < TarRecordSize)
                {
                    throw new InvalidDataException("The Huawei tar archive is not aligned to 512-byte records.");
                }

                position += TarRecordSize;
                // An all-zero record is the end marker. Everything after it must also be zero, and
                // no further entries are returned.
                if (header.AsSpan().IndexOfAnyExcept((byte)0) < 0)
                {
                    EnsureZeroTail();
                    return null;
                }

                // Long-name records count as entries too.
                if (++entryCount > maxEntries)
                {
                    throw new InvalidDataException("The Huawei tar archive exceeds the entry limit.");
                }

                ValidateHeader(header);
                typeFlag = header[156];
                size = ParseOctal(header.AsSpan(124, 12));
                try
                {
                    // Rounds the data size up to whole records. Example: size 1000 gives 1024, and
                    // size 0 gives 0. Checked arithmetic turns a huge size into
                    // InvalidDataException.
                    paddedSize = checked((size + TarRecordSize - 1) / TarRecordSize * TarRecordSize);
                }
                catch (OverflowException exception)
                {
                    throw new InvalidDataException("A Huawei tar entry size overflows.", exception);
                }

                // The padded data must fit in what remains after this header, so DataOffset plus
                // Size never points past the end of the file.
                if (paddedSize > stream.Length - position)
                {
                    throw new InvalidDataException("A Huawei tar entry extends past the end of the archive.");
                }

                // For an L record, the data holds the name of the next header. It must be 1 to
                // 4096 bytes, cannot follow another L, is cut at the first NUL and must decode as
                // non-empty strict UTF-8. The loop then reads the real header, whose own name
                // field is ignored.
                if (typeFlag != (byte)'L')
                {
                    break;
                }

                if (size < 1 || size > MaximumGnuLongNameBytes)
                {
                    throw new InvalidDataException("A Huawei tar long name has an invalid length.");
                }

                if (pendingLongName is not null)
                {
                    throw new InvalidDataException("A Huawei tar archive contains consecutive long names.");
                }

                // The stream already sits just after this header, because the header was read
                // starting at position.
                var nameBytes = new byte[size];
                stream.ReadExactly(nameBytes);
                var terminator = nameBytes.AsSpan().IndexOf((byte)0);
                pendingLongName = Decode(terminator < 0 ? nameBytes : nameBytes[..terminator]);
                if (pendingLongName.Length == 0)
                {
                    throw new InvalidDataException("A Huawei tar long name is empty.");
                }

                position += paddedSize;
            }

            // Directory entries must carry no data.
            if (typeFlag == (byte)'5' && size != 0)
            {
                throw new InvalidDataException("A Huawei tar directory entry has a nonzero size.");
            }

            var name = pendingLongName ?? ReadHeaderName(header);
            pendingLongName = null;
            var entry = new TarHeader(name, typeFlag, size, position);
            position += paddedSize;
            return entry;
        }

        /// <summary>
        /// Reads from just after the end-marker record to the end of the file and throws on any
        /// non-zero byte.
        /// </summary>
        private void EnsureZeroTail()
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (buffer.AsSpan(0, read).IndexOfAnyExcept((byte)0) >= 0)
                {
                    throw new InvalidDataException("The Huawei tar archive has data after its end marker.");
                }
            }
        }

        /// <summary>
        /// Accepts only regular files (NUL or "0"), directories ("5") and GNU long names ("L"). The
        /// checksum is the sum of all 512 header bytes, with bytes 148 to 155 counted as spaces,
        /// compared with the octal value stored there.
        /// </summary>
        private static void ValidateHeader(byte[] header)
        {
            if (!HasTarMagic(header) || header[156] is not (0 or (byte)'0' or (byte)'5' or (byte)'L'))
            {
                throw new InvalidDataException("A Huawei tar header has an unsupported format or type.");
            }

            long checksum = 0;
            for (var index = 0; index < header.Length; index++)
            {
                checksum += index is < 148 or >= 156 ? header[index] : (byte)' ';
            }

            if (checksum != ParseOctal(header.AsSpan(148, 8)))
            {
                throw new InvalidDataException("A Huawei tar header checksum is invalid.");
            }
        }

        /// <summary>
        /// Reads the NUL-terminated 100-byte name. For POSIX headers, a non-empty 155-byte prefix
        /// at offset 345 is joined in front with "/". Example: prefix a/b and name c.db give
        /// a/b/c.db.
        /// </summary>
        private static string ReadHeaderName(byte[] header)
        {
            var name = Decode(ReadField(header, 0, 100));
            if (IsUstar(header))
            {
                var prefix = ReadField(header, 345, 155);
                if (prefix.Length != 0)
                {
                    name = Decode(prefix) + "/" + name;
                }
            }

            return name;
        }

        /// <summary>
        /// Copies a fixed-size field up to its first NUL, or the whole field if it has none.
        /// </summary>
        private static byte[] ReadField(byte[] header, int offset, int length)
        {
            ReadOnlySpan<byte> field = header.AsSpan(offset, length);
            var terminator = field.IndexOf((byte)0);
            return (terminator < 0 ? field : field[..terminator]).ToArray();
        }

        private static string Decode(ReadOnlySpan<byte> bytes)
        {
            try
            {
                return StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("A Huawei tar entry name is not valid UTF-8.", exception);
            }
        }
    }
}
