namespace WeChatDecrypt.Recovery.Core.Licensing;

/// <summary>
/// 预览模式文本脱敏的字段类型，决定保留长度与是否保留文件扩展名。
/// </summary>
public enum PreviewRedactionKind
{
    /// <summary>聊天正文、已删除原文、证据预览：前 3 字 + 遮蔽。</summary>
    Text,

    /// <summary>摘要片段：前 2 字 + 遮蔽。</summary>
    Snippet,

    /// <summary>文件名：保留扩展名，仅遮蔽主体。</summary>
    FileName,

    /// <summary>电话号码：保留前 3 位与后 2 位。</summary>
    Phone,
}
