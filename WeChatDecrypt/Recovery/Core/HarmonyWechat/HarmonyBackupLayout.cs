namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

/// <summary>鸿蒙备份布局检测结果（当前以 <c>com.tencent.mm</c> 应用主目录为根）。</summary>
public sealed record HarmonyBackupLayout
{
    /// <summary>应用备份根目录（通常为 <c>.db_storage/apps/com.tencent.mm</c>）。</summary>
    public required string Root { get; init; }

    /// <summary>检测到的鸿蒙备份特征摘要，供日志与 CLI 展示。</summary>
    public required IReadOnlyList<string> Evidence { get; init; }

    /// <summary>已发现的微信 db_storage 分片路径（已排序）。</summary>
    public required IReadOnlyList<string> WechatShards { get; init; }

    /// <summary>根目录存在 <c>manage.json</c>（鸿蒙备份布局最强信号）。</summary>
    public bool HasManageJson { get; init; }

    /// <summary>存在华为 HarmonyNext <c>backupInfo.json</c>（多为鸿蒙备份容器）。</summary>
    public bool HasHarmonyNextInfoJson { get; init; }

    /// <summary>综合判定：可归类为鸿蒙/HarmonyNext 微信备份布局。</summary>
    public bool IsHarmonyBackup { get; init; }

    /// <summary>是否存在阿里塔（<c>alita</c>）子树布局。</summary>
    public bool HasAlitaLayout { get; init; }

    /// <summary>阿里塔 <c>common_account.db</c> 绝对路径（无则为 <c>null</c>）。</summary>
    public string? AlitaCommonAccountDb { get; init; }

    /// <summary>阿里塔 <c>wechat_account</c> 下的联系人数据库文件（已排序）。</summary>
    public IReadOnlyList<string> AlitaContactDatabases { get; init; } = Array.Empty<string>();

    /// <summary>阿里塔 <c>wechat_message</c> 内「消息存储目录集合」分卷根目录（已排序）。</summary>
    public IReadOnlyList<string> AlitaMessageRoots { get; init; } = Array.Empty<string>();

    /// <summary>阿里塔 <c>wechat_image</c> 下与消息侧类似的头像/缓存根目录（已排序）。</summary>
    public IReadOnlyList<string> AlitaHeadImageRoots { get; init; } = Array.Empty<string>();
}
