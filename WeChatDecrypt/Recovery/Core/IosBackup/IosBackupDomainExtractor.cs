/*
 * Restores chosen domains of a backup into a folder tree and records every written file in a
 * sorted JSON Lines manifest. InspectDomains only counts files and directories per domain in the
 * manifest database. ExtractDomains reads all rows once, then sends each row through a fixed chain
 * of checks (domain name, flags, path shape, filter, containment, reparse points) before it
 * creates a directory or copies or decrypts a blob. A decryptor supplies the decrypted database
 * path and per-file decryption, and its presence selects the query that reads the attribute BLOB.
 * Rejected rows become failure entries and do not stop the run.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// 把备份里"按逻辑路径"的任意域（AppDomain-&lt;bundle&gt; / HomeDomain / MediaDomain …）原样还原成
/// 文件系统树，并同时输出一份 <b>acquisition_manifest.jsonl</b>。
/// <list type="bullet">
///   <item>每个写出的文件都在写出的字节上重新计算 SHA-256，连同大小记入清单。</item>
///   <item>域名与路径先做校验，逃出输出目录或经过重解析点的条目进 Failures，不落盘。</item>
/// </list>
/// </summary>
public static class IosBackupDomainExtractor
{
    public const string ManifestFileName = "acquisition_manifest.jsonl";

    /// <summary>Manifest.db 的 flags：1 = 文件。</summary>
    private const int ManifestFlagFile = 1;

    /// <summary>Manifest.db 的 flags：2 = 目录。</summary>
    private const int ManifestFlagDirectory = 2;

    /// <summary>
    /// 只读打开备份的 Manifest.db，按域统计文件数与目录数，结果按类别、域名排序；
    /// 备份是否加密一并返回。
    /// </summary>
    public static IosBackupDomainInspectionResult InspectDomains(
        string backupDirectory,
        IosBackupDecryptor? decryptor = null)
    {
        var result = new IosBackupDomainInspectionResult();
        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            result.ErrorMessage = Resources.Messages.aVY();
            return result;
        }

        // With a decryptor, its already decrypted database wins; otherwise the database is
        // expected directly inside the backup folder under the resource-named file.
        var manifestDatabasePath =
            decryptor?.DecryptedManifestDatabasePath
            ?? Path.Combine(backupDirectory, Resources.Messages.aav());
        if (!File.Exists(manifestDatabasePath))
        {
            result.ErrorMessage = Resources.Messages.avY() + backupDirectory;
            return result;
        }

        // A decryptor counts as proof of encryption; without one the folder is probed, so
        // IsEncrypted is set before the read and stays set whether the read succeeds or fails.
        result.IsEncrypted = decryptor is not null
            || IosBackupEncryption.Probe(backupDirectory).IsEncrypted;

        try
        {
            using var connection = OpenReadOnlyConnection(manifestDatabasePath);
            using var command = connection.CreateCommand();
            // The query text comes from resources; each result row is read as domain, file count
            // and directory count in columns 0 to 2.
            command.CommandText = Resources.Messages.avy();

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // NULLs map to an empty domain and zero counts, so a NULL-domain group still shows
                // up as an entry with an empty name.
                var domain = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                var fileCount = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                var directoryCount = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                var category = IosBackupDomainCatalog.ResolveCategory(domain);
                result.Domains.Add(new IosBackupDomainSummary
                {
                    Domain = domain,
                    Category = category,
                    DisplayName = IosBackupDomainCatalog.GetDisplayName(domain),
                    FileCount = fileCount,
                    DirectoryCount = directoryCount,
                });
                // Totals sum every returned row, before any sorting.
                result.TotalFileCount += fileCount;
                result.TotalDirectoryCount += directoryCount;
            }

            // Orders by Category's own CompareTo and, within one category, by ordinal domain name,
            // so uppercase sorts before lowercase ("Zeta" before "alpha").
            result.Domains.Sort((a, b) =>
            {
                var byCategory = a.Category.CompareTo(b.Category);
                return byCategory != 0 ? byCategory : string.CompareOrdinal(a.Domain, b.Domain);
            });
            // Success is set only after the whole read and the sort; any caught exception leaves
            // it unset.
            result.Success = true;
        }
        catch (Exception ex) when (
            ex is SqliteException
            || ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException)
        {
            // An encrypted backup opened without a decryptor gets its own message prefix; every
            // other read failure gets the general prefix.
            result.ErrorMessage = result.IsEncrypted && decryptor is null
                ? Resources.Messages.avz() + ex.Message
                : Resources.Messages.avZ() + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// 按 <paramref name="filter"/> 把匹配的域还原到输出目录，并写出清单。
    /// <paramref name="decryptor"/> 不为空时读取解密后的 Manifest.db，并逐文件解密后落盘。
    /// </summary>
    public static IosMultiDomainExtractResult ExtractDomains(
        string backupDirectory,
        string outputDirectory,
        IosBackupDomainFilter filter,
        CancellationToken cancellationToken = default,
        IosBackupDecryptor? decryptor = null)
    {
        // Only a null filter throws; every other bad input returns a result carrying ErrorMessage.
        ArgumentNullException.ThrowIfNull(filter, Resources.Messages.aWA());

        var result = new IosMultiDomainExtractResult
        {
            // 始终指向请求的输出目录
            ExtractedDirectory = outputDirectory,
        };

        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            result.ErrorMessage = Resources.Messages.aVY();
            return result;
        }

        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            result.ErrorMessage = Resources.Messages.aWa();
            return result;
        }

        var manifestDatabasePath =
            decryptor?.DecryptedManifestDatabasePath
            ?? Path.Combine(backupDirectory, Resources.Messages.aav());
        if (!File.Exists(manifestDatabasePath))
        {
            result.ErrorMessage = Resources.Messages.avY() + backupDirectory;
            return result;
        }

        // 输出根先规范化，后面所有真实文件系统路径都建立在它之下；
        // 解析不了就是输出目录本身不可用，直接失败
        string outputRoot;
        try
        {
            // The folder is created before it is normalized; trailing separators are trimmed so
            // IsUnderRootPath, which appends exactly one, builds a clean prefix ("/data/out/"
            // becomes "/data/out", checked as "/data/out/").
            Directory.CreateDirectory(outputDirectory);
            outputRoot = Path.GetFullPath(outputDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is ArgumentException
            || ex is NotSupportedException)
        {
            result.ErrorMessage = Resources.Messages.aWB() + ex.Message;
            return result;
        }

        // 一次性读出清单（读完立刻关库，枚举过程中不持 SQLite 句柄）
        IReadOnlyList<ManifestRow> rows;
        try
        {
            // The decryptor's presence selects the query that also reads the attribute BLOB needed
            // for per-file decryption.
            rows = ReadManifestFileRows(manifestDatabasePath, decryptor is not null);
        }
        catch (Exception ex) when (
            ex is SqliteException
            || ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException)
        {
            result.ErrorMessage = Resources.Messages.avZ() + ex.Message;
            return result;
        }

        var manifestLines = new List<ExtractedFile>();
        // Filled only for rows that were actually written, keyed by the raw domain with ordinal
        // comparison.
        var domainCounts = new Dictionary<string, (int FileCount, long DirectoryCount, long TotalBytes)>(StringComparer.Ordinal);

        foreach (var row in rows)
        {
            // Cancellation is checked per row and inside the copy loop; it escapes as an
            // exception, so no manifest is written for a cancelled run.
            cancellationToken.ThrowIfCancellationRequested();

            // Domain checks run before the filter, so a row with a bad domain is reported even
            // when the filter would not have selected it.
            var domainIssue = ValidateDomainName(row.Domain);
            if (domainIssue is not null)
            {
                result.Failures.Add(new IosDomainExtractFailure
                {
                    Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                    Reason = domainIssue,
                });
                continue;
            }

            var category = IosBackupDomainCatalog.ResolveCategory(row.Domain);
            if (!filter.MatchesDomain(row.Domain, category))
            {
                continue;
            }

            // Any flag other than file or directory, including 0 from a NULL column, is reported
            // only when its raw path also passes the filter.
            if (row.GetFlags() != ManifestFlagFile
                && row.GetFlags() != ManifestFlagDirectory)
            {
                // 软链接 / 设备文件 / 其他：备份里没有可安全还原的实体
                if (filter.MatchesRelativePath(row.RelativePath))
                {
                    result.Failures.Add(new IosDomainExtractFailure
                    {
                        Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                        Reason = Resources.Messages.aWb() + row.GetFlags().ToString(CultureInfo.InvariantCulture) + Resources.Messages.aWC(),
                    });
                }

                continue;
            }

            // relativePath 形态错误：绝对路径或含不安全分段
            var logicalRelative = TryGetLogicalRelativePath(row.RelativePath);
            // Null means the row was rejected; an empty list means the row names the domain root
            // itself.
            if (logicalRelative is null)
            {
                result.Failures.Add(new IosDomainExtractFailure
                {
                    Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                    Reason = Resources.Messages.aWc(),
                });
                continue;
            }

            if (row.GetFlags() == ManifestFlagFile && logicalRelative.Count == 0)
            {
                // 域根自身的 file 行：没有可写的文件名，拒绝
                result.Failures.Add(new IosDomainExtractFailure
                {
                    Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                    Reason = Resources.Messages.aWD(),
                });
                continue;
            }

            // The path filter runs after the shape checks, so malformed rows are reported even
            // when this filter would skip them.
            if (!filter.MatchesRelativePath(row.RelativePath))
            {
                continue;
            }

            // The domain becomes one folder; each logical segment is sanitized on its own and
            // segments that come out empty are dropped.
            var domainFolder = SanitizeSegmentForFileSystem(row.Domain);
            var domainRoot = Path.Combine(outputRoot, domainFolder);
            var relativeSegments = logicalRelative.Select(SanitizeSegmentForFileSystem)
                .Where(segment => segment.Length > 0)
                .ToArray();
            var relativeFsPath = string.Join(Path.DirectorySeparatorChar, relativeSegments);
            // A directory row whose relative path is empty maps to the domain folder itself.
            var destinationPath = relativeFsPath.Length == 0
                ? domainRoot
                : Path.Combine(domainRoot, relativeFsPath);

            // A lexical check after GetFullPath; a row that fails it is recorded and nothing is
            // created for it.
            if (!IsUnderRootPath(outputRoot, destinationPath))
            {
                result.Failures.Add(new IosDomainExtractFailure
                {
                    Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                    Reason = Resources.Messages.aWd(),
                });
                continue;
            }

            // Everything from the reparse check to the write sits in this try, so any
            // non-cancellation exception becomes a failure for this row alone.
            try
            {
                // 解析路径上任一已存在段是重解析点 -> 跳过该项并记录原因
                if (ResolvePathUnderRoot(outputRoot, domainFolder, relativeFsPath))
                {
                    result.Failures.Add(new IosDomainExtractFailure
                    {
                        Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                        Reason = Resources.Messages.aWE(),
                    });
                    continue;
                }

                if (row.GetFlags() == ManifestFlagDirectory)
                {
                    // Directory rows only create the folder and add to counts; they never produce
                    // a manifest line.
                    Directory.CreateDirectory(destinationPath);
                    result.TotalDirectoryCount++;
                    AddDomainCount(domainCounts, row.Domain, directoryDelta: 1);
                    continue;
                }

                // The blob lives at backup/<first two chars of FileId>/<FileId>, e.g. "ab12…" is
                // read from backup/ab/ab12…; an empty FileId resolves to the backup folder itself,
                // which the check below rejects.
                var backupBlobPath = Path.Combine(
                    backupDirectory,
                    row.FileId.Length >= 2 ? row.FileId.Substring(0, 2) : row.FileId,
                    row.FileId);
                var backupRoot = Path.GetFullPath(backupDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!IsUnderRootPath(backupRoot, backupBlobPath) || !File.Exists(backupBlobPath))
                {
                    result.Failures.Add(new IosDomainExtractFailure
                    {
                        Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                        Reason = Resources.Messages.aWe() + row.FileId,
                    });
                    continue;
                }

                // Parent folders are created here because a file's directory row may come later in
                // the list or not exist at all.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? domainRoot);

                // Both branches return the size and SHA-256 of the bytes written to the
                // destination.
                var (fileSize, sha256) = decryptor is not null
                    ? DecryptToDestinationWithHash(
                        decryptor, backupBlobPath, row.EncryptionKey,
                        destinationPath, cancellationToken)
                    : CopyToDestinationWithHash(backupBlobPath, destinationPath, cancellationToken);

                result.TotalFileCount++;
                result.TotalBytes += fileSize;
                AddDomainCount(domainCounts, row.Domain, fileDelta: 1, byteDelta: fileSize);

                // The logical path joins the sanitized domain and segments with the resource
                // separator rather than the platform separator, so a manifest line does not depend
                // on the OS it was written on.
                var extractedFile = new ExtractedFile
                {
                    LogicalPath = domainFolder + Resources.Messages.EN() + string.Join(Resources.Messages.EN(),
                        logicalRelative.Select(SanitizeSegmentForFileSystem)
                            .Where(segment => segment.Length > 0)),
                    Sha256Hex = sha256,
                };
                extractedFile.SetSize(fileSize);
                manifestLines.Add(extractedFile);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the whole run stops instead of recording cancellation as a row
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                result.Failures.Add(new IosDomainExtractFailure
                {
                    Path = row.Domain + Resources.Messages.EN() + row.RelativePath,
                    Reason = ex.Message,
                });
            }
        }

        // Per-domain totals are emitted in ordinal domain order; a domain whose rows were all
        // rejected or directory-free of writes still appears only if something was created for it.
        foreach (var entry in domainCounts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            result.ExtractedDomains.Add(new IosBackupDomainExtractCount
            {
                Domain = entry.Key,
                FileCount = entry.Value.FileCount,
                DirectoryCount = entry.Value.DirectoryCount,
                TotalBytes = entry.Value.TotalBytes,
            });
        }

        // The manifest sits in the output root next to the domain folders.
        var manifestPath = Path.Combine(outputRoot, Resources.Messages.aWF());
        try
        {
            // A failed manifest write returns without ManifestPath or Success, although the
            // extracted files are already on disk.
            WriteManifestFile(manifestPath, manifestLines);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            result.ErrorMessage = Resources.Messages.aWf() + ex.Message;
            return result;
        }

        result.ManifestPath = manifestPath;
        result.Success = true;
        return result;
    }


    /// <summary>
    /// A missing key yields the default all-zero tuple, so the first call simply stores the deltas.
    /// </summary>
    private static void AddDomainCount(
        Dictionary<string, (int FileCount, long DirectoryCount, long TotalBytes)> counts,
        string domain,
        int fileDelta = 0,
        long directoryDelta = 0,
        long byteDelta = 0)
    {
        counts.TryGetValue(domain, out var current);
        counts[domain] = (current.FileCount + fileDelta, current.DirectoryCount + directoryDelta, current.TotalBytes + byteDelta);
    }

    /// <summary>
    /// Pooling is off so disposing the connection releases the database file at once; if Open
    /// throws, the connection is disposed before the exception propagates.
    /// </summary>
    private static SqliteConnection OpenReadOnlyConnection(string manifestDatabasePath)
    {
        const SqliteOpenMode readOnly = SqliteOpenMode.ReadOnly;

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = manifestDatabasePath,
            Mode = readOnly,
            Pooling = false,
        }.ToString();

        var connection = new SqliteConnection(connectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One manifest-database row; flags are stored after the initializer because they are read from
    /// the reader separately.
    /// </summary>
    private sealed class ManifestRow
    {
        private int flags;

        public required string FileId { get; init; }

        public required string Domain { get; init; }

        public required string RelativePath { get; init; }

        public int GetFlags() => flags;

        public void SetFlags(int value) => flags = value;

        /// <summary>
        /// file 行的属性 BLOB（仅 <c>readMetadata: true</c> 时读入），加密备份逐文件解密需要。
        /// </summary>
        public byte[]? EncryptionKey { get; init; }
    }

    /// <summary>
    /// 读出 Manifest.db 的全部文件行；<paramref name="readMetadata"/> 为 true 时同时读入属性 BLOB。
    /// </summary>
    private static List<ManifestRow> ReadManifestFileRows(
        string manifestDatabasePath,
        bool readMetadata)
    {
        // Columns are read by position: 0 file ID, 1 domain, 2 relative path, 3 flags, 4 attribute
        // BLOB; NULL text becomes empty and NULL flags become 0.
        using var connection = OpenReadOnlyConnection(manifestDatabasePath);
        using var command = connection.CreateCommand();
        command.CommandText = readMetadata ? Resources.Messages.aWg() : Resources.Messages.aWG();

        using var reader = command.ExecuteReader();
        var rows = new List<ManifestRow>();
        while (reader.Read())
        {
            var row = new ManifestRow
            {
                FileId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Domain = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                RelativePath = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                EncryptionKey = readMetadata && !reader.IsDBNull(4) ? reader.GetFieldValue<byte[]>(4) : null,
            };
            row.SetFlags(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Returns a failure reason, or null when the domain can be used as a single folder name; blank
    /// domains and the two resource-defined names are refused.
    /// </summary>
    private static string? ValidateDomainName(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain == Resources.Messages.al() || domain == Resources.Messages.aM())
        {
            return Resources.Messages.aWH();
        }

        // Separators or NUL would let a domain span several folder levels or be cut short.
        if (domain.IndexOf('/') >= 0 || domain.IndexOf('\\') >= 0 || domain.IndexOf('\0') >= 0)
        {
            return Resources.Messages.aWh();
        }

        // Windows 盘符 / 绝对根（"C:" 等）
        if (domain.Length >= 2 && domain[1] == ':' && char.IsLetter(domain[0]))
        {
            return Resources.Messages.aWI();
        }

        return null;
    }

    /// <summary>
    /// 把编码的 relativePath 拆成逻辑分段；空分段被跳过。
    /// 绝对路径、盘符路径、穿越分段或含 NUL 的分段使整行被拒（返回 null）。
    /// </summary>
    private static List<string>? TryGetLogicalRelativePath(string encodedRelativePath)
    {
        // An empty path means the domain root and yields an empty list, not a rejection.
        if (string.IsNullOrEmpty(encodedRelativePath))
        {
            return [];
        }

        // A leading separator or a drive prefix such as "C:x" rejects the whole row.
        if (encodedRelativePath[0] == '/'
            || encodedRelativePath[0] == '\\'
            || (encodedRelativePath.Length >= 2
                && encodedRelativePath[1] == ':'
                && char.IsLetter(encodedRelativePath[0])))
        {
            return null;
        }

        var segments = new List<string>();
        // Both separator kinds split, and empty pieces are skipped, so "a//b\c" gives a, b, c.
        foreach (var rawSegment in encodedRelativePath.Split('/', '\\'))
        {
            // This resource-named segment rejects the whole path wherever it appears; the other
            // resource-named segment is skipped like an empty one.
            if (rawSegment == Resources.Messages.aM())
            {
                return null;
            }

            if (rawSegment.Length == 0 || rawSegment == Resources.Messages.al())
            {
                continue;
            }

            // A NUL anywhere in a segment rejects the whole path.
            if (rawSegment.IndexOf('\0') >= 0)
            {
                return null;
            }

            segments.Add(rawSegment);
        }

        return segments;
    }

    /// <summary>
    /// 逻辑片段 → 输出树的真实路径段：非法字符与控制字符做百分号编码。
    /// </summary>
    private static string SanitizeSegmentForFileSystem(string logicalSegment)
    {
        var builder = new StringBuilder();
        foreach (var ch in logicalSegment)
        {
            // Characters from the resource list and control characters below 0x20 become '%' plus
            // the char code in the resource format.
            if (Resources.Messages.aWi().IndexOf(ch) >= 0 || ch < 0x20)
            {
                builder.Append('%');
                builder.Append(((int)ch).ToString(Resources.Messages.pd(), CultureInfo.InvariantCulture));
            }
            else
            {
                builder.Append(ch);
            }
        }

        // Windows 不允许以 '.'/' ' 结尾，尾随字符同样百分号编码而不是 TrimEnd
        while (builder.Length > 0
               && (builder[builder.Length - 1] == '.' || builder[builder.Length - 1] == ' '))
        {
            // Each pass replaces the final dot or space with its encoded form and then re-checks
            // the new last character.
            var lastChar = builder[builder.Length - 1];
            builder.Length--;
            builder.Append('%');
            builder.Append(((int)lastChar).ToString(Resources.Messages.pd(), CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns false for paths GetFullPath cannot parse, which the caller reports as a containment
    /// failure.
    /// </summary>
    private static bool IsUnderRootPath(string rootPath, string candidatePath)
    {
        string fullCandidate;
        try
        {
            fullCandidate = Path.GetFullPath(candidatePath);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            || ex is NotSupportedException
            || ex is PathTooLongException)
        {
            return false;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The appended separator stops sibling matches: root "/data/out" does not contain
        // "/data/out2/x". Case is ignored only on Windows.
        return fullCandidate.StartsWith(rootPath + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>
    /// 沿 <c>outputRoot/domainFolder/relative</c> 逐段检查已存在项：
    /// 遇到不存在的段返回 false，遇到重解析点（符号链接 / 挂载点 / junction）返回 true。
    /// </summary>
    private static bool ResolvePathUnderRoot(string outputRoot, string domainFolder, string relativeWithinDomain)
    {
        // The walk starts at the output root, which itself is never tested.
        var current = outputRoot;

        bool IsUnsafeStage(string candidate)
        {
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                return false;
            }

            // Only the ReparsePoint attribute decides; an existing plain file or folder is not
            // unsafe.
            return (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0;
        }

        // The relative part is split on the platform separator, the same one ExtractDomains used
        // to join it.
        var stages = new[] { domainFolder }
            .Concat(relativeWithinDomain.Length == 0
                ? Array.Empty<string>()
                : relativeWithinDomain.Split(Path.DirectorySeparatorChar));
        foreach (var stage in stages)
        {
            if (stage.Length == 0)
            {
                continue;
            }

            current = Path.Combine(current, stage);
            // The first missing stage ends the walk, since nothing below it exists yet to be a
            // link.
            if (!Directory.Exists(current) && !File.Exists(current))
            {
                return false;
            }

            if (IsUnsafeStage(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 纯托管流复制 + SHA256，哈希在写出的字节上计算。
    /// </summary>
    private static (long Size, string Sha256) CopyToDestinationWithHash(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileMode.Create truncates any existing file at the destination.
        using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // 1 MiB buffer; each chunk is written and hashed in the same order, so the hash covers
        // exactly the written bytes.
        var buffer = new byte[1024 * 1024];
        long size = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            destination.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
            size += read;
        }

        // Flushed to disk before the hash is returned, so a listed file has reached the device.
        destination.Flush(flushToDisk: true);
        // Lowercase hex, 64 characters.
        return (size, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>加密备份：用 file 行的属性 BLOB 逐文件解密并计算 SHA-256。</summary>
    private static (long Size, string Sha256) DecryptToDestinationWithHash(
        IosBackupDecryptor decryptor,
        string sourcePath,
        byte[]? fileMetadata,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Missing or empty metadata throws, which the per-row catch records as a failure for this
        // file only.
        if (fileMetadata is null || fileMetadata.Length == 0)
        {
            throw new InvalidOperationException(Resources.Messages.aWJ());
        }

        return decryptor.DecryptFileWithSha256(sourcePath, fileMetadata, destinationPath, cancellationToken);
    }

    /// <summary>
    /// JSONL，每行 `{"logical_path": "<Domain>/相对/路径", "size": 12, "sha256": "..."}`，
    /// 行按 logical_path 排序保证格式稳定。
    /// </summary>
    private static void WriteManifestFile(string manifestPath, IReadOnlyList<ExtractedFile> lines)
    {
        // UTF-8 without a byte order mark; an existing manifest is overwritten.
        using (var writer = new StreamWriter(manifestPath, append: false, new UTF8Encoding(false)))
        {
            // 逐行显式写 '\n'，清单固定使用 LF
            foreach (var line in lines.OrderBy(line => line.LogicalPath, StringComparer.Ordinal))
            {
                // The anonymous type's member names become the JSON keys exactly as written.
                writer.Write(JsonSerializer.Serialize(new
                {
                    logical_path = line.LogicalPath,
                    size = line.GetSize(),
                    sha256 = line.Sha256Hex,
                }));
                writer.Write('\n');
            }
        }
    }

    private sealed class ExtractedFile
    {
        private long size;

        public required string LogicalPath { get; init; }

        public long GetSize() => size;

        public void SetSize(long value) => size = value;

        public required string Sha256Hex { get; init; }
    }
}
