using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// 导入相关方法的接口。
/// </summary>
public interface IImportService
{
    /// <summary>从 JSON 文件导入联系人 / 会话列表。</summary>
    Task<ImportResult> ImportContactsAsync(string jsonPath, CancellationToken cancellationToken = default);

    /// <summary>从单个 TXT 文件导入指定会话的聊天记录。</summary>
    Task<ImportResult> ImportChatAsync(string txtPath, string username, CancellationToken cancellationToken = default);

    /// <summary>一键导入 exportDir 下的数据。</summary>
    Task<ImportResult> ImportAllAsync(string exportDir, CancellationToken cancellationToken = default);
}
