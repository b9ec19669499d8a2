/*
 * Immutable per-database result of a key coverage probe. It records which stages succeeded: file
 * present, key present, HMAC valid, SQLite opened and quick check passed. It also holds table and
 * record counts, optional WAL replay snapshot data and the final State. Computed properties turn
 * Capability and State into fixed Chinese display labels, with fallbacks when Capability is
 * missing.
 */
using WeChatDecrypt.Recovery.Core.Crypto;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Models;

public sealed record DatabaseKeyCoverageItem
{
    public required string RelativePath { get; init; }

    public required string DatabasePath { get; init; }

    public DatabaseCapabilityDefinition? Capability { get; init; }

    public bool FileExists { get; init; }

    public bool KeyPresent { get; init; }

    public bool HmacValid { get; init; }

    public bool SqliteOpened { get; init; }

    public bool QuickCheckPassed { get; init; }

    public string QuickCheckDetail { get; init; } = string.Empty;

    /// <summary>
    /// 快速体检的实际范围。数据库扫描固定为 integrity_check；
    /// 会话导入仅为当前命中会话执行 quick_check。
    /// </summary>
    public DatabaseQuickCheckScope QuickCheckScope { get; init; }

    public int TableCount { get; init; }

    public long RecordCount { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so readers get no null unless an initializer supplies one.
    /// </summary>
    public IReadOnlyDictionary<string, long> RecordCountsByTable { get; init; }
        = new Dictionary<string, long>();

    /// <summary>
    /// 记录被选中的 SQLCipher 密文 profile，不复制任何密钥材料。
    /// </summary>
    public string? CipherProfile { get; init; }

    /// <summary>
    /// A snapshot and StorageSnapshotError are separate properties, so the record can carry either,
    /// both or neither.
    /// </summary>
    public SqlCipherWalReplayReport? StorageSnapshot { get; init; }

    public string? StorageSnapshotError { get; init; }

    public string Warning { get; init; } = string.Empty;

    public string ErrorReason { get; init; } = string.Empty;

    public required DatabaseCoverageState State { get; init; }

    /// <summary>
    /// Uses a fixed label when Capability is null.
    /// </summary>
    public string CapabilityDisplayName => this.Capability?.DisplayName ?? "未知数据库";

    public string ParserDisplayName => this.Capability is null
        ? "不识别"
        : $"{this.Capability.ParserName} / {this.Capability.IntegrationDisplayName}";

    /// <summary>
    /// Any State not listed here, including the success state, shows the success label, so a newly
    /// added enum member would display as success until it gets its own case.
    /// </summary>
    public string StateDisplayName => this.State switch
    {
        DatabaseCoverageState.MissingFile => "文件缺失",
        DatabaseCoverageState.OutsideAccountRoot => "账号外",
        DatabaseCoverageState.MissingKey => "缺少密钥",
        DatabaseCoverageState.InvalidKey => "密钥无效",
        DatabaseCoverageState.DecryptFailed => "解密失败",
        DatabaseCoverageState.SqliteOpenFailed => "SQLite 打开失败",
        DatabaseCoverageState.IntegrityCheckFailed => "完整性检查失败",
        DatabaseCoverageState.RecordCountFailed => "记录计数失败",
        DatabaseCoverageState.SkippedTooSmall => "跳过：文件过小",
        _ => "成功",
    };
}
