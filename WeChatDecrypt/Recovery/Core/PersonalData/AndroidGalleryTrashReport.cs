using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// 单条<b>最近删除（回收站）</b>图片记录。
/// </summary>
/// <param name="TrashId">库行 ID。</param>
/// <param name="Title">媒体显示标题/文件名。</param>
/// <param name="TrashPath">回收站盘上路径。</param>
/// <param name="OriginalTitle">删除前的显示标题/文件名。</param>
/// <param name="OriginalPath">删除前的盘上路径。</param>
/// <param name="DeletedUnixSeconds">图库删除时间（Unix 秒）；库未提供时 <c>NULL</c>。</param>
/// <param name="DateTakenUnixSeconds">原始拍摄时间（Unix 秒）；库未提供时 <c>NULL</c>。</param>
/// <param name="RestoreExtraParsed">是否解析出了还原附加字段。</param>
public sealed record AndroidGalleryTrashItem(
    long TrashId,
    string Title,
    string TrashPath,
    string OriginalTitle,
    string OriginalPath,
    long? DeletedUnixSeconds,
    long? DateTakenUnixSeconds,
    bool RestoreExtraParsed);

/// <summary>
/// 一份针对 Android 图库数据库的<b>只读回收站枚举</b>报告。
/// </summary>
public sealed record AndroidGalleryTrashReport(
    string DatabasePath,
    string GalleryFamily,
    string TableName,
    string TrashFlagColumn,
    bool Succeeded,
    string? FailureReason,
    int TotalCount,
    IReadOnlyList<AndroidGalleryTrashItem> Entries,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>只读快照列表。</summary>
    public IReadOnlyList<AndroidGalleryTrashItem> Entries { get; } = Array.AsReadOnly(Entries.ToArray());

    /// <summary>回收站扫描阶段的诊断记录（只读快照）。</summary>
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}
