using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// 描述从 Harmony 其他 sqlite 中提取出的补充个人数据。
/// </summary>
/// <param name="Notes">备忘录正文列表。</param>
/// <param name="NoteFolders">备忘录文件夹列表。</param>
/// <param name="Calendars">日历列表。</param>
/// <param name="CalendarEvents">日历事件列表。</param>
/// <param name="Photos">相册图库媒体文件列表。</param>
/// <param name="PhotoAlbums">相册列表。</param>
/// <param name="CallRecordings">通话录音列表。</param>
/// <param name="DeletedVoiceRecordings">语音录音列表。</param>
/// <param name="NotesSummary">摘要字符串。</param>
/// <param name="Diagnostics">诊断信息。</param>
public sealed record HarmonyExtendedDataReport(
    IReadOnlyList<HarmonyNote> Notes,
    IReadOnlyList<HarmonyNoteFolder> NoteFolders,
    IReadOnlyList<HarmonyCalendar> Calendars,
    IReadOnlyList<HarmonyCalendarEvent> CalendarEvents,
    IReadOnlyList<HarmonyPhoto> Photos,
    IReadOnlyList<HarmonyPhotoAlbum> PhotoAlbums,
    IReadOnlyList<HarmonyCallRecording> CallRecordings,
    IReadOnlyList<HarmonyDeletedVoiceRecording> DeletedVoiceRecordings,
    IReadOnlyList<string> NotesSummary,
    IReadOnlyList<string> Diagnostics);
