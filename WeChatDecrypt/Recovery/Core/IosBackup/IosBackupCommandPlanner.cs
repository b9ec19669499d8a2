/*
 * Maps backup-tool failure output to one entry of a fixed diagnostic table, builds the argument
 * lists for the encryption query and for a backup run, and chooses between incremental and full
 * backup by checking the disk for a complete earlier backup. DiagnoseBackupError first looks for a
 * recognised failure line that forces a diagnosis, then scans the ordered marker table.
 * ValidateUdid runs before every argument list is built, and PlanBackup calls HasCompleteBackup on
 * the device folder under the output root. IosBackupEncryption reads Manifest.plist into an
 * IosBackupEncryptionProbe without decrypting anything, and uses IosBackupDecryptor's static
 * checks for the key shape and Manifest.db readability.
 */
using System.Text.RegularExpressions;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// 把 <c>idevicebackup2</c> 的失败文本翻译成一张确切的除错单，
/// 也负责备份命令的参数拼装与增量可续备份的判定。
/// 全部是纯静态、确定性函数，这里不开进程。
/// </summary>
public static class IosBackupCommandPlanner
{
    // 判定完整备份时要求存在且非空的三份落盘物。
    private static readonly string[] CompleteBackupFileNames =
    {
        IosBackupLayout.ManifestDatabaseFileName,
        IosBackupLayout.ManifestPlistFileName,
        IosBackupLayout.StatusPlistFileName,
    };

    // udid 会原样拼进子进程参数表，这里先收窄字符集与长度。
    private static readonly Regex UdidPattern = new(
        @"^[0-9A-Fa-f-]{8,80}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 诊断表：按顺序逐条比对输出文本，先命中者胜。
    private static readonly (IosBackupErrorDiagnostic Diagnostic, string[] Markers)[] KnownDiagnostics =
    {
        (new IosBackupErrorDiagnostic("passcode-required", "设备需要先输入解锁码，再进入初始化", "请在设备上输入解锁密码"),
            new[] { "Please enter your passcode", "passcode" }),
        (new IosBackupErrorDiagnostic("backup-encryption-required", "需先启用本机加密备份", "请先在 iTunes 中启用"),
            new[] { "备份加密", "Please turn on backup encryption" }),
        (new IosBackupErrorDiagnostic("keybag-unavailable", "钥匙串材料不可用", "密钥库不可用"),
            new[] { "Backup key bag", "keybag", "diagnostic-03-marker-3", "diagnostic-03-marker-4", "diagnostic-03-marker-5" }),
        (new IosBackupErrorDiagnostic("full-disk-keybag-mismatch", "钥匙串的锁类别与整盘备份方式不匹配", "Full Disk operations"),
            new[] { "磁盘满载", "diagnostic-04-marker-2", "diagnostic-04-marker-3", "diagnostic-04-marker-4", "diagnostic-04-marker-5" }),
        (new IosBackupErrorDiagnostic("disk-space-insufficient", "设备磁盘空间不足", "The selected full backup requires"),
            new[] { "requires more free space", "not enough free space", "diagnostic-05-marker-3", "diagnostic-05-marker-4" }),
        (new IosBackupErrorDiagnostic("backup-not-enabled", "Backup is not enabled", "尚未开启当前设备的备份"),
            new[] { "备份功能未开启" }),
        (new IosBackupErrorDiagnostic("pairing-not-trusted", "会话配对", "配对"),
            new[] { "SessionStart", "Pair your device" }),
        (new IosBackupErrorDiagnostic("device-disconnected", "未捕获设备信号", "信号丢失"),
            new[] { "Device signaled error", "重新插拔连接线" }),
        (new IosBackupErrorDiagnostic("device-locked", "请输入密码以解锁", "password"),
            new[] { "当前 iPhone 锁定" }),
        (new IosBackupErrorDiagnostic("device-in-use", "正在使用中", "设备被其他进程占用"),
            new[] { "是否授权此次访问", "diagnostic-10-marker-2", "diagnostic-10-marker-3" }),
        (new IosBackupErrorDiagnostic("connection-not-enabled", "发起该请求的连接失效", "发送备份清单失败"),
            new[] { "Please make sure your iPhone is plugged in correctly", "diagnostic-11-marker-2", "diagnostic-11-marker-3" }),
        (new IosBackupErrorDiagnostic("diagnostic-12", "diagnostic-12-title", "diagnostic-12-hint"),
            new[] { "diagnostic-12-marker-1", "diagnostic-12-marker-2", "diagnostic-12-marker-3" }),
        (new IosBackupErrorDiagnostic("diagnostic-13", "diagnostic-13-title", "diagnostic-13-hint"),
            new[] { "diagnostic-13-marker-1", "diagnostic-13-marker-2" }),
        (new IosBackupErrorDiagnostic("diagnostic-14", "diagnostic-14-title", "diagnostic-14-hint"),
            new[] { "diagnostic-14-marker-1", "diagnostic-14-marker-2", "diagnostic-14-marker-3", "diagnostic-14-marker-4" }),
        (new IosBackupErrorDiagnostic("diagnostic-15", "diagnostic-15-title", "diagnostic-15-hint"),
            new[] { "diagnostic-15-marker-1", "diagnostic-15-marker-2", "diagnostic-15-marker-3" }),
        (new IosBackupErrorDiagnostic("diagnostic-16", "diagnostic-16-title", "diagnostic-16-hint"),
            new[] { "diagnostic-16-marker-1", "diagnostic-16-marker-2", "diagnostic-16-marker-3", "diagnostic-16-marker-4" }),
        (new IosBackupErrorDiagnostic("diagnostic-17", "diagnostic-17-title", "diagnostic-17-hint"),
            new[] { "diagnostic-17-marker-1", "diagnostic-17-marker-2", "diagnostic-17-marker-3" }),
        (new IosBackupErrorDiagnostic("diagnostic-18", "diagnostic-18-title", "diagnostic-18-hint"),
            new[] { "diagnostic-18-marker-1", "diagnostic-18-marker-2", "diagnostic-18-marker-3", "diagnostic-18-marker-4" }),
    };

    // 从合并后的 stderr 与 stdout 里找出失败类型。
    private static readonly Regex BackupFailLineRegex = new(
        @"^\s*(?<kind>Backup Failed|Backup failed|Backup Password Required)[ \t]*\.?[ \t]*$|ERROR:\s*(?<kind>Could not start backup procedure\.|StartService failed!|Could not receive from mobilebackup2!)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public const string WillEncryptKey = "WillEncrypt";

    /// 把一次备份失败归到已知诊断型；没命中就回 <c>null</c>，由调用方退回原始文本呈现。
    public static IosBackupErrorDiagnostic? DiagnoseBackupError(string? stdout, string? stderr, int exitCode)
    {
        // Stderr comes first, with a newline between the two streams, so a failure line in stderr
        // is found before one in stdout and the last line of one stream cannot run into the first
        // line of the other. A null stream counts as empty.
        string combined = (stderr ?? string.Empty) + "\n" + (stdout ?? string.Empty);
        // Both regex alternatives fill the same "kind" group, and Match returns the earliest hit
        // in the combined text. With no hit, the group value is empty and falls to the default arm
        // below. The regex ignores case but the switch arms compare exactly, so "BACKUP FAILED" is
        // captured yet still goes on to the marker scan.
        string? line = BackupFailLineRegex.Match(combined).Groups["kind"].Value;

        // A recognised failure line overrides marker scanning. "StartService failed!" is captured
        // by the regex but has no arm here, so it also goes on to the marker scan.
        string? forcedDiagnostic = line switch
        {
            "Backup Failed" => "keybag-unavailable",
            "Backup Password Required" => "passcode-required",
            "Backup failed" => "full-disk-keybag-mismatch",
            "Could not start backup procedure." or "Could not receive from mobilebackup2!" => "backup-encryption-required",
            _ => null,
        };

        if (forcedDiagnostic is not null)
        {
            // Every forced code appears in KnownDiagnostics, so First finds its entry and returns
            // the shared instance from the table.
            return KnownDiagnostics.First(entry => entry.Diagnostic.Code == forcedDiagnostic).Diagnostic;
        }

        // Table order settles overlaps. For example, "Device signaled error: enter passcode"
        // contains "passcode" from the first entry, so passcode-required wins over
        // device-disconnected.
        foreach (var entry in KnownDiagnostics)
        {
            // A single marker found as a case-insensitive substring anywhere in the combined text
            // is enough.
            if (entry.Markers.Any(marker => combined.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            {
                return entry.Diagnostic;
            }
        }

        // Returned when neither a failure line nor any marker matched.
        return null;
    }

    /// 拼出查询设备是否已启用备份加密的参数表。
    public static IReadOnlyList<string> BuildBackupEncryptionQueryArgs(string udid)
    {
        // An invalid udid throws ArgumentException here, before any argument is assembled. The
        // trimmed form is what goes into the list.
        string normalizedUdid = ValidateUdid(udid);

        // The order is fixed: the udid flag and its value, then the query flag with the encryption
        // query, then the key flag with the key name.
        return
        [
            IosBackupLayout.CommandUdidFlag,
            normalizedUdid,
            IosBackupLayout.CommandQueryFlag,
            IosBackupLayout.WillEncryptEncryptionQuery,
            IosBackupLayout.CommandKeyFlag,
            IosBackupLayout.WillEncryptQueryKey,
        ];
    }

    /// 把加密查询的 stdout 翻成布尔；其余形状一律回 <c>null</c>。
    public static bool? ParseWillEncryptOutput(string? stdout)
    {
        // Trimming removes the trailing newline the tool prints, so the marker followed by "\n"
        // still matches. Letter case is ignored.
        string normalized = (stdout ?? string.Empty).Trim();
        if (string.Equals(normalized, IosBackupDefaults.WillEncryptMarker, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(normalized, IosBackupDefaults.WillNotEncryptMarker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any other output, such as several lines or an error message, yields null, so callers can
        // tell "unknown" apart from "will not encrypt".
        return null;
    }

    /// 决定这一轮备份是增量续传还是从零做全备：工作目录里已有完整备份集且调用方允许增量时才续传。
    public static IosBackupPlan PlanBackup(string udid, string outputRoot, bool preferIncremental)
    {
        // The udid is checked before outputRoot, so a call with both invalid reports the udid.
        string normalizedUdid = ValidateUdid(udid);

        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("备份输出目录不能为空。", nameof(outputRoot));
        }

        // The seed is looked for in outputRoot/udid. The argument list below passes outputRoot
        // itself, not that subfolder.
        bool hasSeed = HasCompleteBackup(Path.Combine(outputRoot, normalizedUdid));
        // Both conditions are required. If preferIncremental is false, or no complete seed exists,
        // control falls through to the full plan.
        if (preferIncremental && hasSeed)
        {
            return new IosBackupPlan
            {
                Mode = IosBackupMode.Incremental,
                Arguments =
                [
                    IosBackupLayout.CommandUdidFlag,
                    normalizedUdid,
                    IosBackupLayout.CommandSourceFlag,
                    outputRoot,
                ],
                Reason = "工作目录已有完整备份集，按增量续传减少设备侧操作。",
            };
        }

        // The reason text records which of the two cases led to a full backup.
        string fallbackReason = preferIncremental
            ? "未发现可复用的完整备份集，退回全量备份。"
            : "调用方选择全量备份。";
        // The full plan differs from the incremental one only by CommandPartFlag, inserted between
        // the source flag and outputRoot.
        return new IosBackupPlan
        {
            Mode = IosBackupMode.Full,
            Arguments =
            [
                IosBackupLayout.CommandUdidFlag,
                normalizedUdid,
                IosBackupLayout.CommandSourceFlag,
                IosBackupLayout.CommandPartFlag,
                outputRoot,
            ],
            Reason = fallbackReason,
        };
    }

    /// 判备份工作目录里是否已有一次完整备份的三份落盘物（<c>Manifest.db</c>、<c>Manifest.plist</c>、
    /// <c>Status.plist</c> 都在且非空）。
    public static bool HasCompleteBackup(string backupDirectory)
    {
        // A blank path is reported as "no complete backup" instead of throwing.
        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            return false;
        }

        try
        {
            // All three files must pass. The first missing or empty one ends the check with false.
            foreach (string fileName in CompleteBackupFileNames)
            {
                string path = Path.Combine(backupDirectory, fileName);
                if (!File.Exists(path))
                {
                    return false;
                }

                // A zero-length file counts as missing, so an empty Status.plist alone makes the
                // backup incomplete.
                if (new FileInfo(path).Length <= 0)
                {
                    return false;
                }
            }

            // Reached only after all three files exist and are non-empty.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // 权限不够或路径形态不合法时，统一按“没有完整备份”处理。
            return false;
        }
    }

    /// <summary>完整备份必须具备的文件名清单（副本）。</summary>
    public static IReadOnlyList<string> RequiredCompleteBackupFileNames => CompleteBackupFileNames.ToArray();

    /// 按 UDID 的字符集与长度校验输入，避免把畸形文本喂给子进程参数表。
    public static string ValidateUdid(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("设备标识符不能为空。", nameof(udid));
        }

        // The trimmed value is both checked and returned, so callers must use the return value.
        // For example, " 00008030-001A2B3C " becomes "00008030-001A2B3C", which is 17 characters
        // and passes.
        string normalized = udid.Trim();
        // Only hex digits and hyphens, 8 to 80 characters, are accepted. Spaces, quotes and
        // option-like text such as a leading "--x" therefore fail.
        if (!UdidPattern.IsMatch(normalized))
        {
            throw new ArgumentException("设备标识符只允许十六进制与连字符，且长度在 8–80 之间。", nameof(udid));
        }

        return normalized;
    }
}

/// <summary>一份 <c>Manifest.plist</c> 的加密探针结果：不含任何密钥材料，只给出
/// 是否加密、是否带密钥袋、是否带可用的 manifest 密钥，以及发现的问题。</summary>
public sealed class IosBackupEncryptionProbe
{
    /// <summary>
    /// The setters are internal, so only this assembly's probe fills in the result and callers can
    /// only read it.
    /// </summary>
    public bool ManifestPlistPresent { get; internal set; }

    public bool IsEncrypted { get; internal set; }

    public bool HasKeyBag { get; internal set; }

    public bool HasManifestKey { get; internal set; }

    /// <summary>
    /// Null means no problem was found. That includes an unencrypted backup and a missing
    /// Manifest.plist.
    /// </summary>
    public string? Problem { get; internal set; }
}

/// <summary>backup 目录的本地加密探针：只读 <c>Manifest.plist</c>，不做解密动作。</summary>
public static class IosBackupEncryption
{
    public const string ManifestPlistFileName = "Manifest.plist";

    /// <summary>读一份已落盘的 <c>Manifest.plist</c> 并给出探针结果；
    /// 解析失败一律翻成 <see cref="IosBackupEncryptionProbe.Problem"/>，从不抛。</summary>
    public static IosBackupEncryptionProbe Probe(string backupDirectory)
    {
        var result = new IosBackupEncryptionProbe();
        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            result.Problem = IosBackupNames.ParameterErrorText;
            return result;
        }

        string manifestPlistPath = Path.Combine(backupDirectory, IosBackupLayout.ManifestPlistFileName);
        // If Manifest.plist is missing, every flag stays false and Problem stays null.
        // ManifestPlistPresent is the only way to tell this case from an unencrypted backup.
        if (!File.Exists(manifestPlistPath))
        {
            return result;
        }

        result.ManifestPlistPresent = true;

        try
        {
            PlistValue root = PlistReader.Parse(File.ReadAllBytes(manifestPlistPath));
            if (root.Kind != PlistKind.Dictionary)
            {
                result.Problem = "Manifest.plist 根不是二进制字典。";
                return result;
            }

            // Each flag requires the right plist kind. A string "true" under the encryption key
            // counts as not encrypted, and a zero-length data value counts as no key bag.
            result.IsEncrypted = root.TryGet(IosBackupLayout.ManifestIsEncryptedPlistKey, out PlistValue? isEncrypted)
                && isEncrypted.Kind == PlistKind.Boolean && isEncrypted.AsBoolean();
            result.HasKeyBag = root.TryGet(IosBackupLayout.ManifestBackupKeyBagPlistKey, out PlistValue? keyBag)
                && keyBag.Kind == PlistKind.Data && keyBag.AsData().Length != 0;
            // Presence and usability are tracked separately, so a wrongly shaped key can be told
            // apart from an absent one.
            bool manifestKeyPresent = root.TryGet(IosBackupLayout.ManifestKeyPlistKey, out PlistValue? manifestKey);
            bool manifestKeyUsable = manifestKeyPresent && IosBackupDecryptor.IsWrappedKeyBlob(manifestKey!);
            result.HasManifestKey = manifestKeyUsable;

            // The problems are checked in this order and only the first that applies is recorded.
            // An unencrypted backup never gets a Problem here.
            if (result.IsEncrypted && !result.HasKeyBag)
            {
                result.Problem = IosBackupNames.ManifestLacksBackupKeyBagProblem;
            }
            else if (result.IsEncrypted && manifestKeyPresent && !manifestKeyUsable)
            {
                result.Problem = IosBackupNames.ManifestKeyValueIsImplausibleProblem;
            }
            else if (result.IsEncrypted && !manifestKeyPresent
                && !IosBackupDecryptor.VerifyManifestDatabase(Path.Combine(backupDirectory, IosBackupLayout.ManifestDatabaseFileName)))
            {
                // With no manifest key, Manifest.db should already be plain SQLite. The check
                // copies it into a temporary folder and opens the copy there, so this branch does
                // disk I/O.
                result.Problem = IosBackupNames.ManifestDatabaseIsNotBinaryPlistProblem;
            }
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            // Read and parse failures become Problem text with the exception message appended,
            // rather than propagating to the caller.
            result.Problem = IosBackupNames.ManifestPlistUnreadableProblemPrefix + ex.Message;
        }

        return result;
    }
}
