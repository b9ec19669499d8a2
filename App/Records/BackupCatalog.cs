using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AdbBackup;
using Records;
using WeChatDecrypt.Recovery.Core.Douyin;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.HarmonyWechat;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using WeChatDecrypt.Recovery.Core.OppoBackup;
using WeChatDecrypt.Recovery.Core.Recovery;
using WeChatDecrypt.Recovery.Core.SamsungBackup;
using WeChatDecrypt.Recovery.Core.Services;
using WeChatDecrypt.Recovery.Core.VivoBackup;
using UiStrings = Localization.UiStrings;

namespace App.Records;

/// <summary>
/// Static catalogue of backup providers. RunDirectory only inspects a location, moving the
/// synchronous work onto the thread pool. RunFile extracts and scans. Results are records, adjusted
/// with `with` rather than mutated.
/// </summary>
internal static class BackupCatalog
{
    internal const string HuaweiBackupFolder = "huawei-backup";
    /// <summary>
    /// Cap on backup files collected per FindFiles call.
    /// </summary>
    private const int MaximumBackupScanFiles = 200;
    /// <summary>
    /// Cap on SQLite candidates collected per scanned work directory.
    /// </summary>
    private const int MaximumSqliteScanFiles = 400;
    /// <summary>
    /// Deepest directory level searched below a root, with the root counted as 0.
    /// </summary>
    private const int MaximumScanDepth = 6;

    internal static IReadOnlyList<BackupProvider> Providers => AllProviders;

    private static BackupProvider WeChat()
        => new()
        {
            Name = UiStrings.WeChatCommunication(),
            Compatibility = UiStrings.WeChatCompatibility(),
            Usage = UiStrings.WeChatUsage(),
            SelectInputFile = true,
            RunDirectory = path => Task.Run(() => RecoveryResult(HarmonyWechatBackupLayoutDetector.Detect(path))),
            RunFile = async (root, key, outputRoot, progress, cancellationToken) => RecoveryResult(
                await HarmonyWechatBackupRecoveryService.RecoverAsync(
                    new HarmonyBackupRecoveryRequest { BackupRoot = root, WorkRoot = outputRoot, KeyOrPassphrase = key },
                    progress,
                    cancellationToken).ConfigureAwait(false))
        };

    private static BackupProvider Douyin()
        => new()
        {
            Name = UiStrings.DouyinCommunication(),
            Compatibility = UiStrings.DouyinCompatibility(),
            Usage = UiStrings.DouyinUsage(),
            SelectInputFile = true,
            RunDirectory = path => Task.Run(() => RecoveryResult(DouyinBackupLayoutDetector.Detect(path))),
            RunFile = async (root, key, outputRoot, progress, cancellationToken) => RecoveryResult(
                await DouyinBackupRecoveryService.RecoverAsync(
                    new DouyinBackupRecoveryRequest { BackupRoot = root, WorkRoot = outputRoot, KeyOrPassphrase = key },
                    progress,
                    cancellationToken).ConfigureAwait(false))
        };

    private static BackupResult RecoveryResult(HarmonyBackupLayout layout)
        => new()
        {
            Summary = DescribeLocation(
                layout.Root,
                layout.IsHarmonyBackup,
                UiStrings.ManageJsonLabel() + (layout.HasManageJson ? UiStrings.Found() : UiStrings.NotFound()),
                UiStrings.WechatShardsLabel(),
                layout.WechatShards.Count),
            Evidence = layout.Evidence,
            Items = layout.WechatShards
                .Select(shard => new BackupSummary(Path.GetFileName(shard), UiStrings.DetectedState(), shard))
                .ToArray(),
            Detail = UiStrings.ReadyForRecovery(),
            IsRecognized = layout.IsHarmonyBackup
        };

    /// <summary>
    /// `with` keeps Summary, Evidence and IsRecognized from the layout and replaces the items with
    /// per-shard crypto states.
    /// </summary>
    private static BackupResult RecoveryResult(HarmonyBackupRecoveryReport report)
        => RecoveryResult(report.Layout) with
        {
            Items = report.Shards.Select(ToShardItem).ToArray(),
            Artifacts = report.Candidates
                .Select(candidate => new BackupDetails(
                    Path.GetFileName(candidate.ShardPath),
                    candidate.Talker,
                    SourceText(candidate.Source),
                    FormatOptionalUnixSeconds(candidate.CreateTime),
                    candidate.SenderWxid ?? UiStrings.NotDetermined(),
                    candidate.Content ?? UiStrings.NoContent()))
                .ToArray(),
            Notes = report.Notes,
            Detail = $"{UiStrings.CandidateScanLabel()}{report.ScannedShardCount}{UiStrings.SkippedLabel()}{report.SkippedShardCount}{UiStrings.MessagesLabel()}{report.Candidates.Count}{UiStrings.CountClose()}{UiStrings.IntraShardDuplicatesLabel()}{report.IntraShardDuplicateCount}{UiStrings.IntraDuplicatesClose()}{UiStrings.CrossShardDuplicatesLabel()}{report.CrossShardDuplicateCount}{UiStrings.CrossShardDuplicatesClose()}"
        };

    private static BackupSummary ToShardItem(SqliteShardPreparation preparation)
        => new(Path.GetFileName(preparation.SourcePath), CryptoStateText(preparation.State), ShardDetail(preparation));

    private static BackupResult RecoveryResult(DouyinBackupLayout layout)
        => new()
        {
            Summary = DescribeLocation(
                layout.Root,
                layout.IsDouyinBackup,
                UiStrings.DouyinEvidenceLabel() + (layout.Evidence.Any(evidence => evidence.StartsWith(UiStrings.DouyinEvidencePrefix(), StringComparison.Ordinal))
                    ? UiStrings.Yes()
                    : UiStrings.No()),
                UiStrings.DouyinDatabasesLabel(),
                layout.Databases.Count),
            Evidence = layout.Evidence,
            Items = layout.Databases
                .Select(database => new BackupSummary(Path.GetFileName(database), UiStrings.DetectedState(), database))
                .ToArray(),
            Detail = UiStrings.ReadyForRecovery(),
            IsRecognized = layout.IsDouyinBackup
        };

    private static BackupResult RecoveryResult(DouyinBackupRecoveryReport report)
    {
        BackupResult result = RecoveryResult(report.Layout);
        // Deleted live-table messages come first, then separately recovered deleted messages. Both
        // are listed ahead of carved candidates. An empty Uid leaves only the conversation id as
        // the label.
        BackupDetails[] semanticArtifacts = report.SemanticAccounts
            .SelectMany(account => account.Messages
                .Where(message => message.IsDeleted)
                .Concat(account.RecoveredDeletedMessages)
                .Select(message => new BackupDetails(
                    UiStrings.NotDetermined(),
                    account.Uid.Length == 0 ? message.ConversationId : account.Uid + UiStrings.ConversationSeparator() + message.ConversationId,
                    DescribeRecoverySource(message),
                    FormatUnixMilliseconds(message.CreatedTimeUnixMs),
                    message.IsSelf ? UiStrings.SelfSender() : message.SenderUid ?? UiStrings.NotDetermined(),
                    message.TextSummary ?? message.RawContentJson ?? UiStrings.NoContent())))
            .ToArray();
        return result with
        {
            Items = report.Databases.Select(ToDatabaseItem).ToArray(),
            Artifacts = semanticArtifacts
                .Concat(report.Candidates.Select(candidate => new BackupDetails(
                    Path.GetFileName(candidate.SourcePath),
                    candidate.TableName,
                    SourceText(candidate.Source),
                    UiStrings.DeletedRecordTime(),
                    UiStrings.NotDetermined(),
                    candidate.Preview ?? UiStrings.NoPreview())))
                .ToArray(),
            Notes = report.Notes,
            Detail = string.Concat(
                $"{UiStrings.DatabaseScanLabel()}{report.ScannedDatabaseCount}{UiStrings.SkippedLabel()}{report.SkippedDatabaseCount}{UiStrings.DouyinCandidatesLabel()}{report.Candidates.Count}{UiStrings.CountClose()}",
                UiStrings.DouyinScopeNote(),
                $"{UiStrings.IntraDatabaseDuplicatesLabel()}{report.IntraDatabaseDuplicateCount}{UiStrings.IntraDuplicatesClose()}",
                $"{UiStrings.CrossDatabaseDuplicatesLabel()}{report.CrossDatabaseDuplicateCount}{UiStrings.CrossDuplicatesClose()}",
                report.TruncatedByBudget ? UiStrings.TruncatedByBudgetNote() : UiStrings.SentenceEnd(),
                report.SemanticAccounts.Count <= 0
                    ? UiStrings.EmptyText()
                    : $"{UiStrings.DouyinSemanticAccountsLabel()}{report.SemanticAccounts.Count}{UiStrings.DouyinSemanticMessagesLabel()}{semanticArtifacts.Length}{UiStrings.DouyinSemanticClose()}")
        };
    }

    /// <summary>
    /// Sources are compared ordinally against the two known keys. Any other source is described by
    /// the message's deleted flag alone.
    /// </summary>
    internal static string DescribeRecoverySource(DouyinMessage message)
    {
        string source = message.RecoverySource;
        if (source == UiStrings.DouyinPrimarySourceKey())
            return UiStrings.DouyinPrimarySourceText();
        if (source == UiStrings.DouyinSecondarySourceKey())
            return UiStrings.DouyinSecondarySourceText();
        return message.IsDeleted ? UiStrings.DouyinDeletedMessage() : UiStrings.DouyinLiveMessage();
    }

    internal static string FormatUnixMilliseconds(long value)
    {
        // The upper bound is the largest millisecond count DateTimeOffset.FromUnixTimeMilliseconds
        // accepts; anything above it would throw. Zero and negative values are treated as missing
        // rather than as times before the epoch.
        if (value <= 0 || value > 253402300799999L)
            return UiStrings.NoTimestamp();
        return DateTimeOffset.FromUnixTimeMilliseconds(value)
            .ToLocalTime()
            .ToString(UiStrings.TimestampFormat(), CultureInfo.InvariantCulture);
    }

    private static BackupSummary ToDatabaseItem(SqliteShardPreparation preparation)
        => new(Path.GetFileName(preparation.SourcePath), CryptoStateText(preparation.State), ShardDetail(preparation));

    private static BackupProvider Huawei()
        => new()
        {
            Id = UiStrings.HuaweiSourceId,
            Name = UiStrings.HuaweiName(),
            Compatibility = UiStrings.HuaweiCompatibility(),
            Usage = UiStrings.HuaweiUsage(),
            SelectInputFile = false,
            RunDirectory = path => Task.Run(() => InspectHuawei(path)),
            RunFile = RecoverHuaweiAsync
        };

    private static BackupResult InspectHuawei(string root)
    {
        // An unreadable manifest gives a result that still says HarmonyNext but leaves
        // IsRecognized false.
        if (HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(root))
        {
            try
            {
                return RecoveryResult(HarmonyBackupReader.InspectManifest(root));
            }
            catch (BackupRecoveryException)
            {
                return new BackupResult
                {
                    Summary = UiStrings.HarmonyNextSummary(),
                    Detail = UiStrings.HarmonyNextManifestUnreadable()
                };
            }
        }

        (bool hasInfo, bool encrypted, string version) = ProbeInfoFile(root);
        // Both flags are already computed, so the non-short-circuit & behaves like &&. A backup
        // counts as recognised only when the info file exists and shows encryption.
        bool recognized = hasInfo & encrypted;
        var evidence = new List<string>
        {
            UiStrings.HuaweiInfoLabel() + (hasInfo ? UiStrings.HuaweiInfoFound() : UiStrings.HuaweiInfoMissing())
        };
        if (hasInfo)
            evidence.Add(UiStrings.HuaweiVersionLabel() + version);
        if (encrypted)
            evidence.Add(UiStrings.HuaweiEncryptedNote());

        return new BackupResult
        {
            Summary = DescribeLocation(
                root,
                recognized,
                string.Concat(
                    UiStrings.HuaweiInfoLabel(),
                    hasInfo ? UiStrings.Found() : UiStrings.NotFound(),
                    UiStrings.HuaweiEncryptionLabel(),
                    encrypted ? UiStrings.Yes() : UiStrings.No(),
                    UiStrings.HuaweiVersionSeparator(),
                    version),
                UiStrings.HuaweiInfoCountLabel(),
                hasInfo ? 1 : 0),
            Evidence = evidence,
            Detail = UiStrings.HuaweiInspectDetail(),
            IsRecognized = recognized
        };
    }

    private static BackupResult RecoveryResult(HarmonyNextBackupManifest manifest)
    {
        HashSet<string> moduleNames = manifest.Modules
            .Select(module => module.ModuleName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // moduleNames ignores case, so keys match module names in any letter case. Its Count
        // counts case variants of one name only once.
        string HasAny(params string[] keys) => FormatYesNo(keys.Any(moduleNames.Contains));

        // The product model is preferred over the device model; if both are missing, the result
        // shows as unknown.
        string model = manifest.ProductModel ?? manifest.DeviceModel ?? UiStrings.Unknown();
        return new BackupResult
        {
            IsRecognized = true,
            Summary = UiStrings.HarmonyNextSummary(),
            Evidence = new[]
            {
                $"{UiStrings.DeviceLabel()}{model}{UiStrings.BackupVersionLabel()}{manifest.BackupVersion ?? UiStrings.Unknown()}{UiStrings.ManifestEncryptionLabel()}{(manifest.IsEncrypted ? UiStrings.Encrypted() : UiStrings.NotEncrypted())}{UiStrings.ModuleCountLabel()}{moduleNames.Count}{UiStrings.CountSuffix()}",
                $"{UiStrings.WechatModuleLabel()}{FormatYesNo(moduleNames.Any(HarmonyBackupReader.IsWechatModuleName))}{UiStrings.ModuleGroup1Label()}{HasAny(UiStrings.ModuleKey1())}{UiStrings.ModuleGroup2Label()}{HasAny(UiStrings.ModuleKey2(), UiStrings.ModuleKey3())}{UiStrings.ModuleGroup3Label()}{HasAny(UiStrings.ModuleKey1(), UiStrings.ModuleKey2(), UiStrings.ModuleKey3())}",
                $"{UiStrings.ModuleGroup4Label()}{HasAny(UiStrings.ModuleKey4(), UiStrings.ModuleKey5())}{UiStrings.ModuleGroup5Label()}{HasAny(UiStrings.ModuleKey6(), UiStrings.ModuleKey7())}{UiStrings.ModuleGroup6Label()}{HasAny(UiStrings.ModuleKey8(), UiStrings.ModuleKey9(), UiStrings.ModuleKey10())}{UiStrings.ModuleGroup7Label()}{HasAny(UiStrings.ModuleKey11(), UiStrings.ModuleKey12(), UiStrings.ModuleKey13(), UiStrings.ModuleKey14(), UiStrings.ModuleKey15())}",
                UiStrings.ManifestScopeNote()
            },
            Detail = UiStrings.ManifestDetail()
        };
    }

    private static BackupResult RecoverHarmonyNext(string backupRoot, string key, string outputRoot, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Built before ReadManifest so the catch below has a result to return, even when the
        // manifest itself cannot be read.
        BackupResult result = new()
        {
            IsRecognized = true,
            Summary = UiStrings.HarmonyNextSummary(),
            Detail = string.Empty
        };
        try
        {
            HarmonyNextBackupManifest manifest = HarmonyBackupReader.InspectManifest(backupRoot);
            result = RecoveryResult(manifest);
            // Returns before any extraction or work directory is created. A missing key is
            // reported without touching the disk.
            if (manifest.IsEncrypted && string.IsNullOrWhiteSpace(key))
                return result with { Detail = UiStrings.PasswordRequired() };

            HarmonyNextBackupModuleInfo[] modules = manifest.Modules
                .Where(module => HarmonyBackupReader.IsWechatModuleName(module.ModuleName))
                .ToArray();
            // A GUID suffix keeps each run's work directory distinct under the same output root.
            string workRoot = string.Concat(outputRoot, UiStrings.WorkFolderSeparator(), Guid.NewGuid().ToString(UiStrings.GuidFormat()));
            try
            {
                progress.Report(UiStrings.ExtractingModules());
                // Only WeChat modules are extracted; other modules in the manifest are reported
                // but never unpacked.
                HarmonyBackupReader.ExtractModules(backupRoot, key, workRoot, modules, cancellationToken);
                var items = new List<BackupSummary>();
                var artifacts = new List<BackupDetails>();
                IReadOnlyList<HarmonyAlitaAccount> accounts = HarmonyAlitaWechatReader.DiscoverAccounts(workRoot);
                foreach (HarmonyAlitaAccount account in accounts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HarmonyAlitaAccountData data = HarmonyAlitaWechatReader.ReadAccount(account, true, cancellationToken);
                    string accountLabel = account.IsClone ? UiStrings.CloneAccount() : UiStrings.MainAccount();
                    // Failed shards and message counts are both keyed by file name. Shards are
                    // matched by name, not by full path.
                    HashSet<string> failedShards = data.FailedShards.ToHashSet(StringComparer.Ordinal);
                    Dictionary<string, int> messageCounts = data.Messages
                        .GroupBy(message => message.ShardName)
                        .ToDictionary(group => group.Key, group => group.Count());
                    foreach (string shardPath in account.MessageShardPaths)
                    {
                        string shardName = Path.GetFileName(shardPath);
                        // GetValueOrDefault gives 0 for a readable shard with no messages, instead
                        // of throwing.
                        items.Add(!failedShards.Contains(shardName)
                            ? new BackupSummary(
                                shardName,
                                UiStrings.ShardReadState(),
                                $"{accountLabel}{UiStrings.AccountShardSeparator()}{messageCounts.GetValueOrDefault(shardName)}{UiStrings.ShardMessagesClose()}")
                            : new BackupSummary(shardName, UiStrings.ShardFailedState(), accountLabel));
                    }
                    artifacts.AddRange(data.DeletedCandidates.Select(candidate => new BackupDetails(
                        candidate.ShardName,
                        accountLabel,
                        UiStrings.HarmonyDeletedSource(),
                        UiStrings.Unknown(),
                        UiStrings.Unknown(),
                        candidate.Preview ?? string.Empty)));
                }

                return result with
                {
                    Items = items,
                    Artifacts = artifacts,
                    Detail = accounts.Count != 0
                        ? $"{UiStrings.AccountsShardsLabel()}{items.Count}{UiStrings.AccountsMessagesLabel()}{artifacts.Count}{UiStrings.AccountsClose()}"
                        : UiStrings.NoAccountsFound()
                };
            }
            finally
            {
                // Runs on success, on BackupRecoveryException and on cancellation. The returned
                // items carry shard names and counts, not paths into this directory, so nothing
                // returned points at the deleted files.
                HarmonyBackupReader.CleanupFailedPackage(workRoot);
            }
        }
        catch (BackupRecoveryException exception)
        {
            string errorText = exception.GetErrorText();
            string detail;
            if (errorText == UiStrings.HarmonyErrorCode1())
                detail = UiStrings.HarmonyErrorDetail1();
            else if (errorText == UiStrings.HarmonyErrorCode2())
                detail = UiStrings.HarmonyErrorDetail2();
            else if (errorText == UiStrings.HarmonyErrorCode3())
                detail = UiStrings.HarmonyErrorDetail3();
            else if (errorText == UiStrings.HarmonyErrorCode4())
                detail = UiStrings.HarmonyErrorDetail4();
            else
                detail = UiStrings.HarmonyErrorDetailOther();
            // If the manifest was read, the returned result keeps its evidence. Otherwise the
            // minimal result from above is used.
            return result with { Detail = detail };
        }
    }

    private static async Task<BackupResult> RecoverHuaweiAsync(string backupRoot, string key, string outputRoot, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // HarmonyNext directories never reach the key and info-file checks below. Passing the
        // token to Task.Run means an already cancelled request does not start the work.
        if (HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(backupRoot))
            return await Task.Run(() => RecoverHarmonyNext(backupRoot, key, outputRoot, progress, cancellationToken), cancellationToken).ConfigureAwait(false);

        var notes = new List<string>();
        BackupResult layout = InspectHuawei(backupRoot);
        if (!layout.IsRecognized)
        {
            notes.Add(UiStrings.HuaweiNotRecognizedNote());
            return layout with { Notes = notes, Detail = UiStrings.HuaweiNotRecognized() };
        }
        // Checked only after recognition, so an unrecognised folder reports that first even when
        // no key is given.
        if (string.IsNullOrWhiteSpace(key))
        {
            notes.Add(UiStrings.HuaweiPasswordMissingNote());
            return layout with { Notes = notes, Detail = UiStrings.HuaweiPasswordMissing() };
        }

        // Nothing here deletes workRoot, so extracted files stay under outputRoot after the scan.
        // The HarmonyNext path removes its work directory.
        Directory.CreateDirectory(outputRoot);
        string workRoot = Path.Combine(outputRoot, UiStrings.HuaweiWorkPrefix() + ShortId());
        try
        {
            progress?.Report(UiStrings.HuaweiExtracting());
            // The user's key is passed through, and the key version is detected by the extractor;
            // the note below reports which one matched.
            HuaweiPayloadExtractionResult extraction = await HuaweiBackupPayloadExtractor.ExtractPackageAsync(
                backupRoot, key, workRoot, 17179869184L, 200000, HuaweiBackupKeyVersion.Auto, cancellationToken).ConfigureAwait(false);
            notes.Add(string.Concat(
                UiStrings.HuaweiKeyVersionLabel(),
                extraction.KeyVersion == HuaweiBackupKeyVersion.Latest ? UiStrings.HuaweiKeyVersionLatest() : UiStrings.HuaweiKeyVersionLegacy(),
                UiStrings.HuaweiKeyVersionClose()));
            notes.Add(UiStrings.HuaweiAuthenticationLabel() + (extraction.ContentAuthenticated ? UiStrings.Authenticated() : UiStrings.NotAuthenticated()));
            notes.Add(string.Concat(
                UiStrings.ExtractedFilesLabel(),
                extraction.Files.Count.ToString(),
                UiStrings.ExtractedSizeLabel(),
                FormatSize(extraction.TotalBytes),
                extraction.ExpandedArchives <= 0
                    ? UiStrings.SentenceEnd()
                    : string.Concat(
                        UiStrings.ExpandedArchivesLabel(),
                        extraction.ExpandedArchives.ToString(),
                        UiStrings.ListSeparator(),
                        extraction.ExpandedFiles.ToString(),
                        UiStrings.ExpandedFilesClose())));
            if (extraction.SkippedIncompatibleEntries > 0)
                notes.Add(string.Concat(UiStrings.SkippedEntriesLabel(), extraction.SkippedIncompatibleEntries.ToString(), UiStrings.SkippedEntriesClose()));

            ExtractionSummary scan = await ScanSqliteShardsAsync(workRoot, outputRoot, UiStrings.HuaweiShardStem(), progress, cancellationToken).ConfigureAwait(false);
            notes.AddRange(scan.Notes);
            return layout with
            {
                Items = scan.Files,
                Artifacts = scan.Messages,
                Notes = notes,
                Detail = FormatScanSummary(scan)
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            notes.Add(UiStrings.HuaweiExtractionFailedNote() + exception.Message);
            return layout with { Notes = notes, Detail = UiStrings.HuaweiExtractionFailed() };
        }
    }

    private static (bool Exists, bool Encrypted, string Version) ProbeInfoFile(string root)
    {
        if (!Directory.Exists(root))
            return (false, false, UiStrings.Unknown());
        string infoPath = Path.Combine(root, UiStrings.HuaweiInfoFileName());
        if (!File.Exists(infoPath))
            return (false, false, UiStrings.Unknown());
        try
        {
            using var stream = new FileStream(infoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads at most 262144 bytes (256 KiB); Min keeps the int cast in range. ReadAtLeast
            // with throwOnEndOfStream false returns fewer bytes if the file shrinks, so only
            // `read` bytes are decoded. A multi-byte character cut at the cap decodes as a
            // replacement character.
            int length = (int)Math.Min(stream.Length, 262144L);
            byte[] buffer = new byte[length];
            int read = stream.ReadAtLeast(buffer, length, false);
            string text = Encoding.UTF8.GetString(buffer, 0, read);
            // Encryption is reported only when the general marker and at least one of the two
            // specific markers appear. Matching is ordinal and case-sensitive.
            bool encrypted = text.Contains(UiStrings.EncryptionMarker(), StringComparison.Ordinal) &&
                             (text.Contains(UiStrings.EncryptionMarkerA(), StringComparison.Ordinal) ||
                              text.Contains(UiStrings.EncryptionMarkerB(), StringComparison.Ordinal));
            return (true, encrypted, ReadVersion(text));
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // The file exists but cannot be read, so it is reported as present but not encrypted.
            // InspectHuawei then leaves the backup unrecognised.
            return (true, false, UiStrings.Unknown());
        }
    }

    /// <summary>
    /// Takes the first digit run after the first case-insensitive match of the key, skipping any
    /// non-digit characters in between, including line breaks. For text following the key such as
    /// `=10.1`, this returns "10". char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    private static string ReadVersion(string text)
    {
        int start = text.IndexOf(UiStrings.VersionKey(), StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return UiStrings.Unknown();
        for (int index = start + UiStrings.VersionKey().Length; index < text.Length; index++)
        {
            if (!char.IsDigit(text[index]))
                continue;
            int end = index;
            while (end < text.Length && char.IsDigit(text[end]))
                end++;
            return text.Substring(index, end - index);
        }
        return UiStrings.Unknown();
    }

    private static BackupProvider Samsung()
        => new()
        {
            Name = UiStrings.SamsungName(),
            Compatibility = UiStrings.SamsungCompatibility(),
            Usage = UiStrings.SamsungUsage(),
            SelectInputFile = true,
            RunDirectory = path => Task.Run(() => InspectSamsung(path)),
            RunFile = RecoverSamsungAsync
        };

    private static BackupResult InspectSamsung(string root)
    {
        IReadOnlyList<string> files = FindSamsungFiles(root);
        bool found = files.Count > 0;
        var evidence = new List<string>();
        if (found)
        {
            evidence.Add(string.Concat(
                UiStrings.FilesFoundLabel(),
                files.Count.ToString(),
                UiStrings.ListSeparator(),
                string.Join(UiStrings.NameSeparator(), files.Take(5).Select(file => Path.GetFileName(file))),
                files.Count > 5 ? UiStrings.MoreFilesMarker() : UiStrings.EmptyText(),
                UiStrings.CloseParenthesis()));
        }
        else
        {
            evidence.Add(UiStrings.SamsungNoFilesEvidence());
        }
        if (PathHasSegment(root, UiStrings.SamsungPathSegment()))
            evidence.Add(UiStrings.SamsungPathNote());

        return new BackupResult
        {
            Summary = DescribeLocation(root, found, UiStrings.SamsungDetectionLabel(), UiStrings.BackupFilesLabel(), files.Count),
            Evidence = evidence,
            Items = files.Select(file => new BackupSummary(Path.GetFileName(file), UiStrings.DetectedState(), file)).ToArray(),
            Detail = UiStrings.ReadyForExtraction(),
            IsRecognized = found
        };
    }

    private static async Task<BackupResult> RecoverSamsungAsync(string backupRoot, string key, string outputRoot, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Files are searched twice, here and in InspectSamsung. The result's Items are replaced
        // below, so only this second list drives extraction.
        BackupResult layout = InspectSamsung(backupRoot);
        var notes = new List<string>();
        var items = new List<BackupSummary>();
        var artifacts = new List<BackupDetails>();
        IReadOnlyList<string> files = FindSamsungFiles(backupRoot);
        if (files.Count == 0)
        {
            notes.Add(UiStrings.SamsungNoFilesNote());
            return layout with { Notes = notes, Detail = UiStrings.SamsungNoFilesDetail() };
        }

        Directory.CreateDirectory(outputRoot);
        int scanned = 0;
        int skipped = 0;
        int duplicates = 0;
        bool truncated = false;
        int index = 0;
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            string fileName = Path.GetFileName(file);
            progress?.Report($"{UiStrings.SamsungProgressLabel()}{index}{UiStrings.ProgressSeparator()}{files.Count}{UiStrings.Colon()}{fileName}");
            // The 1-based index makes each backup file's stem unique. ScanSqliteShardsAsync builds
            // its prepared and decrypted folder names from it, so files do not share output
            // folders. ShortId further separates reruns.
            string stem = UiStrings.SamsungStemPrefix() + index.ToString(UiStrings.IndexFormat(), CultureInfo.InvariantCulture);
            string workRoot = Path.Combine(outputRoot, stem + UiStrings.StemSeparator() + ShortId());
            try
            {
                SamsungDataExtractionResult extraction = await SamsungDataExtractor.ExtractAsync(file, workRoot, key, cancellationToken).ConfigureAwait(false);
                notes.Add(string.Concat(
                    fileName,
                    UiStrings.Colon(),
                    ShardDetail(extraction.Format),
                    UiStrings.ExtractedFilesCountLabel(),
                    extraction.Files.Count.ToString(),
                    UiStrings.SizeLabel(),
                    FormatSize(extraction.TotalBytes),
                    extraction.BlockedTraversalEntries <= 0
                        ? UiStrings.EmptyText()
                        : string.Concat(UiStrings.BlockedTraversalLabel(), extraction.BlockedTraversalEntries.ToString(), UiStrings.CountClose()),
                    extraction.CloneDomains <= 0
                        ? UiStrings.EmptyText()
                        : string.Concat(UiStrings.CloneDomainsLabel(), extraction.CloneDomains.ToString(), UiStrings.CloneDomainsClose()),
                    UiStrings.SentenceEnd()));

                ExtractionSummary scan = await ScanSqliteShardsAsync(workRoot, outputRoot, stem, progress, cancellationToken).ConfigureAwait(false);
                notes.AddRange(scan.Notes);
                items.AddRange(scan.Files);
                artifacts.AddRange(scan.Messages);
                scanned += scan.ScannedCount;
                // IntraDuplicateCount carries the skipped-database count, so this sums skips, not
                // duplicates.
                skipped += scan.IntraDuplicateCount;
                duplicates += scan.CrossDuplicateCount;
                truncated |= scan.TruncatedByBudget;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SamsungDataExtractionException exception)
            {
                // Wrong or missing passwords add a hint. The loop continues with the next file, so
                // one bad file never stops the rest.
                bool passwordIssue = exception.Issue is SamsungDataExtractionIssue.PasswordRequired or SamsungDataExtractionIssue.WrongPassword;
                notes.Add(string.Concat(
                    fileName,
                    UiStrings.FileErrorSeparator(),
                    exception.Message,
                    passwordIssue ? UiStrings.CheckPasswordHint() : UiStrings.EmptyText()));
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                notes.Add(string.Concat(fileName, UiStrings.FileErrorSeparator(), exception.Message));
            }
        }

        return layout with
        {
            Items = items,
            Artifacts = artifacts,
            Notes = notes,
            Detail = FormatScanSummary(scanned, skipped, artifacts.Count, duplicates, truncated)
        };
    }

    private static BackupProvider Vivo()
        => new()
        {
            Name = UiStrings.VivoName(),
            Compatibility = UiStrings.VivoCompatibility(),
            Usage = UiStrings.VivoUsage(),
            SelectInputFile = true,
            RunDirectory = path => Task.Run(() => InspectVivo(path)),
            RunFile = RecoverVivoAsync
        };

    private static BackupResult InspectVivo(string root)
    {
        IReadOnlyList<string> files = FindVivoFiles(root);
        bool found = files.Count > 0;
        var evidence = new List<string>();
        if (found)
        {
            evidence.Add(string.Concat(
                UiStrings.FilesFoundLabel(),
                files.Count.ToString(),
                UiStrings.ListSeparator(),
                string.Join(UiStrings.NameSeparator(), files.Take(5).Select(file => Path.GetFileName(file))),
                files.Count > 5 ? UiStrings.MoreFilesMarker() : UiStrings.EmptyText(),
                UiStrings.CloseParenthesis()));
        }
        else
        {
            evidence.Add(UiStrings.VivoNoFiles());
        }

        return new BackupResult
        {
            Summary = DescribeLocation(root, found, UiStrings.VivoDetectionLabel(), UiStrings.BackupFilesLabel(), files.Count),
            Evidence = evidence,
            Items = files.Select(file => new BackupSummary(Path.GetFileName(file), UiStrings.DetectedState(), file)).ToArray(),
            Detail = UiStrings.ReadyForExtraction(),
            IsRecognized = found
        };
    }

    private static async Task<BackupResult> RecoverVivoAsync(string backupRoot, string key, string outputRoot, IProgress<string> progress, CancellationToken cancellationToken)
    {
        BackupResult layout = InspectVivo(backupRoot);
        var notes = new List<string>();
        var items = new List<BackupSummary>();
        var artifacts = new List<BackupDetails>();
        IReadOnlyList<string> files = FindVivoFiles(backupRoot);
        if (files.Count == 0)
        {
            notes.Add(UiStrings.VivoNoFilesNote());
            return layout with { Notes = notes, Detail = UiStrings.VivoNoFilesDetail() };
        }

        Directory.CreateDirectory(outputRoot);
        int scanned = 0;
        int skipped = 0;
        int duplicates = 0;
        bool truncated = false;
        int index = 0;
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            string fileName = Path.GetFileName(file);
            progress?.Report($"{UiStrings.VivoProgressLabel()}{index}{UiStrings.ProgressSeparator()}{files.Count}{UiStrings.Colon()}{fileName}");
            string stem = UiStrings.VivoStemPrefix() + index.ToString(UiStrings.IndexFormat(), CultureInfo.InvariantCulture);
            string workRoot = Path.Combine(outputRoot, stem + UiStrings.StemSeparator() + ShortId());
            try
            {
                // null goes in place of a key, so the user's key is not used for Vivo archives.
                VivoBackupExtractionResult extraction = await VivoBackupExtractor.ExtractAsync(file, workRoot, null, cancellationToken).ConfigureAwait(false);
                notes.Add(string.Concat(
                    fileName,
                    UiStrings.Colon(),
                    ShardDetail(extraction.InnerFormat),
                    UiStrings.VivoKeyLabel(),
                    extraction.KeyReverseEngineered ? UiStrings.KeyReverseEngineered() : UiStrings.KeyNotNeeded(),
                    UiStrings.VivoFilesLabel(),
                    extraction.Files.Count.ToString(),
                    UiStrings.SizeLabel(),
                    FormatSize(extraction.TotalBytes),
                    extraction.BlockedTraversalEntries <= 0
                        ? UiStrings.EmptyText()
                        : string.Concat(UiStrings.BlockedTraversalLabel(), extraction.BlockedTraversalEntries.ToString(), UiStrings.CountClose()),
                    extraction.CloneDomains <= 0
                        ? UiStrings.EmptyText()
                        : string.Concat(UiStrings.CloneDomainsLabel(), extraction.CloneDomains.ToString(), UiStrings.CloneDomainsClose()),
                    UiStrings.SentenceEnd()));

                ExtractionSummary scan = await ScanSqliteShardsAsync(workRoot, outputRoot, stem, progress, cancellationToken).ConfigureAwait(false);
                notes.AddRange(scan.Notes);
                items.AddRange(scan.Files);
                artifacts.AddRange(scan.Messages);
                scanned += scan.ScannedCount;
                skipped += scan.IntraDuplicateCount;
                duplicates += scan.CrossDuplicateCount;
                truncated |= scan.TruncatedByBudget;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                notes.Add(string.Concat(fileName, UiStrings.FileErrorSeparator(), exception.Message));
            }
        }

        return layout with
        {
            Items = items,
            Artifacts = artifacts,
            Notes = notes,
            Detail = FormatScanSummary(scanned, skipped, artifacts.Count, duplicates, truncated)
        };
    }

    private static BackupProvider Oppo()
        => new()
        {
            Name = UiStrings.OppoName(),
            Compatibility = UiStrings.OppoCompatibility(),
            Usage = UiStrings.OppoUsage(),
            SelectInputFile = true,
            RunDirectory = path => Task.Run(() => InspectOppo(path)),
            RunFile = RecoverOppoAsync
        };

    private static BackupResult InspectOppo(string root)
    {
        try
        {
            return RecoveryResult(OppoLocalBackupLayoutDetector.Detect(root));
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return new BackupResult
            {
                Summary = string.Concat(UiStrings.PathLabel(), root, Environment.NewLine, UiStrings.ErrorLabel(), exception.Message, UiStrings.CloseParenthesis()),
                Detail = UiStrings.OppoDetectFailed(),
                IsRecognized = false
            };
        }
    }

    private static BackupResult RecoveryResult(OppoLocalBackupLayout layout)
        => new()
        {
            Summary = DescribeLocation(
                layout.Root,
                layout.IsRecognized,
                string.Concat(UiStrings.OppoLayoutLabel(), ShardDetail(layout.Kind), layout.HasCloneDomain ? UiStrings.OppoCloneDomainMarker() : UiStrings.EmptyText()),
                UiStrings.OppoArchivesLabel(),
                layout.Archives.Count),
            Evidence = layout.Evidence,
            Items = layout.Archives
                .Select(archive => new BackupSummary(
                    Path.GetFileName(archive.Path),
                    archive.IsClone ? UiStrings.OppoCloneArchive() : UiStrings.OppoArchive(),
                    archive.Path))
                .ToArray(),
            Detail = string.Concat(
                UiStrings.ReadyForExtraction(),
                layout.PersonalDataFiles.Count > 0
                    ? string.Concat(UiStrings.OppoPersonalFilesLabel(), layout.PersonalDataFiles.Count.ToString(), UiStrings.OppoPersonalFilesClose())
                    : UiStrings.EmptyText()),
            IsRecognized = layout.IsRecognized
        };

    private static async Task<BackupResult> RecoverOppoAsync(string backupRoot, string key, string outputRoot, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // A detection failure yields an unrecognised result instead of propagating.
        OppoLocalBackupLayout detected;
        try
        {
            detected = OppoLocalBackupLayoutDetector.Detect(backupRoot);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return new BackupResult
            {
                Summary = string.Concat(UiStrings.PathLabel(), backupRoot, Environment.NewLine, UiStrings.ErrorLabel(), exception.Message, UiStrings.CloseParenthesis()),
                Detail = UiStrings.OppoDetectFailedDetail(),
                IsRecognized = false
            };
        }

        BackupResult layout = RecoveryResult(detected);
        var notes = new List<string>();
        if (detected.PersonalDataFiles.Count > 0)
            notes.Add(string.Concat(UiStrings.OppoPersonalDataLabel(), detected.PersonalDataFiles.Count.ToString(), UiStrings.OppoPersonalDataClose()));
        if (detected.HasCloneDomain)
            notes.Add(UiStrings.OppoCloneDomainNote());
        // Returns before outputRoot is created, so nothing is written when there is nothing to
        // extract.
        if (detected.Archives.Count == 0)
        {
            notes.Add(UiStrings.OppoNoArchivesNote());
            return layout with { Notes = notes, Detail = UiStrings.OppoNoArchives() };
        }

        Directory.CreateDirectory(outputRoot);
        string workRoot = Path.Combine(outputRoot, UiStrings.OppoWorkPrefix() + ShortId());
        try
        {
            progress?.Report(UiStrings.OppoExtracting());
            OppoBackupExtractionResult extraction = await OppoLocalBackupExtractor.ExtractAsync(backupRoot, workRoot, cancellationToken).ConfigureAwait(false);
            notes.Add(string.Concat(
                UiStrings.OppoFormatLabel(),
                ShardDetail(extraction.DetectedFormat),
                UiStrings.OppoDetectedLayoutLabel(),
                ShardDetail(extraction.DetectedLayout),
                UiStrings.OppoFilesLabel(),
                extraction.Files.Count.ToString(),
                UiStrings.SizeLabel(),
                FormatSize(extraction.TotalBytes),
                UiStrings.SentenceEnd()));
            if (extraction.BlockedTraversalEntries > 0)
                notes.Add(string.Concat(UiStrings.BlockedEntriesLabel(), extraction.BlockedTraversalEntries.ToString(), UiStrings.BlockedEntriesClose()));
            if (extraction.HasCloneDomain)
                notes.Add(UiStrings.OppoCloneExtractedNote());
            notes.Add(string.Concat(
                UiStrings.WeChatDatabasesLabel(),
                extraction.FoundWeChatDatabases.Count.ToString(),
                UiStrings.CountSuffix(),
                extraction.FoundWeChatDatabases.Count > 0
                    ? string.Concat(
                        UiStrings.OpenParenthesis(),
                        string.Join(UiStrings.NameSeparator(), extraction.FoundWeChatDatabases.Take(5).Select(database => Path.GetFileName(database))),
                        UiStrings.CloseParenthesis())
                    : UiStrings.EmptyText(),
                UiStrings.SentenceEnd()));
            if (extraction.FoundPersonalDataFiles.Count > 0)
                notes.Add(string.Concat(UiStrings.PersonalDataFoundLabel(), extraction.FoundPersonalDataFiles.Count.ToString(), UiStrings.PersonalDataFoundClose()));
            notes.AddRange(extraction.Notes);

            ExtractionSummary scan = await ScanSqliteShardsAsync(workRoot, outputRoot, UiStrings.OppoShardStem(), progress, cancellationToken).ConfigureAwait(false);
            notes.AddRange(scan.Notes);
            return layout with
            {
                Items = layout.Items.Concat(scan.Files).ToArray(),
                Artifacts = scan.Messages,
                Notes = notes,
                Detail = FormatScanSummary(scan)
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (OppoBackupExtractionException exception)
        {
            notes.Add(UiStrings.OppoExtractionFailedNote() + exception.Message);
            // Encrypted and unsupported archives each add a specific hint after the general
            // failure note.
            if (exception.Issue == OppoBackupExtractionIssue.EncryptedArchive)
                notes.Add(UiStrings.OppoIssueNote1());
            if (exception.Issue == OppoBackupExtractionIssue.UnsupportedArchive)
                notes.Add(UiStrings.OppoIssueNote2());
            return layout with { Notes = notes, Detail = UiStrings.OppoExtractionFailed() };
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            notes.Add(UiStrings.OppoExtractionFailedNote() + exception.Message);
            return layout with { Notes = notes, Detail = UiStrings.OppoExtractionFailed() };
        }
    }

    private static async Task<ExtractionSummary> ScanSqliteShardsAsync(string root, string outputRoot, string stem, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var files = new List<BackupSummary>();
        var messages = new List<BackupDetails>();
        var notes = new List<string>();
        // Ordinal set of record hashes shared by every database under this root. The first
        // database in sorted path order keeps a record, and later copies are only counted. Each
        // call starts a fresh set, so Samsung and Vivo files scanned in separate calls are not
        // deduplicated against each other.
        var seenRecords = new HashSet<string>(StringComparer.Ordinal);
        int scanned = 0;
        int skipped = 0;
        int duplicates = 0;
        bool truncated = false;
        IReadOnlyList<string> paths = FindFiles(root, IsSqliteCandidate, MaximumSqliteScanFiles);
        string preparedRoot = Path.Combine(outputRoot, stem + UiStrings.PreparedFolderSuffix());
        string decryptedRoot = Path.Combine(outputRoot, stem + UiStrings.DecryptedFolderSuffix());
        int index = 0;
        foreach (string path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            progress?.Report($"{UiStrings.DatabaseScanLabel()}{index}{UiStrings.ProgressSeparator()}{paths.Count}{UiStrings.Colon()}" + Path.GetFileName(path));
            // The relative path with forward slashes is the display name. It stays distinct for
            // same-named databases in different folders, which Path.GetFileName would not.
            string relative = Path.GetRelativePath(root, path).Replace('\\', '/');

            SqliteShardPreparation preparation;
            try
            {
                // index is the 1-based position in the sorted path list. It is the same for the
                // same set of files on a rerun.
                preparation = await SqliteShardPreparer.PrepareAsync(path, preparedRoot, decryptedRoot, index, null, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                skipped++;
                notes.Add(relative + UiStrings.PrepareFailedSeparator() + exception.Message);
                continue;
            }

            // The file is listed before the plaintext check. The Files list therefore includes
            // databases that were skipped, with their crypto state shown.
            files.Add(new BackupSummary(relative, CryptoStateText(preparation.State), ShardDetail(preparation)));
            // Without plaintext the database is counted as skipped and not scanned. Only
            // PartialDecryption adds a note; other states are visible only through the file item.
            if (!preparation.HasPlaintext)
            {
                skipped++;
                if (preparation.State == SqliteShardCryptoState.PartialDecryption)
                    notes.Add(relative + UiStrings.PartialDecryptionNote());
                continue;
            }

            SqliteDeletedRecordReport report;
            try
            {
                report = SqliteDeletedRecordScanner.Scan(preparation.PreparedPath, null);
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                skipped++;
                notes.Add(relative + UiStrings.ScanFailedSeparator() + exception.Message);
                continue;
            }

            // A database counts as scanned once Scan returns, even when the report did not
            // succeed. Candidates from an incomplete report are still kept.
            scanned++;
            if (!report.Succeeded)
                notes.Add(relative + UiStrings.ScanIncompleteSeparator() + (report.FailureReason ?? UiStrings.UnknownReason()) + UiStrings.SentenceEnd());
            if (report.TruncatedByBudget)
                truncated = true;
            // The scanner's own in-database duplicate count is added to the same total as the
            // cross-database repeats below.
            duplicates += report.DuplicateCount;
            foreach (SqliteDeletedRecordCandidate candidate in report.Candidates)
            {
                // HashSet.Add returns false for a hash already seen. The message is then dropped
                // and counted as a duplicate, never listed twice.
                if (!seenRecords.Add(candidate.RecordSha256))
                {
                    duplicates++;
                }
                else
                {
                    messages.Add(new BackupDetails(
                        relative,
                        candidate.TableName,
                        SourceText(candidate.Source),
                        UiStrings.DeletedRecordTime(),
                        UiStrings.NotDetermined(),
                        candidate.Preview ?? UiStrings.NoPreview()));
                }
            }
        }

        // The empty-result note goes after the loop, and the scope note is always the last note.
        if (paths.Count == 0)
            notes.Add(UiStrings.NoDatabasesFound());
        notes.Add(UiStrings.ScanScopeNote());
        // Positional order matters here. scanned goes to ScannedCount, skipped to
        // IntraDuplicateCount, duplicates to CrossDuplicateCount. Reordering these arguments
        // silently changes what the summary line reports.
        return new ExtractionSummary(files, messages, notes, scanned, skipped, duplicates, truncated);
    }

    private static IReadOnlyList<string> FindSamsungFiles(string path)
    {
        if (File.Exists(path))
            return IsSamsungFile(Path.GetFileName(path)) ? new[] { path } : Array.Empty<string>();
        return FindFiles(path, IsSamsungFile, MaximumBackupScanFiles);
    }

    private static bool IsSamsungFile(string name)
        => name.EndsWith(UiStrings.SamsungFileSuffixA(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.SamsungFileSuffixB(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.SamsungFileSuffixC(), StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> FindVivoFiles(string path)
    {
        if (File.Exists(path))
            return IsVivoFile(Path.GetFileName(path)) ? new[] { path } : Array.Empty<string>();
        return FindFiles(path, IsVivoFile, MaximumBackupScanFiles);
    }

    private static bool IsVivoFile(string name)
        => name.StartsWith(UiStrings.VivoFilePrefix(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.VivoFileSuffixA(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.VivoFileSuffixB(), StringComparison.OrdinalIgnoreCase);

    private static bool IsSqliteCandidate(string name)
        => name.EndsWith(UiStrings.SqliteFileSuffixA(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.SqliteFileSuffixB(), StringComparison.OrdinalIgnoreCase) ||
           name.EndsWith(UiStrings.SqliteFileSuffixC(), StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> FindFiles(string root, Func<string, bool> predicate, int limit = MaximumBackupScanFiles)
    {
        var found = new List<string>();
        // A missing root, or a path naming a file, yields an empty list rather than an exception.
        if (!Directory.Exists(root))
            return found;

        // Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack.
        // When the limit cuts the walk short, which files are kept depends on this traversal
        // order, not on name order.
        var pending = new Stack<(string Directory, int Depth)>();
        pending.Push((root, 0));
        // The limit is checked per directory here and per file below, so the list never exceeds
        // limit entries.
        while (pending.Count > 0 && found.Count < limit)
        {
            (string directory, int depth) = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFiles(directory);
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // An unreadable directory is skipped together with everything below it; no error
                // is reported.
                continue;
            }

            foreach (string file in entries)
            {
                if (found.Count >= limit)
                    break;
                if (predicate(Path.GetFileName(file)))
                    found.Add(file);
            }

            // The root is depth 0, so files are collected from the root and up to six levels below
            // it. Directories at depth 6 are read but not descended.
            if (depth < MaximumScanDepth)
            {
                IEnumerable<string> children;
                try
                {
                    children = Directory.EnumerateDirectories(directory);
                }
                catch (Exception exception) when (IsRecoverable(exception))
                {
                    // If subdirectories cannot be listed, the files already taken from this
                    // directory are kept; only the subtree is lost.
                    continue;
                }

                foreach (string child in children)
                {
                    try
                    {
                        // Junctions and symbolic links are not followed, so the walk cannot loop
                        // or leave the root through them. The root itself is entered even if it is
                        // a reparse point.
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch (Exception exception) when (IsRecoverable(exception))
                    {
                        continue;
                    }
                    pending.Push((child, depth + 1));
                }
            }
        }

        // Ordinal sort gives a stable order, so progress numbering and stems match across runs on
        // the same files.
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    /// <summary>
    /// Expected file, format and crypto failures that become notes. Anything else propagates to the
    /// caller, including OperationCanceledException, null references and out-of-memory.
    /// ArgumentException also covers its null and out-of-range subclasses.
    /// </summary>
    private static bool IsRecoverable(Exception exception)
        => exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or CryptographicException
            or System.Xml.XmlException
            or ArgumentException
            or NotSupportedException;

    private static string FormatScanSummary(ExtractionSummary summary)
        => FormatScanSummary(summary.ScannedCount, summary.IntraDuplicateCount, summary.Messages.Count, summary.CrossDuplicateCount, summary.TruncatedByBudget);

    private static string FormatScanSummary(int scanned, int skipped, int messages, int duplicates, bool truncated)
    {
        string counts = $"{UiStrings.ScanSummaryLabel()}{scanned}{UiStrings.SkippedLabel()}{skipped}{UiStrings.ScanSummarySeparator()}{UiStrings.ScanMessagesLabel()}{messages}{UiStrings.ScanMessagesClose()}";
        string duplicateText = duplicates <= 0
            ? UiStrings.EmptyText()
            : $"{UiStrings.ScanDuplicatesLabel()}{duplicates}{UiStrings.CrossDuplicatesClose()}";
        return counts + duplicateText + (truncated ? UiStrings.TruncatedByBudgetNote() : UiStrings.SentenceEnd());
    }

    private static string ShardDetail(SqliteShardPreparation preparation)
        => preparation.State switch
        {
            SqliteShardCryptoState.Plaintext => UiStrings.PlaintextDetail(),
            SqliteShardCryptoState.Encrypted => UiStrings.ImportedProfile() + preparation.ProfileName + UiStrings.CloseParenthesis(),
            SqliteShardCryptoState.PartialDecryption => preparation.FailureReason ?? UiStrings.IncompleteDecryptedFile(),
            SqliteShardCryptoState.UnsupportedProfile => preparation.FailureReason ?? UiStrings.UnsupportedProfile(),
            _ => preparation.FailureReason ?? UiStrings.FileNotReadable()
        };

    private static string ShardDetail(SamsungDataFormat format)
        => format switch
        {
            SamsungDataFormat.NormalV4 => UiStrings.SamsungNormalV4(),
            SamsungDataFormat.SpareV5 => UiStrings.SamsungSpareV5(),
            SamsungDataFormat.PlaintextZip => UiStrings.SamsungPlaintextZip(),
            SamsungDataFormat.UnencryptedTar => UiStrings.SamsungUnencryptedTar(),
            _ => UiStrings.UnknownFormat()
        };

    private static string ShardDetail(VivoInnerFormat format)
        => format switch
        {
            VivoInnerFormat.SpareV10 => UiStrings.VivoSpareV10(),
            VivoInnerFormat.VbkEncryptedTar => UiStrings.VivoVbkEncryptedTar(),
            VivoInnerFormat.RawTar => UiStrings.VivoRawTar(),
            _ => UiStrings.VivoUnknown()
        };

    private static string ShardDetail(OppoLocalBackupLayoutKind layout)
        => layout switch
        {
            OppoLocalBackupLayoutKind.BakOnly => UiStrings.OppoBakOnly(),
            OppoLocalBackupLayoutKind.AndroidBakOnly => UiStrings.OppoAndroidBakOnly(),
            OppoLocalBackupLayoutKind.Partitioned => UiStrings.OppoPartitioned(),
            OppoLocalBackupLayoutKind.BakOnlyClone => UiStrings.OppoBakOnlyClone(),
            _ => UiStrings.OppoUnknown()
        };

    private static string ShardDetail(OppoBackupArchiveFormat format)
        => format switch
        {
            OppoBackupArchiveFormat.PaxTar => UiStrings.OppoPaxTar(),
            OppoBackupArchiveFormat.UstarTar => UiStrings.OppoUstarTar(),
            OppoBackupArchiveFormat.GnuTar => UiStrings.OppoGnuTar(),
            OppoBackupArchiveFormat.Zip => UiStrings.SamsungNormalV4(),
            _ => UiStrings.UnknownFormat()
        };

    /// <summary>
    /// Compares whole path segments, case-insensitively, not substrings. Relative paths are
    /// resolved against the current directory first.
    /// </summary>
    private static bool PathHasSegment(string path, string segment)
        => Path.GetFullPath(path)
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.None)
            .Any(part => part.Equals(segment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Eight characters of a new GUID keep folder names short. Uniqueness is not checked, only made
    /// unlikely.
    /// </summary>
    private static string ShortId()
        => Guid.NewGuid().ToString(UiStrings.GuidFormat()).Substring(0, 8);

    /// <summary>
    /// Binary thresholds, formatted with invariant culture so the decimal point does not depend on
    /// locale. For example, 1536 bytes gives 1536 / 1024 = 1.5 with the kilobyte suffix, and
    /// 1048575 bytes still shows as kilobytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1073741824L)
            return (bytes / 1073741824d).ToString(UiStrings.SizeFormat(), CultureInfo.InvariantCulture) + UiStrings.Gigabytes();
        if (bytes >= 1048576L)
            return (bytes / 1048576d).ToString(UiStrings.SizeFormat(), CultureInfo.InvariantCulture) + UiStrings.Megabytes();
        if (bytes >= 1024L)
            return (bytes / 1024d).ToString(UiStrings.SizeFormat(), CultureInfo.InvariantCulture) + UiStrings.Kilobytes();
        return bytes.ToString(CultureInfo.InvariantCulture) + UiStrings.Bytes();
    }

    /// <summary>
    /// Three lines: the path, recognition with its detail in parentheses, and a labelled count.
    /// </summary>
    private static string DescribeLocation(string root, bool recognized, string detail, string countLabel, int count)
        => string.Concat(
            UiStrings.PathLabel(),
            root,
            Environment.NewLine,
            $"{UiStrings.RecognizedLabel()}{(recognized ? UiStrings.Yes() : UiStrings.No())}{UiStrings.OpenParenthesis()}{detail}{UiStrings.CloseParenthesis()}",
            Environment.NewLine,
            $"{countLabel}{UiStrings.Colon()}{count}{UiStrings.CountSuffix()}");

    /// <summary>
    /// Unknown states fall back to the not-readable text, matching ShardDetail.
    /// </summary>
    private static string CryptoStateText(SqliteShardCryptoState state)
        => state switch
        {
            SqliteShardCryptoState.Plaintext => UiStrings.PlaintextState(),
            SqliteShardCryptoState.Encrypted => UiStrings.DecryptedState(),
            SqliteShardCryptoState.PartialDecryption => UiStrings.IncompleteDecryptedFile(),
            SqliteShardCryptoState.UnsupportedProfile => UiStrings.UnsupportedState(),
            _ => UiStrings.FileNotReadable()
        };

    /// <summary>
    /// Unknown enum values fall back to their enum name rather than throwing.
    /// </summary>
    private static string SourceText(MessageCarveSource source)
        => source switch
        {
            MessageCarveSource.Freeblock => UiStrings.FreeblockSource(),
            MessageCarveSource.Freelist => UiStrings.FreelistSource(),
            MessageCarveSource.Allocated => UiStrings.AllocatedSource(),
            _ => source.ToString()
        };

    internal static string FormatOptionalUnixSeconds(long? value)
    {
        // These are the exact second bounds FromUnixTimeSeconds accepts, so the call cannot throw.
        // Unlike FormatUnixMilliseconds, zero and negative values are formatted as real times.
        // Only null and out-of-range values give UnknownTime.
        if (value.HasValue && value.Value >= -62135596800L && value.Value <= 253402300799L)
        {
            return DateTimeOffset.FromUnixTimeSeconds(value.Value)
                .ToLocalTime()
                .ToString(UiStrings.TimestampFormat(), CultureInfo.InvariantCulture);
        }
        return UiStrings.UnknownTime();
    }

    /// <summary>
    /// Static readonly fields are initialised in textual order. The provider factories read only
    /// constants and UiStrings here. If one of them is changed to read a static field declared
    /// below this line, it will see null or default.
    /// </summary>
    private static readonly IReadOnlyList<BackupProvider> AllProviders = new[] { WeChat(), Douyin(), Huawei(), Samsung(), Vivo(), Oppo() };

    internal static string FormatYesNo(bool value)
        => value ? UiStrings.YesMark() : UiStrings.NoMark();

    /// <summary>
    /// Positional record filled by ScanSqliteShardsAsync. Its fifth value is the count of skipped
    /// databases, not duplicates. That count lands in IntraDuplicateCount, and FormatScanSummary
    /// and the per-file loops treat it as "skipped". CrossDuplicateCount holds both the scanner's
    /// own DuplicateCount and the repeats caught by RecordSha256.
    /// </summary>
    private sealed record ExtractionSummary(
        IReadOnlyList<BackupSummary> Files,
        IReadOnlyList<BackupDetails> Messages,
        IReadOnlyList<string> Notes,
        int ScannedCount,
        int IntraDuplicateCount,
        int CrossDuplicateCount,
        bool TruncatedByBudget);
}
