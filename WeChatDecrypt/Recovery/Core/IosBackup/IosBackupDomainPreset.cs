namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>脱离具体产品的 iOS 域匹配词典：把用户可见的域分类（App 数据 / App 组件 / WiFi 偏好 / 系统全局）
/// 明确映射回 iOS 备份里真实的 Domain 与相对路径形态。
/// Domain 与相对路径前缀都是入口参数的一部分，不写死任何单一产品的前缀。</summary>
public sealed class IosBackupDomainPreset
{
    /// 备份记录里的精确 Domain（大小写敏感）。
    public required string Domain { get; init; }

    /// 它所属的用户可见分类（App 数据 / App 组件 / WiFi 偏好 / 系统全局），纯提示，不参与匹配。
    public required IosBackupDomainCategory Category { get; init; }

    /// 供 CLI/UI 展示的人话名（不是 Domain）。
    public required string DisplayName { get; init; }

    /// 与 Domain 对应的主要相对路径前缀;空表示该分类是整域提取，不设路径过滤。
    public IReadOnlyList<string> RelativePathPrefixes { get; init; } = Array.Empty<string>();
}
