namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// 描述一条语音录音记录。
/// </summary>
/// <param name="Id">行 ID。</param>
/// <param name="Title">标题。</param>
/// <param name="FilePath">录音文件路径。</param>
/// <param name="DateAdded">录入时间戳。</param>
/// <param name="SizeBytes">录音文件大小（字节）。</param>
/// <param name="Duration">录音时长。</param>
/// <param name="DeleteTime">删除时间戳。</param>
/// <param name="PhoneNumber">关联的手机号。</param>
public sealed record HarmonyDeletedVoiceRecording(
    long Id,
    string? Title,
    string? FilePath,
    long? DateAdded,
    long? SizeBytes,
    long? Duration,
    long? DeleteTime,
    string? PhoneNumber);
