/*
 * Builds a three-file evidence bundle and can later recheck it without writing anything. Export
 * validates the request, renders the HTML report, hashes its UTF-8 bytes, puts that size and hash
 * into the JSON manifest, hashes the manifest, and writes both hashes into a checksum list. Each
 * stage depends on the one before it: the report must be final before the manifest is built, and
 * the manifest before the checksums. VerifyPackageIntegrity reads the list back, rehashes each
 * listed file and cross-checks the manifest's recorded report hash against the list. It reports
 * missing, mismatched and unlisted files. Request text placed in the HTML always goes through
 * Encode, while resource strings are appended as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Export;

/// <summary>
/// 取证版证据固化包导出服务。
/// 面向具备数据提取服务资质与数字取证能力的专业机构（公证处、司法鉴定机构、律师事务所、
/// 调查取证机构）的只读证据复核需求；产物仅为“本机只读数据提取与哈希溯源辅助材料”，
/// 不构成司法鉴定意见、侦查结论或公证结论。
/// </summary>
public static class ForensicEvidencePackageExporter
{
    /// <summary>
    /// Export and VerifyPackageIntegrity share these names, and verification matches them ordinally
    /// and case-sensitively. Renaming a constant makes packages written under the old name report
    /// that file as missing.
    /// </summary>
    public const string ReportFileName = "forensic-report.html";
    public const string ManifestFileName = "evidence-manifest.json";
    /// <summary>
    /// The checksum list covers the report and the manifest but never itself, so verification skips
    /// it when it scans the directory.
    /// </summary>
    public const string ChecksumsFileName = "SHA256SUMS.txt";

    /// <summary>清单 schema 标识。</summary>
    public const string ManifestSchema = "wcd-forensic-evidence-package/1";

    /// <summary>本机只读数据提取 / 哈希溯源辅助材料的标准边界声明。</summary>
    public const string HonestBoundaryStatement =
        "本机只读数据提取与哈希溯源辅助材料（可供公证/司法鉴定机构复核原始数据源）";

    /// <summary>
    /// Copied unchanged into the report's style element. Any edit changes the report bytes, and
    /// with them the hash recorded by every later export. The print block puts the cover on its own
    /// page and starts each chapter on a new page.
    /// </summary>
    private const string CaseOfficeStyle =
        "* { box-sizing: border-box; }\r\n"
        + "html, body { margin: 0; padding: 0; }\r\n"
        + "body {\r\n"
        + "  color: #1f2933;\r\n"
        + "  background: #f5f7fa;\r\n"
        + "  font-family: \"Noto Sans CJK SC\", \"Source Han Sans SC\", \"Microsoft YaHei\",\r\n"
        + "               \"PingFang SC\", \"Hiragino Sans GB\", sans-serif;\r\n"
        + "  font-size: 10.5pt;\r\n"
        + "  line-height: 1.6;\r\n"
        + "}\r\n"
        + ".page { max-width: 880px; margin: 0 auto; padding: 24px 20px 48px; }\r\n"
        + "h1, h2, h3 { color: #0b3d5c; line-height: 1.35; }\r\n"
        + "h1 { font-size: 24pt; margin: 0 0 8px; letter-spacing: 1px; }\r\n"
        + "h2 { font-size: 16pt; margin: 0 0 12px; padding-bottom: 6px; border-bottom: 2px solid #0b3d5c; }\r\n"
        + "h3 { font-size: 12pt; margin: 18px 0 8px; }\r\n"
        + ".muted { color: #5c6b7a; }\r\n"
        + ".mono { font-family: \"Cascadia Mono\", Consolas, \"SFMono-Regular\", Menlo, monospace; }\r\n"
        + ".cover {\r\n"
        + "  background: #ffffff;\r\n"
        + "  border: 1px solid #c7d1da;\r\n"
        + "  border-top: 6px solid #0b3d5c;\r\n"
        + "  border-radius: 6px;\r\n"
        + "  padding: 32px 34px 28px;\r\n"
        + "  margin-bottom: 26px;\r\n"
        + "}\r\n"
        + ".confidential {\r\n"
        + "  display: inline-block;\r\n"
        + "  background: #7a1f1f;\r\n"
        + "  color: #ffffff;\r\n"
        + "  font-size: 9pt;\r\n"
        + "  letter-spacing: 2px;\r\n"
        + "  padding: 3px 10px;\r\n"
        + "  border-radius: 3px;\r\n"
        + "  margin: 0 0 18px;\r\n"
        + "}\r\n"
        + ".cover .subtitle { font-size: 11pt; color: #33414f; margin: 0 0 20px; }\r\n"
        + ".meta-table { width: 100%; border-collapse: collapse; margin: 0 0 20px; }\r\n"
        + ".meta-table th, .meta-table td {\r\n"
        + "  text-align: left; padding: 6px 8px; border-bottom: 1px solid #e1e7ec;\r\n"
        + "  vertical-align: top; font-size: 10pt;\r\n"
        + "}\r\n"
        + ".meta-table th { width: 26%; color: #4a5a68; font-weight: 600; }\r\n"
        + ".count-grid { display: flex; gap: 14px; flex-wrap: wrap; margin: 8px 0 10px; }\r\n"
        + ".count-card {\r\n"
        + "  flex: 1 1 200px; border: 1px solid #c7d1da; border-radius: 6px;\r\n"
        + "  padding: 14px 16px; background: #f8fafc;\r\n"
        + "}\r\n"
        + ".count-card.recovered { border-color: #7a1f1f; background: #fdf6f6; }\r\n"
        + ".count-value { font-size: 26pt; font-weight: 700; line-height: 1.1; }\r\n"
        + ".count-card.recovered .count-value { color: #7a1f1f; }\r\n"
        + ".count-label { font-size: 10pt; color: #33414f; margin-top: 4px; }\r\n"
        + ".count-note {\r\n"
        + "  font-size: 9.5pt; color: #7a1f1f; background: #fdf0f0;\r\n"
        + "  border-left: 3px solid #7a1f1f; padding: 8px 12px; margin: 10px 0 18px;\r\n"
        + "}\r\n"
        + ".statement {\r\n"
        + "  border: 1px solid #c7d1da; border-left: 4px solid #0b3d5c;\r\n"
        + "  background: #f0f6fa; padding: 12px 14px; border-radius: 4px;\r\n"
        + "}\r\n"
        + ".statement h3 { margin-top: 0; }\r\n"
        + ".statement ol { margin: 0; padding-left: 20px; }\r\n"
        + ".statement li { margin-bottom: 4px; }\r\n"
        + ".chapter {\r\n"
        + "  background: #ffffff; border: 1px solid #c7d1da; border-radius: 6px;\r\n"
        + "  padding: 24px 26px 28px; margin-bottom: 26px;\r\n"
        + "}\r\n"
        + ".chapter-intro { color: #5c6b7a; font-size: 9.5pt; margin: 0 0 14px; }\r\n"
        + "table.data { width: 100%; border-collapse: collapse; margin: 0 0 8px; }\r\n"
        + "table.data th, table.data td {\r\n"
        + "  border: 1px solid #d5dde4; padding: 6px 8px; vertical-align: top;\r\n"
        + "  font-size: 9.5pt; word-break: break-word;\r\n"
        + "}\r\n"
        + "table.data th { background: #eef3f7; color: #33414f; font-weight: 600; }\r\n"
        + "table.data tbody tr:nth-child(even) { background: #fafbfc; }\r\n"
        + ".cell-content { white-space: pre-wrap; }\r\n"
        + ".cell-sub { color: #5c6b7a; font-size: 8.5pt; }\r\n"
        + ".session-block { margin-bottom: 22px; }\r\n"
        + ".session-head {\r\n"
        + "  display: flex; justify-content: space-between; align-items: baseline;\r\n"
        + "  gap: 12px; border-bottom: 1px dashed #c7d1da; padding-bottom: 4px; margin-bottom: 8px;\r\n"
        + "}\r\n"
        + ".session-head h3 { margin: 0; }\r\n"
        + ".evidence-card {\r\n"
        + "  border: 1px solid #d8b4b4; border-left: 5px solid #7a1f1f;\r\n"
        + "  border-radius: 5px; padding: 14px 16px; margin-bottom: 16px;\r\n"
        + "  background: #fffdfd;\r\n"
        + "}\r\n"
        + ".evidence-head { display: flex; gap: 10px; align-items: center; flex-wrap: wrap; margin-bottom: 8px; }\r\n"
        + ".badge {\r\n"
        + "  background: #7a1f1f; color: #ffffff; font-size: 8.5pt;\r\n"
        + "  padding: 2px 8px; border-radius: 10px; letter-spacing: 1px;\r\n"
        + "}\r\n"
        + ".evidence-key { font-size: 9pt; color: #5c6b7a; word-break: break-all; }\r\n"
        + "table.kv { width: 100%; border-collapse: collapse; margin: 0 0 10px; }\r\n"
        + "table.kv th, table.kv td { text-align: left; padding: 4px 6px; font-size: 9.5pt; vertical-align: top; }\r\n"
        + "table.kv th { width: 20%; color: #5c6b7a; font-weight: 600; }\r\n"
        + ".evidence-content {\r\n"
        + "  border: 1px solid #e3d0d0; background: #fff7f7; border-radius: 4px;\r\n"
        + "  padding: 10px 12px; white-space: pre-wrap; word-break: break-word; margin: 0 0 10px;\r\n"
        + "}\r\n"
        + ".provenance {\r\n"
        + "  background: #f4f6f8; border: 1px solid #d5dde4; border-radius: 4px;\r\n"
        + "  padding: 8px 12px; font-size: 8.8pt; color: #33414f;\r\n"
        + "}\r\n"
        + ".provenance div { margin: 2px 0; }\r\n"
        + ".empty { color: #5c6b7a; font-style: italic; }\r\n"
        + ".command {\r\n"
        + "  background: #1f2933; color: #e6edf3; border-radius: 4px; padding: 10px 12px;\r\n"
        + "  font-family: \"Cascadia Mono\", Consolas, monospace; font-size: 9pt;\r\n"
        + "  white-space: pre-wrap; word-break: break-all; margin: 8px 0 14px;\r\n"
        + "}\r\n"
        + ".report-footer { text-align: center; color: #5c6b7a; font-size: 9pt; padding: 8px 0 24px; }\r\n"
        + "@page { size: A4; margin: 16mm; }\r\n"
        + "@media print {\r\n"
        + "  body { background: #ffffff; font-size: 10pt; }\r\n"
        + "  .page { max-width: none; padding: 0; }\r\n"
        + "  .cover, .chapter, .evidence-card {\r\n"
        + "    border-radius: 0; box-shadow: none; break-inside: auto;\r\n"
        + "  }\r\n"
        + "  .cover { page-break-after: always; }\r\n"
        + "  .chapter { page-break-before: always; border: none; padding: 0; }\r\n"
        + "  .evidence-card { page-break-inside: avoid; }\r\n"
        + "  table.data tr { page-break-inside: avoid; }\r\n"
        + "  .no-print { display: none; }\r\n"
        + "}";

    /// <summary>报告内呈现的诚实边界声明（有序）。</summary>
    public static IReadOnlyList<string> DefaultIntegrityNotes { get; } = new[]
    {
        Resources.Messages.BdL(),
        Resources.Messages.Bdl(),
        Resources.Messages.BdM(),
        Resources.Messages.Bdm(),
        Resources.Messages.BdN()
    };

    /// <summary>
    /// Runs synchronously. The token is checked only between stages, never inside rendering,
    /// hashing or a file write.
    /// </summary>
    public static ForensicPackageExportResult Export(
        ForensicEvidencePackageRequest request,
        string outputDirectory,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Every check before Directory.CreateDirectory throws, so a rejected request leaves
        // nothing on disk.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // No metadata is filled in by default; the caller must always provide it.
        if (request.Metadata is null)
        {
            throw new ArgumentException("案件元数据不能为空（需显式提供，不能由默认实现自行杜撰）。", nameof(request));
        }

        // Null lists are rejected before the element pass because ValidateElements indexes into
        // them. IntegrityNotes gets only this check, since MergeIntegrityNotes already drops null
        // or blank notes.
        ValidateCollection(request.SourceArtifacts, nameof(request.SourceArtifacts));
        ValidateCollection(request.LiveRecords, nameof(request.LiveRecords));
        ValidateCollection(request.RecoveredEvidence, nameof(request.RecoveredEvidence));
        ValidateCollection(request.IntegrityNotes, nameof(request.IntegrityNotes));

        // The error carries the zero-based position of the first null element; a null third entry
        // in LiveRecords reports index 2.
        ValidateElements(request.SourceArtifacts, nameof(request.SourceArtifacts));
        ValidateElements(request.LiveRecords, nameof(request.LiveRecords));
        ValidateElements(request.RecoveredEvidence, nameof(request.RecoveredEvidence));

        // Resolved before any rendering, so a bad path fails fast. Relative paths resolve against
        // the process's current directory.
        var resolvedOutputDirectory = ResolveOutputDirectory(outputDirectory);
        // The report and the manifest both use these normalized copies, so both show the same
        // lowercase hashes and non-null names.
        var normalizedSourceArtifacts = NormalizeSourceArtifacts(request.SourceArtifacts);
        cancellationToken.ThrowIfCancellationRequested();

        // Built once and passed to both the report and the manifest, so the two list the same
        // notes in the same order.
        var integrityNotes = MergeIntegrityNotes(request.IntegrityNotes);
        // Normalized once so the report and the manifest carry the same instant. A value of
        // Unspecified kind is taken as already UTC.
        var exportedAtUtc = NormalizeUtc(request.Metadata.ExportedAtUtc);

        // These exact bytes are what gets written at reportPath. The manifest's sizeBytes is this
        // byte count, not the character count, and CJK characters take three UTF-8 bytes each.
        var placeholderHtmlBytes = Encoding.UTF8.GetBytes(BuildReport(
            request,
            normalizedSourceArtifacts,
            integrityNotes,
            exportedAtUtc));
        // The hash must come from the same array that is written. Re-encoding the string later
        // could produce different bytes and a hash that no longer matches the file.
        var placeholderHtmlSha256 = ComputeSha256(placeholderHtmlBytes);
        cancellationToken.ThrowIfCancellationRequested();

        // The manifest embeds the report's size and hash, so the report must be complete first.
        // The report never contains the manifest hash, which keeps the chain free of cycles.
        var draftManifestJsonBytes = BuildManifest(
            request,
            normalizedSourceArtifacts,
            integrityNotes,
            exportedAtUtc,
            placeholderHtmlBytes.Length,
            placeholderHtmlSha256);
        // Hashes the exact bytes written below. This value goes into the checksum list and the
        // result, so a caller can keep it apart from the bundle.
        var manifestSha256 = ComputeSha256(draftManifestJsonBytes);
        cancellationToken.ThrowIfCancellationRequested();

        // CreateDirectory does nothing when the directory exists. The three files are overwritten,
        // but any other files stay in place and later show up as unexpected during verification.
        Directory.CreateDirectory(resolvedOutputDirectory);
        var reportPath = Path.Combine(resolvedOutputDirectory, ReportFileName);
        var manifestPath = Path.Combine(resolvedOutputDirectory, ManifestFileName);
        var checksumsPath = Path.Combine(resolvedOutputDirectory, ChecksumsFileName);
        // Written in the order report, manifest, checksums. If a write throws partway, the earlier
        // files remain and the checksum list may be absent, which verification reports as missing.
        File.WriteAllBytes(reportPath, placeholderHtmlBytes);
        File.WriteAllBytes(manifestPath, draftManifestJsonBytes);
        // Written as UTF-8 without a byte order mark, so each line starts directly with the 64 hex
        // digits that TryParseChecksumsLine expects.
        File.WriteAllText(checksumsPath, BuildChecksums(placeholderHtmlSha256, manifestSha256), Utf8NoBom);
        // This last check can throw after all three files are already on disk; cancellation never
        // deletes anything written.
        cancellationToken.ThrowIfCancellationRequested();

        // FilesHashed is fixed at 2, matching the two rows BuildChecksums always writes.
        return new ForensicPackageExportResult
        {
            OutputDirectory = resolvedOutputDirectory,
            ReportHtmlPath = reportPath,
            ManifestJsonPath = manifestPath,
            ChecksumsFilePath = checksumsPath,
            ManifestSha256 = manifestSha256,
            LiveCount = request.LiveRecords.Count,
            RecoveredEvidenceCount = request.RecoveredEvidence.Count,
            SourceArtifactCount = normalizedSourceArtifacts.Count,
            FilesHashed = 2
        };
    }

    /// <summary>
    /// 只读复核已导出的证据包目录的完整性：重新计算清单/报告的 SHA-256 并与
    /// <c>SHA256SUMS.txt</c> 及彼此确认一致，同时枚举缺失与不一致的文件。
    /// 不修改任何文件。
    /// </summary>
    /// <param name="packageDirectory">已导出的证据包目录路径（与 <see cref="Export"/> 的
    /// <c>ForensicPackageExportResult.OutputDirectory</c> 一致）。</param>
    /// <returns>固化的完整性验证结果。</returns>
    /// <exception cref="ArgumentException"><paramref name="packageDirectory"/> 为空串/<c>null</c>。</exception>
    public static ForensicPackageVerificationResult VerifyPackageIntegrity(string packageDirectory)
    {
        // The lists hold paths relative to the package directory. AddDistinct keeps each name once
        // even when several checks flag the same file.
        var missingFiles = new List<string>();
        var mismatchedFiles = new List<string>();
        var unexpectedFiles = new List<string>();

        // A blank argument throws, while a well-formed path to a missing directory returns an
        // invalid result instead.
        if (string.IsNullOrWhiteSpace(packageDirectory))
        {
            throw new ArgumentException(
                Resources.Messages.BCK(),
                nameof(packageDirectory));
        }

        // Trimmed, then made absolute against the current directory, so relative paths depend on
        // where the process runs.
        var resolvedDirectory = Path.GetFullPath(packageDirectory.Trim());
        if (!Directory.Exists(resolvedDirectory))
        {
            // Only MissingFiles and Summary are filled here, and both carry the caller's original
            // untrimmed string rather than the resolved path.
            return new ForensicPackageVerificationResult
            {
                IsValid = false,
                CheckedFileCount = 0,
                MissingFiles = new[] { packageDirectory },
                Summary = Resources.Messages.BCL() + packageDirectory
            };
        }

        // Maps each listed relative path to the lowercase hex digest parsed from its line. The out
        // variable named algorithm holds that digest.
        var checksumsPath = Path.Combine(resolvedDirectory, ChecksumsFileName);
        var expectedChecksums = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any rejected checksum line sets checksumsParseProblem, which alone makes the package
        // invalid. manifestProblem only holds summary text, and the last problem written wins.
        var checksumsParseProblem = false;
        string? manifestProblem = null;

        // With no checksum list the dictionary stays empty. No file is rehashed, every other file
        // in the directory counts as unexpected, and the manifest's report entry lands in
        // mismatchedFiles because the list does not contain it.
        if (!File.Exists(checksumsPath))
        {
            AddDistinct(missingFiles, ChecksumsFileName);
        }
        else
        {
            var checksumsLines = File.ReadAllLines(checksumsPath);
            foreach (var rawLine in checksumsLines)
            {
                var line = rawLine.TrimEnd('\r', '\n');
                // Blank lines, such as one left by a trailing newline, are ignored rather than
                // treated as malformed.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // A line that fails parsing, or whose path is rooted or holds a refused segment,
                // marks the package invalid and is never hashed. Parsing continues with the next
                // line.
                if (!TryParseChecksumsLine(line, out var algorithm, out var path) || !IsSafeManifestArtifactPath(path))
                {
                    checksumsParseProblem = true;
                    // Each bad line overwrites the text, so the summary quotes the last bad line
                    // unless the manifest check overwrites it afterwards.
                    manifestProblem = Resources.Messages.BCl() + line;
                    continue;
                }

                // 同一路径重复出现时保留后出现者，避免重复判定。
                expectedChecksums[path] = algorithm;
            }
        }

        // Entries can name files in subdirectories, for example a/b.txt, since only rooted paths
        // and refused segments are rejected when parsing.
        foreach (var expectedFile in expectedChecksums)
        {
            var filePath = Path.Combine(resolvedDirectory, expectedFile.Key);
            if (!File.Exists(filePath))
            {
                AddDistinct(missingFiles, expectedFile.Key);
                continue;
            }

            // Only IOException is turned into a missing entry here; other exceptions from opening
            // the file, such as access denied, propagate to the caller.
            string actualSha256;
            try
            {
                actualSha256 = ComputeSha256Hex(filePath);
            }
            catch (IOException)
            {
                // 文件不可读（被占用等）视作无法复核，归为缺失以给出确定性结论而非抛异常中断。
                AddDistinct(missingFiles, expectedFile.Key);
                continue;
            }

            // Both sides are lowercase already; the case-insensitive compare also tolerates a
            // listed digest that was typed in uppercase.
            if (!string.Equals(actualSha256, expectedFile.Value, StringComparison.OrdinalIgnoreCase))
            {
                AddDistinct(mismatchedFiles, expectedFile.Key);
            }
        }

        // The manifest is checked whether or not the checksum list names it. AddDistinct avoids
        // listing it twice when the hash loop already marked it missing.
        var manifestPath = Path.Combine(resolvedDirectory, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            AddDistinct(missingFiles, ManifestFileName);
        }
        else
        {
            // Links the chain file ↔ list ↔ manifest: the list was just compared with the real
            // bytes, and this call compares the manifest's recorded hashes with the list.
            CompareManifestEntries(manifestPath, expectedChecksums, mismatchedFiles, ref manifestProblem);
        }

        // Only top-level files are scanned, and names compare ordinally. A file named
        // Forensic-Report.html counts as unexpected, and files in subdirectories are never
        // reported.
        foreach (var filePath in Directory.EnumerateFiles(resolvedDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(filePath);
            if (string.Equals(fileName, ChecksumsFileName, StringComparison.Ordinal))
            {
                continue;
            }

            // Unexpected files never affect isValid; they only change the summary wording.
            if (!expectedChecksums.ContainsKey(fileName))
            {
                unexpectedFiles.Add(fileName);
            }
        }

        // Sorted so that repeated runs over the same directory give identical results regardless
        // of enumeration or hashing order.
        unexpectedFiles.Sort(StringComparer.Ordinal);
        missingFiles.Sort(StringComparer.Ordinal);
        mismatchedFiles.Sort(StringComparer.Ordinal);

        // Depends only on missing files, mismatched files and rejected checksum lines. Extra files
        // in the directory are tolerated.
        var isValid = missingFiles.Count == 0
            && mismatchedFiles.Count == 0
            && !checksumsParseProblem;

        string summary;
        if (isValid)
        {
            // The extra text appears only when unlisted files exist; one stray file produces BCm,
            // then 1, then BCN, inserted into the valid summary.
            var extra = unexpectedFiles.Count > 0
                ? Resources.Messages.BCm() + unexpectedFiles.Count + Resources.Messages.BCN()
                : string.Empty;
            summary = string.Format(
                CultureInfo.InvariantCulture,
                Resources.Messages.BCM(),
                expectedChecksums.Count,
                extra);
        }
        else if (!string.IsNullOrEmpty(manifestProblem))
        {
            summary = manifestProblem!;
        }
        else
        {
            // Fallback summary for an invalid package with no recorded problem text, built from
            // the two list counts.
            summary = string.Format(
                CultureInfo.InvariantCulture,
                Resources.Messages.BCn(),
                missingFiles.Count,
                mismatchedFiles.Count);
        }

        return new ForensicPackageVerificationResult
        {
            IsValid = isValid,
            CheckedFileCount = expectedChecksums.Count,
            MissingFiles = missingFiles,
            MismatchedFiles = mismatchedFiles,
            UnexpectedFiles = unexpectedFiles,
            Summary = summary
        };
    }

    /// <summary>
    /// Rejects only a null list; an empty list passes and produces an empty section in the report.
    /// </summary>
    private static void ValidateCollection<T>(IReadOnlyList<T>? collection, string paramName)
    {
        if (collection is null)
        {
            throw new ArgumentException(Resources.Messages.BCO(), paramName);
        }
    }

    /// <summary>
    /// Checks every element in index order and stops at the first null, so only that index is
    /// reported.
    /// </summary>
    private static void ValidateElements<T>(IReadOnlyList<T> items, string paramName)
        where T : class
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (items[index] is null)
            {
                throw new ArgumentException(
                    Resources.Messages.BCo() + index.ToString(CultureInfo.InvariantCulture) + Resources.Messages.BCP(),
                    paramName);
            }
        }
    }

    /// <summary>
    /// 校验并规范化源文件指纹：每个 <see cref="ForensicSourceArtifact"/> 的哈希必须为 64 位
    /// 十六进制字符串（大小写不敏感，存储时统一为小写）。
    /// 任一条目为 <c>null</c> 或哈希非法时整批拒收，避免把破损的溯源记录写进证据包。
    /// </summary>
    private static List<ForensicSourceArtifact> NormalizeSourceArtifacts(
        IReadOnlyList<ForensicSourceArtifact> artifacts)
    {
        // Builds new objects instead of editing the request, so the caller's artifacts keep their
        // original casing and nulls.
        var normalized = new List<ForensicSourceArtifact>(artifacts.Count);
        foreach (var artifact in artifacts)
        {
            // ValidateElements has already rejected null entries by the time Export calls this, so
            // this branch only applies to other callers.
            if (artifact is null)
            {
                throw new ArgumentException(
                    Resources.Messages.BCp(),
                    nameof(ForensicEvidencePackageRequest.SourceArtifacts));
            }

            // A null hash becomes empty and then fails validation. Surrounding spaces are trimmed
            // first, so " AB12…(64 hex) " is accepted as "AB12…".
            var raw = (artifact.Sha256Hex ?? string.Empty).Trim();
            if (!IsValidSha256Hex(raw))
            {
                // The error names the artifact, and shows the rejected value, or BCR when the hash
                // was empty after trimming.
                throw new ArgumentException(
                    Resources.Messages.BCQ() + (artifact.DisplayName ?? string.Empty) + Resources.Messages.BCq()
                    + (raw.Length == 0 ? Resources.Messages.BCR() : raw),
                    nameof(ForensicEvidencePackageRequest.SourceArtifacts));
            }

            // Null Role or DisplayName become empty strings, and the hash is stored lowercase, so
            // "AB12…" is stored as "ab12…".
            normalized.Add(new ForensicSourceArtifact
            {
                Role = artifact.Role ?? string.Empty,
                DisplayName = artifact.DisplayName ?? string.Empty,
                FileSizeBytes = artifact.FileSizeBytes,
                Sha256Hex = raw.ToLowerInvariant(),
                ReadOnlyVerified = artifact.ReadOnlyVerified
            });
        }

        return normalized;
    }

    /// <summary>
    /// Returns an absolute path. Rejected input throws ArgumentException before anything is
    /// created.
    /// </summary>
    private static string ResolveOutputDirectory(string outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException(
                Resources.Messages.am(),
                nameof(outputDirectory));
        }

        var trimmed = outputDirectory.Trim();
        // The set of invalid characters comes from the runtime and differs between platforms.
        if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ArgumentException(Resources.Messages.BCr(), nameof(outputDirectory));
        }

        // Splits on both separator characters and rejects any segment equal to
        // Resources.Messages.aM(). The test runs before GetFullPath, so it sees the segments as
        // the caller wrote them.
        if (trimmed.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries).Any(static segment => segment == Resources.Messages.aM()))
        {
            throw new ArgumentException(
                Resources.Messages.BCS(),
                nameof(outputDirectory));
        }

        return Path.GetFullPath(trimmed);
    }

    /// <summary>
    /// Requires exactly 64 ASCII hex characters with no trimming, so callers must trim first. A
    /// 63-character string, or one with a trailing space, fails.
    /// </summary>
    private static bool IsValidSha256Hex(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            var isHex = (c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'f')
                || (c >= 'A' && c <= 'F');
            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// On failure both out values are empty strings; on success the first holds the lowercase
    /// digest and the second the path.
    /// </summary>
    private static bool TryParseChecksumsLine(string line, out string algorithm, out string path)
    {
        algorithm = string.Empty;
        path = string.Empty;

        // BSD 样式：<64hex> + 两个空格 + 路径。
        if (line.Length < 66)
        {
            // Anything shorter than 66 characters cannot hold 64 hex digits, a separating space
            // and a path of at least one character.
            return false;
        }

        var head = line.Substring(0, 64);
        // The character right after the digest must be a space. A tab, or a path glued to the
        // hash, makes the line invalid.
        if (!IsValidSha256Hex(head) || line[64] != ' ')
        {
            return false;
        }

        // Any run of spaces is skipped, so one space or two both parse; "<hex>
        // forensic-report.html" leaves rest as "forensic-report.html".
        var rest = line.Substring(64).TrimStart(' ');
        if (rest.Length == 0)
        {
            return false;
        }

        // A leading asterisk marks a binary-mode entry and is dropped, so "<hex> *name" yields the
        // path "name".
        var isBinary = rest[0] == '*';
        if (isBinary)
        {
            rest = rest.Substring(1);
        }

        // A line holding only the digest, spaces and an asterisk has no path and is rejected.
        if (rest.Length == 0)
        {
            return false;
        }

        // Only the digest is normalized; the path is kept exactly, including any trailing spaces,
        // and must match a file name exactly.
        algorithm = head.ToLowerInvariant();
        path = rest;
        return true;
    }

    /// <summary>
    /// Used for checksum lines and for manifest entries alike. Rooted paths are refused because
    /// Path.Combine returns a rooted second argument unchanged, which would point the check outside
    /// the package. Both slash kinds split on every platform, a path made only of separators is
    /// refused, and no segment may equal Resources.Messages.aM().
    /// </summary>
    private static bool IsSafeManifestArtifactPath(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && !Path.IsPathRooted(path)
            && path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Length > 0
            && !path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Any(static segment => segment == Resources.Messages.aM());
    }

    /// <summary>
    /// Records problems through the ref parameter and mismatchedFiles instead of throwing, so a bad
    /// manifest still yields a verification result.
    /// </summary>
    private static void CompareManifestEntries(
        string manifestPath,
        IReadOnlyDictionary<string, string> expectedChecksums,
        List<string> mismatchedFiles,
        ref string? manifestProblem)
    {
        try
        {
            // Reads the whole file into memory; disposing the document releases its buffers.
            using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            // The entries must sit in an array property named by Resources.Messages.BCs(); any
            // other shape sets the problem text and stops the comparison.
            if (!document.RootElement.TryGetProperty(Resources.Messages.BCs(), out var artifacts)
                || artifacts.ValueKind != JsonValueKind.Array)
            {
                manifestProblem = Resources.Messages.BCT();
                return;
            }

            // The first malformed entry stops the loop. Mismatches already added stay in the list,
            // and later entries are not checked.
            foreach (var artifact in artifacts.EnumerateArray())
            {
                if (artifact.ValueKind != JsonValueKind.Object
                    || !artifact.TryGetProperty(Resources.Messages.BCt(), out var pathElement)
                    || pathElement.ValueKind != JsonValueKind.String
                    || !artifact.TryGetProperty(Resources.Messages.aRR(), out var shaElement)
                    || shaElement.ValueKind != JsonValueKind.String)
                {
                    manifestProblem = Resources.Messages.BCU();
                    return;
                }

                var artifactPath = pathElement.GetString() ?? string.Empty;
                var manifestSha = (shaElement.GetString() ?? string.Empty).Trim();
                // Each entry must have a safe relative path and a 64-hex hash after trimming; one
                // bad entry aborts the whole comparison.
                if (!IsSafeManifestArtifactPath(artifactPath) || !IsValidSha256Hex(manifestSha))
                {
                    manifestProblem = Resources.Messages.BCu();
                    return;
                }

                // An entry the checksum list does not name counts as mismatched, since its hash
                // cannot be confirmed through the list.
                if (!expectedChecksums.TryGetValue(artifactPath, out var checksumsSha))
                {
                    AddDistinct(mismatchedFiles, artifactPath);
                    continue;
                }

                // Compared case-insensitively, so an uppercase digest in the manifest still equals
                // the lowercase one in the list.
                if (!string.Equals(manifestSha, checksumsSha, StringComparison.OrdinalIgnoreCase))
                {
                    AddDistinct(mismatchedFiles, artifactPath);
                }
            }
        }
        catch (JsonException ex)
        {
            // Parse and read errors become summary text with the exception message. Other
            // exception types, such as access denied, propagate.
            manifestProblem = Resources.Messages.BCV() + ex.Message;
        }
        catch (IOException ex)
        {
            manifestProblem = Resources.Messages.BCv() + ex.Message;
        }
    }

    /// <summary>
    /// Linear ordinal scan, which is adequate for the few names a package holds.
    /// </summary>
    private static void AddDistinct(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.Ordinal))
        {
            list.Add(value);
        }
    }

    /// <summary>
    /// The defaults always come first and in their fixed order, and the caller's notes follow.
    /// </summary>
    private static IReadOnlyList<string> MergeIntegrityNotes(IReadOnlyList<string> extraNotes)
    {
        var merged = new List<string>(DefaultIntegrityNotes.Count + extraNotes.Count);
        foreach (var note in DefaultIntegrityNotes)
        {
            merged.Add(note);
        }

        // Blank notes and exact ordinal duplicates, including copies of a default, are dropped.
        // Extra notes ["x", "", "x"] add a single "x".
        foreach (var note in extraNotes)
        {
            if (!string.IsNullOrWhiteSpace(note) && !merged.Contains(note, StringComparer.Ordinal))
            {
                merged.Add(note);
            }
        }

        return merged;
    }

    /// <summary>
    /// Utc values pass through unchanged, and Local values shift by the machine's offset, so 08:00
    /// Local at +08:00 becomes 00:00 Utc. Unspecified values keep their clock reading and are only
    /// relabeled as Utc.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return value;
        }

        if (value.Kind == DateTimeKind.Local)
        {
            return value.ToUniversalTime();
        }

        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase, so the result is lowercased to match the format used
    /// in the manifest and the checksum list.
    /// </summary>
    private static string ComputeSha256(byte[] content)
    {
        return Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
    }

    /// <summary>
    /// Streams the file instead of loading it, so large files are hashed without reading them into
    /// memory.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// 生成 <c>SHA256SUMS.txt</c>，使用 <c>&lt;HEX&gt;␣␣&lt;相对路径&gt;</c> 格式；
    /// 两行按文件名顺序排序保证字节可复现。
    /// </summary>
    private static string BuildChecksums(string htmlSha256, string manifestSha256)
    {
        // Order does not matter here; the rows are sorted before writing.
        var rows = new[]
        {
            new KeyValuePair<string, string>(ManifestFileName, manifestSha256),
            new KeyValuePair<string, string>(ReportFileName, htmlSha256)
        };

        var builder = new StringBuilder();
        // Ordinal order puts "evidence-manifest.json" before "forensic-report.html" because 'e'
        // sorts before 'f', so the manifest line is always first.
        foreach (var row in rows.OrderBy(static row => row.Key, StringComparer.Ordinal))
        {
            // Uses LF endings on every platform, so the same hashes always give identical
            // checksum-list bytes.
            builder.Append(row.Value).Append("  ").Append(row.Key).Append('\n');
        }

        return builder.ToString();
    }

    private static byte[] BuildManifest(
        ForensicEvidencePackageRequest request,
        IReadOnlyList<ForensicSourceArtifact> sourceArtifacts,
        IReadOnlyList<string> integrityNotes,
        DateTime exportedAtUtc,
        int reportSizeBytes,
        string reportSha256)
    {
        // Property names come straight from these C# identifiers because the options set no naming
        // policy. Renaming one changes the manifest format that CompareManifestEntries reads.
        var manifest = new
        {
            schema = ManifestSchema,
            metadata = new
            {
                caseId = request.Metadata.CaseId ?? string.Empty,
                caseTitle = request.Metadata.CaseTitle ?? string.Empty,
                accountLabel = request.Metadata.AccountLabel ?? string.Empty,
                sourcePlatform = request.Metadata.SourcePlatform ?? string.Empty,
                toolName = request.Metadata.ToolName ?? string.Empty,
                toolVersion = request.Metadata.ToolVersion ?? string.Empty,
                exportedAtUtc = exportedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                operatorNote = request.Metadata.OperatorNote ?? string.Empty
            },
            counts = new
            {
                liveRecords = request.LiveRecords.Count,
                recoveredEvidence = request.RecoveredEvidence.Count,
                sourceArtifacts = sourceArtifacts.Count,
                boundaryStatement = HonestBoundaryStatement
            },
            sourceArtifacts = sourceArtifacts.Select(static artifact => new
            {
                role = artifact.Role,
                displayName = artifact.DisplayName,
                fileSizeBytes = artifact.FileSizeBytes,
                sha256 = artifact.Sha256Hex,
                readOnlyVerified = artifact.ReadOnlyVerified
            }).ToArray(),
            artifacts = new[]
            {
                new
                {
                    // Only the report is listed: the manifest cannot contain its own hash, and its
                    // hash lives in the checksum list instead.
                    path = ReportFileName,
                    sizeBytes = reportSizeBytes,
                    sha256 = reportSha256
                }
            },
            integrityNotes = integrityNotes.ToArray()
        };

        var json = JsonSerializer.Serialize(manifest, ManifestJsonOptions);
        // The manifest is hashed from this array, so it must be the exact buffer the caller
        // writes.
        return Utf8NoBom.GetBytes(json);
    }

    private static string BuildReport(
        ForensicEvidencePackageRequest request,
        IReadOnlyList<ForensicSourceArtifact> sourceArtifacts,
        IReadOnlyList<string> integrityNotes,
        DateTime exportedAtUtc)
    {
        var metadata = request.Metadata;

        // The capacity is only an initial size; the builder grows as sections are appended.
        var builder = new StringBuilder(32 * 1024);
        builder.AppendLine("<!DOCTYPE html>");
        builder.AppendLine("<html lang=\"zh-CN\">");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\">");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // CaseId is encoded before it goes into the title, while the strings around it are
        // appended as they are.
        builder.Append(Resources.Messages.BCY()).Append(Encode(metadata.CaseId)).AppendLine(Resources.Messages.BCy());
        builder.AppendLine("<style>");
        builder.AppendLine(CaseOfficeStyle);
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        // The call order sets the chapter order. AppendCover opens the page div, and the closing
        // div written below closes it.
        AppendCover(builder, request, integrityNotes, exportedAtUtc);
        AppendSourceIntegrity(builder, sourceArtifacts);
        AppendLiveEvidence(builder, request.LiveRecords);
        AppendRecoveredEvidence(builder, request.RecoveredEvidence);
        AppendLimitations(builder);
        builder.AppendLine("<footer class=\"report-footer\">");
        // Tool name, version and UTC export time are encoded; the surrounding resource strings are
        // not.
        builder.Append(Resources.Messages.BcA()).Append(Encode(NormalizeOrDefault(metadata.ToolName)))
            .Append(Resources.Messages.bZ()).Append(Encode(NormalizeOrDefault(metadata.ToolVersion)))
            .Append(Resources.Messages.Bca()).Append(Encode(FormatTimestampText(exportedAtUtc)))
            .AppendLine(Resources.Messages.BcB());
        builder.AppendLine(Resources.Messages.Bcb()).Append(Encode(Resources.Messages.BcC())).AppendLine(Resources.Messages.BcB());
        builder.AppendLine("</footer>");
        // Closes the page div opened in AppendCover; moving or dropping either one leaves the
        // markup unbalanced.
        builder.AppendLine("</div>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");
        return builder.ToString();
    }

    private static void AppendCover(
        StringBuilder builder,
        ForensicEvidencePackageRequest request,
        IReadOnlyList<string> integrityNotes,
        DateTime exportedAtUtc)
    {
        var metadata = request.Metadata;
        // Uses the time zone of the machine running the export, so the same request exported on
        // machines in different zones produces different report bytes and a different hash.
        var exportedAtLocalText = FormatLocalTimestampText(exportedAtUtc);

        builder.AppendLine("<div class=\"page\">");
        builder.AppendLine("<section class=\"cover\">");
        builder.AppendLine("<div class=\"confidential\">仅供授权调查与司法取证使用 · 禁止外传 / 禁止误认定为法院已采信结论</div>");
        builder.AppendLine("<h1>微信证据包 · 取证报告</h1>");
        builder.Append(Resources.Messages.BcF()).Append(Encode(Resources.Messages.BcC())).AppendLine(Resources.Messages.BcB());
        builder.AppendLine("<table class=\"meta-table\">");
        // Blank metadata shows as NormalizeOrDefault's fallback; AppendMetaRow encodes both label
        // and value.
        AppendMetaRow(builder, "案件编号", NormalizeOrDefault(metadata.CaseId));
        AppendMetaRow(builder, "案件名称", NormalizeOrDefault(metadata.CaseTitle));
        AppendMetaRow(builder, "微信账号", NormalizeOrDefault(metadata.AccountLabel));
        AppendMetaRow(builder, "来源平台", NormalizeOrDefault(metadata.SourcePlatform));
        // Name and version are joined before encoding, so each blank part gets its own fallback.
        AppendMetaRow(builder, "导出工具", NormalizeOrDefault(metadata.ToolName) + Resources.Messages.bZ() + NormalizeOrDefault(metadata.ToolVersion));
        AppendMetaRow(builder, "导出时间（UTC）", FormatTimestampText(exportedAtUtc));
        AppendMetaRow(builder, "导出时间（本地时区）", exportedAtLocalText);
        AppendMetaRow(builder, "操作员备注", NormalizeOrDefault(metadata.OperatorNote));
        builder.AppendLine("</table>");

        builder.AppendLine("<div class=\"count-grid\">");
        // Counts are formatted with the invariant culture so the report bytes do not depend on the
        // machine's culture.
        builder.Append(Resources.Messages.Bck())
            .Append(request.LiveRecords.Count.ToString(CultureInfo.InvariantCulture))
            .AppendLine(Resources.Messages.BcL());
        builder.Append(Resources.Messages.Bcl())
            .Append(request.RecoveredEvidence.Count.ToString(CultureInfo.InvariantCulture))
            .AppendLine(Resources.Messages.BcM());
        builder.AppendLine("</div>");

        builder.AppendLine("<div class=\"count-note\">注意：可恢复证据条目仅是 WAL 恢复引擎召回的同号候选证据，"
            + "何种程度上对应真实消息内容须以报告提示与搜索文件（<span class=\"mono\">Search_*.json</span>）"
            + "/ 对应微信数据库为准，本报告不作任何可读性判断，亦不构成司法鉴定意见、侦查结论或公证结论。</div>");

        builder.AppendLine("<div class=\"statement\">");
        builder.AppendLine("<h3>诚实边界声明</h3>");
        builder.AppendLine("<ol>");
        // Each note is encoded, so a note that holds markup shows as text rather than becoming
        // HTML.
        for (var index = 0; index < integrityNotes.Count; index++)
        {
            builder.Append("<li>").Append(Encode(integrityNotes[index])).AppendLine("</li>");
        }

        builder.AppendLine("</ol>");
        builder.AppendLine("</div>");
        builder.AppendLine("</section>");
    }

    private static void AppendSourceIntegrity(StringBuilder builder, IReadOnlyList<ForensicSourceArtifact> sourceArtifacts)
    {
        builder.AppendLine("<section class=\"chapter\">");
        builder.AppendLine("<h2>第一章　源文件完整性状态（溯源前置自检）</h2>");
        builder.AppendLine("<p class=\"chapter-intro\">对已解密/导出的数据库文件计算 SHA-256，用于日后复核时确认 数据文件自导出以来未被篡改（哈希不一致表示文件字节级内容已发生变化）。"
            + "报告本身与证据包完整性由同级 <span class=\"mono\">SHA256SUMS.txt</span> 提供（BSD 样式：<span class=\"mono\">&lt;HEX&gt;␣␣&lt;相对路径&gt;</span>）。</p>");

        // An empty list gets a fixed notice instead of an empty table; the manifest's
        // sourceArtifacts array is then empty.
        if (sourceArtifacts.Count == 0)
        {
            builder.AppendLine("<p class=\"empty\">（本次未登记源文件指纹；证据包清单中的 SourceArtifacts 将为空数组）</p>");
        }
        else
        {
            builder.AppendLine("<table class=\"data\">");
            builder.AppendLine(Resources.Messages.BcU());
            foreach (var artifact in sourceArtifacts)
            {
                // Every value from the request is encoded. The read-only column is one of two
                // fixed literals and is appended directly.
                builder.Append(Resources.Messages.nN()).Append(Encode(NormalizeOrDefault(artifact.Role)))
                    .Append(Resources.Messages.Bcu()).Append(Encode(NormalizeOrDefault(artifact.DisplayName)))
                    .Append(Resources.Messages.Bcu()).Append(Encode(FormatFileSize(artifact.FileSizeBytes)))
                    .Append(Resources.Messages.BcV()).Append(Encode(artifact.Sha256Hex))
                    .Append(Resources.Messages.Bcu()).Append(artifact.ReadOnlyVerified ? "是（导出未触碰原始目录）" : "否")
                    .AppendLine("</td></tr>");
            }

            builder.AppendLine(Resources.Messages.Bcw());
        }

        builder.AppendLine("</section>");
    }

    private static void AppendLiveEvidence(StringBuilder builder, IReadOnlyList<ForensicLiveRecord> liveRecords)
    {
        builder.AppendLine("<section class=\"chapter\">");
        builder.Append(Resources.Messages.BcY())
            .Append(liveRecords.Count.ToString(CultureInfo.InvariantCulture))
            .AppendLine(Resources.Messages.Bcy());
        builder.AppendLine(Resources.Messages.BcZ());

        // An empty list closes the section right away and returns, so no session markup is
        // written.
        if (liveRecords.Count == 0)
        {
            builder.AppendLine("<p class=\"empty\">（现场尚未导入可提取会话。若此处为空，不代表系统中不存在会话；"
                + "建议先执行选择性解密并在恢复界面中刷新。）</p>");
            builder.AppendLine("</section>");
            return;
        }

        // Groups keep the order in which each key first appears, and rows keep their input order.
        // A null SessionId joins the empty-key group, and keys differing only in case form
        // separate sessions.
        var grouped = liveRecords.GroupBy(static record => record.SessionId ?? string.Empty, StringComparer.Ordinal);
        var sessionIndex = 0;
        foreach (var session in grouped)
        {
            sessionIndex++;
            var sessionRows = session.ToList();
            // Takes the first non-blank title in the session. When none exists, the heading falls
            // back to the session key, or to the default label if the key is blank.
            var sessionTitle = sessionRows.Select(static row => row.SessionTitle).FirstOrDefault(static title => !string.IsNullOrWhiteSpace(title))
                ?? string.Empty;

            builder.AppendLine("<div class=\"session-block\">");
            builder.AppendLine("<div class=\"session-head\">");
            builder.Append("<h3>会话 ").Append(sessionIndex.ToString(CultureInfo.InvariantCulture))
                .Append(" · ").Append(Encode(string.IsNullOrWhiteSpace(sessionTitle) ? NormalizeOrDefault(session.Key) : sessionTitle))
                .Append(Resources.Messages.BDb());
            builder.Append("<div class=\"evidence-key\">Session：").Append(Encode(NormalizeOrDefault(session.Key)))
                .Append(" · 消息 ").Append(sessionRows.Count.ToString(CultureInfo.InvariantCulture))
                .AppendLine(" 条</div>");
            builder.AppendLine("</div>");

            builder.AppendLine("<table class=\"data\">");
            builder.AppendLine(Resources.Messages.BDD());
            // Row numbers restart at 1 in each session, while session numbers run across the whole
            // chapter.
            var rowIndex = 0;
            foreach (var row in sessionRows)
            {
                rowIndex++;
                // Each timestamp is shown in UTC and in local time. Content is encoded, and the
                // cell-content style keeps its line breaks.
                builder.Append(Resources.Messages.nN()).Append(rowIndex.ToString(CultureInfo.InvariantCulture))
                    .Append(Resources.Messages.Bcu()).Append(Encode(FormatTimestampText(row.TimestampUtc)))
                    .Append(Resources.Messages.BDd()).Append(Encode(FormatLocalTimestampText(row.TimestampUtc)))
                    .Append(Resources.Messages.BDE()).Append(Encode(ResolveSenderDisplayValue(row.Sender, row.IsSelf)))
                    .Append(Resources.Messages.Bcu()).Append(Encode(ResolveMessageTypeDisplayValue(row.MessageType)))
                    .Append(Resources.Messages.BDe()).Append(Encode(row.Content ?? string.Empty));
                // Provenance is written into the same cell, after the message content and before
                // the source table, file and record id.
                AppendLiveRowProvenance(builder, row);
                builder.Append(Resources.Messages.BDF()).Append(Encode(NormalizeOrDefault(row.SourceTable)))
                    .Append(Resources.Messages.BDf()).Append(Encode(NormalizeOrDefault(row.SourceFileName)))
                    .Append(Resources.Messages.BDf()).Append(Encode(NormalizeOrDefault(row.RecordId)))
                    .AppendLine(Resources.Messages.BDG());
            }

            builder.AppendLine(Resources.Messages.Bcw());
            builder.AppendLine("</div>");
        }

        builder.AppendLine("</section>");
    }

    /// <summary>
    /// 将关联附件（可选）的溯源信息作为一个内嵌元数据块追加到 Live 消息单元格中，
    /// 仅在所有附件溯源字段均为空时不输出任何内容。
    /// </summary>
    private static void AppendLiveRowProvenance(StringBuilder builder, ForensicLiveRecord record)
    {
        // Writes nothing only when both the attachment path and the hash are blank; either one
        // alone produces the block.
        if (string.IsNullOrWhiteSpace(record.AttachmentRelativePath)
            && string.IsNullOrWhiteSpace(record.AttachmentSha256))
        {
            return;
        }

        // When only a hash is present, the path slot shows NormalizeOrDefault's fallback.
        builder.Append(Resources.Messages.BDg())
            .Append(Encode(NormalizeOrDefault(record.AttachmentRelativePath)));
        // Only the first 12 characters of the attachment hash are shown.
        if (!string.IsNullOrWhiteSpace(record.AttachmentSha256))
        {
            builder.Append(Resources.Messages.BDH())
                .Append(Encode(ShortenSha256(record.AttachmentSha256)));
        }

        builder.Append("</div>");
    }

    private static void AppendRecoveredEvidence(StringBuilder builder, IReadOnlyList<ForensicRecoveredEvidenceRecord> recoveredEvidence)
    {
        builder.AppendLine("<section class=\"chapter\">");
        builder.Append(Resources.Messages.BDI())
            .Append(recoveredEvidence.Count.ToString(CultureInfo.InvariantCulture))
            .AppendLine(Resources.Messages.Bcy());
        builder.AppendLine("<p class=\"chapter-intro\">本章为恢复引擎从 <span class=\"mono\">-wal</span> 侧车及 WAL 索引文件中召回的“同号/疑似”碎片，"
            + "<strong>不单独构成</strong>已投递事实；本表不作任何可读性判断（类型/来源/置信度仅表示“召回命中该字段”）。</p>");

        // An empty list closes the section right away and returns, so no evidence cards are
        // written.
        if (recoveredEvidence.Count == 0)
        {
            builder.AppendLine("<p class=\"empty\">（本次可恢复来源未召回任何条目。<strong>这不表示“不存在已删除消息”</strong>，"
                + "请结合第一章文件指纹、来源库与恢复引擎日志复核。）</p>");
            builder.AppendLine("</section>");
            return;
        }

        // Numbering runs across all records in input order, so Recovered #3 is always the third
        // record passed in.
        var index = 0;
        foreach (var record in recoveredEvidence)
        {
            index++;
            builder.AppendLine("<div class=\"evidence-card\">");
            builder.AppendLine("<div class=\"evidence-head\">");
            builder.Append("<span class=\"badge\">Recovered #")
                .Append(index.ToString(CultureInfo.InvariantCulture))
                .Append("</span>");
            builder.Append("<span class=\"evidence-key\">证据键 ").Append(Encode(NormalizeOrDefault(record.EvidenceKey)))
                .AppendLine("</span>");
            builder.AppendLine("</div>");

            builder.AppendLine("<table class=\"kv\">");
            // Every value is normalized and encoded through AppendKeyValueRow; a missing timestamp
            // shows as one fallback cell.
            AppendKeyValueRow(builder, "证据分类", ResolveClassificationDisplayValue(record.Classification));
            AppendKeyValueRow(builder, "恢复方法", NormalizeOrDefault(record.RecoveryMethod));
            AppendKeyValueRow(builder, "置信度", NormalizeOrDefault(record.ConfidenceLevel));
            AppendKeyValueRow(builder, "时间戳（UTC）", FormatNullableUtcTimestampText(record.TimestampUtc));
            AppendKeyValueRow(builder, "发送人", NormalizeOrDefault(record.Sender));
            AppendKeyValueRow(builder, "解密状态", NormalizeOrDefault(record.DecodeStatus));
            builder.AppendLine("</table>");

            // 候选内容放入单独的受限容器。
            builder.Append("<div class=\"evidence-content\">")
                .Append(Encode(record.Content ?? string.Empty))
                .AppendLine("</div>");

            builder.AppendLine("<div class=\"evidence-key\">证据溯源</div>");
            builder.Append("<div class=\"mono\">来源库：").Append(Encode(NormalizeOrDefault(record.SourceFileName))).AppendLine("</div>");
            // Shows the full source hash and its short form; a null hash leaves the full field
            // empty while the short form shows the fallback.
            builder.Append("<div class=\"mono\">来源文件 SHA-256：").Append(Encode(record.SourceFileSha256 ?? string.Empty))
                .Append("　|　SHA-256（摘要）：").Append(Encode(ShortenSha256(record.SourceFileSha256))).AppendLine(Resources.Messages.BDr());
            // Each position value shows its number, or the fallback when it is null, so 0 stays
            // distinct from unknown.
            builder.Append("<div class=\"mono\">WAL 槽 ID：").Append(Encode(FormatNullableLong(record.WalSlotNumber)))
                .Append(" · 页号：").Append(Encode(FormatNullableLong(record.PageNumber)))
                .Append(" · 页内偏移：").Append(Encode(FormatNullableLong(record.OffsetInPage)))
                .Append(" · 文件偏移：").Append(Encode(FormatNullableLong(record.FileByteOffset)))
                .AppendLine("</div>");
            builder.AppendLine("</div>");
            // Appended after the card's closing div, once per record.
            builder.AppendLine(Resources.Messages.BDU());
        }

        builder.AppendLine("</section>");
    }

    /// <summary>
    /// Same markup as AppendMetaRow; both encode the label and the value.
    /// </summary>
    private static void AppendKeyValueRow(StringBuilder builder, string key, string value)
    {
        builder.Append("<tr><th>").Append(Encode(key)).Append("</th><td>").Append(Encode(value)).AppendLine("</td></tr>");
    }

    /// <summary>
    /// These resource lines are appended without encoding, so each must already be valid markup;
    /// the last line closes the chapter section.
    /// </summary>
    private static void AppendLimitations(StringBuilder builder)
    {
        builder.AppendLine(Resources.Messages.BDu());
        builder.AppendLine(Resources.Messages.BDV());
        builder.AppendLine(Resources.Messages.BDv());
        builder.AppendLine(Resources.Messages.BDW());
        builder.AppendLine(Resources.Messages.BDw());
        builder.AppendLine(Resources.Messages.BDX());
        builder.AppendLine(Resources.Messages.BDx());
        builder.AppendLine(Resources.Messages.BDY());
        builder.AppendLine(Resources.Messages.BDy());
        builder.AppendLine(Resources.Messages.BDZ());
        builder.AppendLine("</section>");
    }

    private static void AppendMetaRow(StringBuilder builder, string key, string value)
    {
        builder.Append("<tr><th>").Append(Encode(key)).Append("</th><td>").Append(Encode(value)).AppendLine("</td></tr>");
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers may pass null fields directly.
    /// </summary>
    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Null, empty or whitespace-only input returns the default label; other text returns
    /// unchanged, with no trimming.
    /// </summary>
    private static string NormalizeOrDefault(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? Resources.Messages.np() : value;
    }

    /// <summary>发送人展示值：优先使用记录中的发送人；为空时按是否本人发送回退为对应的默认标签。</summary>
    private static string ResolveSenderDisplayValue(string? sender, bool isSelf)
    {
        if (!string.IsNullOrWhiteSpace(sender))
        {
            return sender;
        }

        // A record with no sender shows Resources.Messages.BDz() when IsSelf is set, and the
        // general default otherwise.
        return isSelf ? Resources.Messages.BDz() : Resources.Messages.np();
    }

    /// <summary>
    /// 将 message 库的数值型“消息类型”（message_type）映射为人类可读标签。
    /// 未知类型使用默认标签，并附带原始编号。
    /// </summary>
    private static string ResolveMessageTypeDisplayValue(int messageType)
    {
        // Codes not listed here fall through to the default arm rather than throwing.
        var label = messageType switch
        {
            1 => Resources.Messages.Wl(),
            3 => Resources.Messages.WM(),
            34 => Resources.Messages.WP(),
            37 => Resources.Messages.BdA(),
            42 => Resources.Messages.Bda(),
            43 => Resources.Messages.DO(),
            47 => Resources.Messages.Go(),
            48 => Resources.Messages.BdB(),
            49 => Resources.Messages.Bdb(),
            50 => Resources.Messages.BdC(),
            10000 => Resources.Messages.Bdc(),
            10002 => Resources.Messages.BdD(),
            _ => Resources.Messages.Dq()
        };

        // The raw number is always appended, so an unmapped code such as 9999 still shows its
        // value next to the default label.
        return label + Resources.Messages.jE() + messageType.ToString(CultureInfo.InvariantCulture) + Resources.Messages.hg();
    }

    /// <summary>将证据分类键映射为带原始键名的人类可读分类。</summary>
    private static string ResolveClassificationDisplayValue(string? classification)
    {
        // Null is compared as an empty string, and every comparison with the six keys is exact and
        // ordinal.
        var key = classification ?? string.Empty;
        string label;
        if (key == Resources.Messages.Bdd())
        {
            label = Resources.Messages.Bdg();
        }
        else if (key == Resources.Messages.BdE())
        {
            label = Resources.Messages.BdH();
        }
        else if (key == Resources.Messages.Bde())
        {
            label = Resources.Messages.Bdh();
        }
        else if (key == Resources.Messages.BdF())
        {
            label = Resources.Messages.BdI();
        }
        else if (key == Resources.Messages.Bdf())
        {
            label = Resources.Messages.Bdi();
        }
        else if (key == Resources.Messages.BdG())
        {
            label = Resources.Messages.BdJ();
        }
        else
        {
            label = string.Empty;
        }

        // Checked after matching; a blank key always returns the default label whatever was
        // matched.
        if (string.IsNullOrWhiteSpace(key))
        {
            return Resources.Messages.np();
        }

        // An unknown key is shown as given with no label; a known key shows the key followed by
        // its label.
        return string.IsNullOrEmpty(label)
            ? key
            : key + Resources.Messages.jE() + label + Resources.Messages.hg();
    }

    private static string FormatTimestampText(DateTime value)
    {
        // default(DateTime), which is DateTime.MinValue, counts as missing and shows the default
        // label instead of a converted time.
        if (value == default)
        {
            return Resources.Messages.np();
        }

        // Unspecified values are taken as UTC here too, so they display their clock reading
        // unchanged.
        var utc = NormalizeUtc(value);
        return utc.ToString(Resources.Messages.fn(), CultureInfo.InvariantCulture) + Resources.Messages.Bdj();
    }

    private static string FormatLocalTimestampText(DateTime value)
    {
        if (value == default)
        {
            return Resources.Messages.np();
        }

        // A DateTimeOffset built from a Utc-kind value has offset zero; ToLocalTime then applies
        // the machine's zone and offset for that instant.
        var localValue = new DateTimeOffset(NormalizeUtc(value)).ToLocalTime();
        return localValue.ToString(Resources.Messages.fn(), CultureInfo.InvariantCulture) + Resources.Messages.BdK()
            + FormatTimestampOffsetText(localValue.Offset) + Resources.Messages.cr();
    }

    private static string FormatNullableUtcTimestampText(DateTime? value)
    {
        // Null and default both count as missing, so a record carrying only DateTime.MinValue
        // shows the default label.
        if (!value.HasValue || value.Value == default)
        {
            return Resources.Messages.np();
        }

        // Shows the UTC text, then the local text, including the offset, as a single value.
        return FormatTimestampText(value.Value) + Resources.Messages.vz() + FormatLocalTimestampText(value.Value);
    }

    private static string FormatTimestampOffsetText(TimeSpan value)
    {
        // The sign comes from the original offset, while the digits come from its absolute value,
        // so -05:30 gives '-', 5 and 30.
        var sign = value < TimeSpan.Zero ? '-' : '+';
        var normalized = value.Duration();
        return string.Concat(
            sign,
            normalized.Hours.ToString(Resources.Messages.vu(), CultureInfo.InvariantCulture),
            ':',
            normalized.Minutes.ToString(Resources.Messages.vu(), CultureInfo.InvariantCulture));
    }

    private static string FormatNullableLong(long? value)
    {
        if (!value.HasValue)
        {
            return Resources.Messages.np();
        }

        // Formatted with the invariant culture, so values have no group separators that depend on
        // the culture.
        return value.Value.ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatFileSize(long sizeBytes)
    {
        // A negative size is treated as unknown and shows the default label.
        if (sizeBytes < 0)
        {
            return Resources.Messages.np();
        }

        var raw = sizeBytes.ToString(Resources.Messages.Bdk(), CultureInfo.InvariantCulture) + Resources.Messages.hk();
        // Below 1024 only the exact byte count is shown.
        if (sizeBytes < 1024)
        {
            return raw;
        }

        double size = sizeBytes;
        var units = new[] { Resources.Messages.bw(), Resources.Messages.bX(), Resources.Messages.bx(), Resources.Messages.bY() };
        var unitIndex = -1;
        // Divides by 1024 until the value drops below 1024 or the last unit is reached. 1536 stops
        // at 1.5 with units[0], 5,242,880 stops at 5 with units[1], and larger values stay on
        // units[3].
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // The exact byte count always comes first, with the scaled value and its unit added after
        // it.
        return raw + Resources.Messages.jE() + size.ToString(Resources.Messages.by(), CultureInfo.InvariantCulture) + Resources.Messages.bZ() + units[unitIndex] + Resources.Messages.hg();
    }

    private static string ShortenSha256(string? sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256))
        {
            return Resources.Messages.np();
        }

        var trimmed = sha256.Trim();
        // Values of 12 characters or fewer are returned trimmed and in full; longer ones keep
        // their first 12 characters followed by Resources.Messages.uz().
        return trimmed.Length > 12 ? trimmed.Substring(0, 12) + Resources.Messages.uz() : trimmed;
    }

    /// <summary>
    /// Created once and reused. Indentation is part of the hashed manifest bytes, so changing it
    /// changes every later manifest hash.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Shared by the manifest and the checksum list so that neither file starts with a byte order
    /// mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
