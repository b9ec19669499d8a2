/*
 * Imports exported chat data into the offline store: a contacts JSON list and per-chat TXT logs.
 * ImportAllAsync scans an export directory, first calls ImportContactsAsync on contacts.json and
 * then ImportChatAsync on each eligible TXT file, summing the results. Each public method catches
 * every exception and returns it as a failed ImportResult with a message and elapsed time, so
 * callers check Success rather than catching. ParseChatFile turns log lines into MessageInfo
 * records, which are saved under the username taken from the file name.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 数据导入服务实现
/// 负责解析导出的 JSON 和 TXT 文件并存储到 SQLite 数据库
/// </summary>
public class ImportService : IImportService
{
    /// <summary>
    /// Every import goes through this store; contacts and messages are saved with separate calls
    /// and are not grouped into one operation.
    /// </summary>
    private readonly IOfflineDataStore _dataStore;

    public ImportService(IOfflineDataStore dataStore)
    {
        _dataStore = dataStore;
    }

    /// <summary>
    /// 导入联系人数据
    /// </summary>
    public async Task<ImportResult> ImportContactsAsync(string jsonPath, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new ImportResult();

        try
        {
            if (!File.Exists(jsonPath))
            {
                // Thrown only to reach the catch below, which turns it into a failed result, so
                // the method itself never throws.
                throw new FileNotFoundException("联系人 JSON 文件不存在: " + jsonPath);
            }

            var json = await File.ReadAllTextAsync(jsonPath, cancellationToken);
            var contacts = JsonSerializer.Deserialize<List<ContactInfo>>(json);

            // Both a null deserialization (the JSON text "null") and an empty array count as
            // failures.
            if (contacts == null || contacts.Count == 0)
            {
                throw new InvalidDataException("未能从 JSON 文件中解析到任何联系人数据");
            }

            await _dataStore.SaveContactsAsync(contacts, cancellationToken);

            result.Success = true;
            result.ImportedContacts = contacts.Count;
            result.Duration = stopwatch.Elapsed;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "导入联系人失败: " + ex.Message;
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// 导入单个聊天记录
    /// </summary>
    public async Task<ImportResult> ImportChatAsync(string txtPath, string username, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new ImportResult();

        try
        {
            if (!File.Exists(txtPath))
            {
                throw new FileNotFoundException("聊天记录文件不存在: " + txtPath);
            }

            // Parsing is synchronous, so the token only reaches the save call and not the file
            // read.
            var messages = ParseChatFile(txtPath, username);

            if (messages.Count == 0)
            {
                throw new InvalidDataException("聊天记录文件中没有有效的消息数据");
            }

            await _dataStore.SaveMessagesAsync(username, messages, cancellationToken);

            result.Success = true;
            // This method always imports exactly one chat, so ImportAllAsync can add results up
            // chat by chat.
            result.ImportedChats = 1;
            result.TotalMessages = messages.Count;
            result.Duration = stopwatch.Elapsed;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "导入聊天记录失败: " + ex.Message;
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// 导入整个目录的所有数据
    /// </summary>
    public async Task<ImportResult> ImportAllAsync(string exportDir, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new ImportResult();

        try
        {
            if (!Directory.Exists(exportDir))
            {
                throw new DirectoryNotFoundException("导出目录不存在: " + exportDir);
            }

            var totalMessages = 0;
            var importedChats = 0;
            var chatErrors = new List<string>();

            // 1. 导入联系人
            var contactsJsonPath = Path.Combine(exportDir, "contacts.json");
            if (File.Exists(contactsJsonPath))
            {
                // A failed contacts import only leaves ImportedContacts at zero; it adds nothing
                // to the errors and does not change the overall Success.
                var contactsResult = await ImportContactsAsync(contactsJsonPath, cancellationToken);
                if (contactsResult.Success)
                {
                    result.ImportedContacts = contactsResult.ImportedContacts;
                }
            }

            // 2. 导入聊天记录
            var txtFiles = Directory.EnumerateFiles(exportDir, "*.txt")
                .Where(f => !f.EndsWith("_error.txt"));

            // Only files directly inside exportDir are listed, and names ending in "_error.txt"
            // are left out.
            foreach (var txtPath in txtFiles)
            {
                // A cancellation thrown here is caught by the outer catch, so the result reports
                // zero chats and messages even if some were already saved. A cancellation inside
                // ImportChatAsync is instead returned as that chat's error, and this check ends
                // the loop on the next file.
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = Path.GetFileNameWithoutExtension(txtPath);
                var underscoreIndex = fileName.IndexOf('_');

                // A name with no underscore, a leading underscore or a trailing one yields no
                // username, so the file is skipped without being reported. The first underscore
                // splits the name, so "a_wxid_c" gives username "wxid_c".
                if (underscoreIndex <= 0 || underscoreIndex >= fileName.Length - 1)
                {
                    // 文件名格式不正确: {昵称}_{用户名}.txt
                    continue;
                }

                var username = fileName.Substring(underscoreIndex + 1);
                var chatResult = await ImportChatAsync(txtPath, username, cancellationToken);

                // Failed chats are left out of the counts and their errors are collected, so the
                // overall result reports them.
                if (chatResult.Success)
                {
                    importedChats++;
                    totalMessages += chatResult.TotalMessages;
                }
                else
                {
                    chatErrors.Add(Path.GetFileName(txtPath) + ": " + chatResult.ErrorMessage);
                }
            }

            // With no TXT files, or only skipped ones, the import still succeeds with zero chats.
            result.Success = chatErrors.Count == 0;
            if (chatErrors.Count > 0)
            {
                result.ErrorMessage = string.Join(Environment.NewLine, chatErrors);
            }
            result.ImportedChats = importedChats;
            result.TotalMessages = totalMessages;
            result.Duration = stopwatch.Elapsed;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "导入数据失败: " + ex.Message;
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// 解析聊天记录文件
    /// </summary>
    private List<MessageInfo> ParseChatFile(string filePath, string username)
    {
        var messages = new List<MessageInfo>();
        var lines = File.ReadAllLines(filePath);

        // 匹配格式: [2025-06-12 20:40:44] {发送人}: {消息内容}
        var regex = new Regex(@"^\[(.*?)\]\s+(.*?):\s+(.*)$");

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var match = regex.Match(line);
            if (match.Success)
            {
                var timeStr = match.Groups[1].Value;
                var sender = match.Groups[2].Value;
                var content = match.Groups[3].Value;

                // TryParse uses the current culture, so a timestamp it cannot read drops the line
                // without an error.
                if (!DateTime.TryParse(timeStr, out var time)) continue;
                // Only the literal sender names "我" or "Me" (any case) mark a message as sent by
                // the account owner.
                var isSender = sender == "我" || sender.Equals("Me", StringComparison.OrdinalIgnoreCase);

                // 尝试适配多种类型格式
                var messageType = 1; // 默认为 1 文本

                // The first marker found decides the type, so content holding both "[图片]" and
                // "[文件]" becomes 3.
                if (content.Contains("[图片]") || content.Contains("[Image]"))
                    messageType = 3;
                else if (content.Contains("[语音]"))
                    messageType = 34;
                else if (content.Contains("[视频(号)]"))
                    messageType = 43;
                else if (content.Contains("[表情]") || content.Contains("[动画表情]"))
                    messageType = 47;
                else if (content.Contains("[文件]") || content.Contains("[File]"))
                    messageType = 49;

                // The DateTimeOffset constructor applies the machine's local offset to the parsed
                // time, so the stored Unix seconds depend on the importing computer's time zone.
                var msg = new MessageInfo
                {
                    Username = username,
                    Content = content,
                    SenderName = sender,
                    IsSender = isSender,
                    CreateTime = new DateTimeOffset(time).ToUnixTimeSeconds(),
                    MessageType = messageType
                };

                messages.Add(msg);
            }
            else
            {
                // 处理不规范的行（例如单纯的话或系统信息）
                var fallbackRegex = new Regex(@"^\[(.*?)\]\s+(.*)$");
                // Only lines that still start with a bracketed timestamp are kept; lines without
                // one, such as continuation lines of a multi-line message, are dropped.
                var fallbackMatch = fallbackRegex.Match(line);

                if (fallbackMatch.Success)
                {
                    var timeStr = fallbackMatch.Groups[1].Value;
                    var content = fallbackMatch.Groups[2].Value;
                    if (!DateTime.TryParse(timeStr, out var time)) continue;

                    // Lines without a "sender: " part are stored as incoming system messages with
                    // fixed sender and type.
                    var msg = new MessageInfo
                    {
                        Username = username,
                        Content = content,
                        SenderName = "系统",
                        IsSender = false,
                        CreateTime = new DateTimeOffset(time).ToUnixTimeSeconds(),
                        MessageType = 10000
                    };

                    messages.Add(msg);
                }
            }
        }

        // Messages keep file order, and no duplicate check is done here.
        return messages;
    }
}
