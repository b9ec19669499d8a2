/*
 * Recovers deleted message candidates from the chat shards found in a backup folder and bundles
 * them into one report. The layout detector lists the shards first, and the run stops early with a
 * note when there are none. Each shard is then prepared into the work directory, decrypted with
 * the optional key, and only shards that end up as plaintext are scanned. Candidates from all
 * scans are merged in shard order with a first-seen-wins signature check. Notes collect skipped,
 * failed and undecryptable shards along the way.
 */
using System.Text;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyBackupRecoveryRequest
{
	public required string BackupRoot { get; init; }
	public required string WorkRoot { get; init; }
	public string? KeyOrPassphrase { get; init; }
	/// <summary>
	/// Passed straight through to the scanner as MaxPages for every shard.
	/// </summary>
	public int MaxPagesPerShard { get; init; }
	public bool IncludeLiveCells { get; init; }
}

public sealed record HarmonyBackupRecoveryReport
{
	public required string BackupRoot { get; init; }
	public required HarmonyBackupLayout Layout { get; init; }
	public required IReadOnlyList<SqliteShardPreparation> Shards { get; init; }
	public required IReadOnlyList<HarmonyShardScanReport> Scans { get; init; }
	public required IReadOnlyList<HarmonyDeletedMessageCandidate> Candidates { get; init; }
	public int CrossShardDuplicateCount { get; init; }
	public int IntraShardDuplicateCount { get; init; }
	public required IReadOnlyList<string> Notes { get; init; }

	public int ScannedShardCount => Scans.Count;
	/// <summary>
	/// Only plaintext shards are scanned, so ScannedShardCount plus SkippedShardCount always equals
	/// Shards.Count.
	/// </summary>
	public int SkippedShardCount => Shards.Count(s => !s.HasPlaintext);
	public bool NoCandidates => Candidates.Count == 0;
};

public static class HarmonyWechatBackupRecoveryService
{
	private const int SqliteHeaderSize = 16;
	private static readonly byte[] SqliteHeaderBytes = Encoding.ASCII.GetBytes("SQLite format 3\0");

	public static async Task<HarmonyBackupRecoveryReport> RecoverAsync(
		HarmonyBackupRecoveryRequest request,
		IProgress<string>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		if (string.IsNullOrWhiteSpace(request.BackupRoot))
			throw new ArgumentException("备份目录为空。", nameof(request));
		if (string.IsNullOrWhiteSpace(request.WorkRoot))
			throw new ArgumentException("工作目录为空。", nameof(request));

		// Paths are made absolute once, so the report and every shard step see the same resolved
		// locations.
		string backupRoot = Path.GetFullPath(request.BackupRoot);
		string workRoot = Path.GetFullPath(request.WorkRoot);
		var notes = new List<string>();

		var layout = HarmonyWechatBackupLayoutDetector.Detect(backupRoot);
		progress?.Report("已识别备份结构。");

		// A non-Harmony layout with at least one shard is still processed, and a note records that
		// fallback.
		if (!layout.IsHarmonyBackup)
		{
			if (layout.WechatShards.Count == 0)
			{
				notes.Add("目录下没有 com.tencent.mm 下的 XRecordDatabase 分片，无法恢复。");
				// This returns before the work subdirectories are created, so nothing is written
				// to disk in this case.
				return EmptyReport(backupRoot, layout, notes);
			}

			notes.Add($"发现 {layout.WechatShards.Count} 个 com.tencent.mm shard 文件，按 SQLite 备份恢复继续处理。");
		}

		string preparedDir = Path.Combine(workRoot, "prepared");
		string reportsDir = Path.Combine(workRoot, "reports");
		Directory.CreateDirectory(preparedDir);
		Directory.CreateDirectory(reportsDir);

		var preparations = new List<SqliteShardPreparation>();
		var scans = new List<HarmonyShardScanReport>();

		int index = 0;
		foreach (string shardPath in layout.WechatShards)
		{
			// Cancellation is checked before each shard, and the exception discards everything
			// gathered so far.
			cancellationToken.ThrowIfCancellationRequested();
			index++;
			progress?.Report($"[{index}/{layout.WechatShards.Count}] 准备 {Path.GetFileName(shardPath)}");

			SqliteShardPreparation preparation = await SqliteShardPreparer.PrepareAsync(
				sourcePath: shardPath,
				preparedDir: preparedDir,
				reportsDir: reportsDir,
				ordinal: index,
				keyOrPassphrase: request.KeyOrPassphrase,
				cancellationToken: cancellationToken).ConfigureAwait(false);

			preparations.Add(preparation);

			// A shard that needs a key or is unsupported is still kept in preparations, so it
			// shows up in the report.
			if (!preparation.HasPlaintext)
				continue;

			HarmonyShardScanReport scan = HarmonyWechatShardScanner.Scan(
				preparation.PreparedPath,
				new HarmonyShardScanOptions
				{
					MaxPages = request.MaxPagesPerShard,
					IncludeLiveCells = request.IncludeLiveCells
				});
			scans.Add(scan);

			// A failed scan stays in scans, and whatever candidates it holds are still merged
			// below.
			if (!scan.Succeeded)
				notes.Add($"{Path.GetFileName(shardPath)}: 扫描失败: {scan.FailureReason}");
		}

		// 分片摘要去重：
		// - (Talker, CreateTime, IsSender, ContentSha256) 完全相同 → 跨分片重复，保留先出现的那条（先见者胜）。
		// - 仅同一分片内重复 → 算作分片内重复计数但不影响主输出。
		var candidates = new List<HarmonyDeletedMessageCandidate>();
		var seenSignatures = new HashSet<string>(StringComparer.Ordinal);
		int crossDup = 0;
		// Duplicates within one shard are counted by the scanner, so here they are only summed.
		int intraDup = scans.Sum(s => s.DuplicateCount);

		foreach (var scan in scans)
		{
			foreach (var c in scan.Candidates)
			{
				// Missing parts become "?", and a missing hash falls back to the page offset. For
				// example, talker "a" with no CreateTime, IsSender true and offset 40 gives
				// "a|?|True|@40".
				string signature = $"{c.Talker}|{c.CreateTime?.ToString() ?? "?"}|{c.IsSender?.ToString() ?? "?"}|{c.ContentSha256 ?? $"@{c.OffsetInPage}"}";
				// Scans are visited in shard order, so the copy from the earliest shard is the one
				// kept.
				if (!seenSignatures.Add(signature))
				{
					crossDup++;
					continue;
				}
				candidates.Add(c);
			}
		}

		if (preparations.Any(s => s.State == SqliteShardCryptoState.NeedsKey))
			notes.Add("部分分片需要密钥才能解密，已跳过；请重试并提供鸿蒙端密钥。");
		if (preparations.Any(s => s.State == SqliteShardCryptoState.Unsupported))
			notes.Add("部分分片格式不可识别（既非明文 SQLite 也不在已知 HarmonyOS 加密列表中）。");

		// This note is added on every full run, after the conditional notes.
		notes.Add("未做任何写库/写磁盘的恢复，本次产物均位于工作目录供分析。");

		return new HarmonyBackupRecoveryReport
		{
			BackupRoot = backupRoot,
			Layout = layout,
			Shards = preparations,
			Scans = scans,
			Candidates = candidates,
			CrossShardDuplicateCount = crossDup,
			IntraShardDuplicateCount = intraDup,
			Notes = notes
		};
	}

	/// <summary>
	/// Used only for the no-shard exit, so every list is empty and both duplicate counts are zero.
	/// </summary>
	private static HarmonyBackupRecoveryReport EmptyReport(
		string backupRoot,
		HarmonyBackupLayout layout,
		IReadOnlyList<string> notes) => new()
	{
		BackupRoot = backupRoot,
		Layout = layout,
		Shards = Array.Empty<SqliteShardPreparation>(),
		Scans = Array.Empty<HarmonyShardScanReport>(),
		Candidates = Array.Empty<HarmonyDeletedMessageCandidate>(),
		CrossShardDuplicateCount = 0,
		IntraShardDuplicateCount = 0,
		Notes = notes
	};
}
