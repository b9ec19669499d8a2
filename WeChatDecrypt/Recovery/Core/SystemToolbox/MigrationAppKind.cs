namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>可迁移数据的应用种类。</summary>
public enum MigrationAppKind
{
    WeChat,
}
