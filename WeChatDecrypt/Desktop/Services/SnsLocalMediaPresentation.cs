/*
 * Turns a stored Moments (Sns) timeline record into a list of local media items for display, then
 * turns a chosen item back into a MessageInfo that points at a file on disk. Both Build and
 * CreateAction go through Deserialize, which yields a timeline only for an Sns record whose
 * payload carries the selected account key. Each item remembers its account key, record key and
 * resource index. CreateAction uses these to re-resolve the same resource and confirm the item
 * still matches the current selection before returning a path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Media;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// One image or video resource prepared for display; the internal keys let CreateAction find the
/// exact source resource again.
/// </summary>
public sealed record SnsLocalMediaItem
{
    public string Title { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public ImageSource? PreviewImage { get; init; }
    public string BodyPath { get; init; } = string.Empty;
    public string ThumbnailPath { get; init; } = string.Empty;
    public bool IsVideo { get; init; }
    internal string AccountIsolationKey { get; init; } = string.Empty;
    internal string RecordKey { get; init; } = string.Empty;
    /// <summary>
    /// Position in the timeline's full Resources list, counting entries that Build skipped, so it
    /// indexes the same list again later.
    /// </summary>
    internal int ResourceIndex { get; init; }
    public bool HasBody => BodyPath.Length > 0;
    public bool HasThumbnail => ThumbnailPath.Length > 0;
    public bool HasPreview => PreviewImage is not null;
}

public static partial class SnsLocalMediaPresentation
{
    private const string ReservedAccountKeyPrimary = "reserved-account-key-1";
    private const string ReservedAccountKeySecondary = "reserved-account-key-2";

    public static IReadOnlyList<SnsLocalMediaItem> Build(
        ExtendedContentRecord record,
        string? selectedAccountIsolationKey)
    {
        // A null timeline comes from a non-Sns record, a blank or reserved account key, unparsable
        // JSON or a payload for another account; each case yields an empty list.
        SnsTimelineRecord? timeline = Deserialize(record, selectedAccountIsolationKey);
        if (timeline?.Resources is null)
        {
            return Array.Empty<SnsLocalMediaItem>();
        }

        List<SnsLocalMediaItem> items = new();
        for (int index = 0; index < timeline.Resources.Count; index++)
        {
            SnsResourceRecord? resource = timeline.Resources[index];
            // Null and non-image entries are skipped, but index still advances, so ResourceIndex
            // keeps the original position.
            if (resource?.Kind != SnsResourceRecord.ImageKind)
            {
                continue;
            }

            // Media type 6 is treated as video throughout this class, including the message type
            // chosen in CreateAction.
            bool isVideo = resource.MediaType == 6;
            string bodyPath = ResolveLocalPath(resource, selectedAccountIsolationKey, thumbnail: false);
            string thumbnailPath = ResolveLocalPath(resource, selectedAccountIsolationKey, thumbnail: true);
            // The preview comes from the thumbnail if one exists, otherwise from the body for
            // images only; a video with no thumbnail passes an empty path.
            ImageSource? preview = LoadPreview(
                thumbnailPath.Length > 0
                    ? thumbnailPath
                    : isVideo
                        ? string.Empty
                        : bodyPath);
            // The status is chosen by precedence: a local body, then a local thumbnail, then a
            // pending-download status on either body or thumbnail, then the fallback text.
            string status = bodyPath.Length > 0
                ? isVideo ? "视频原片已本地" : "原图已本地"
                : thumbnailPath.Length > 0
                    ? "缩略图已本地 · " + (isVideo ? "视频" : "图片") + "原视图可用"
                    : resource.LocalBodyStatus == SnsResourceRecord.LocalBodyPendingDownloadStatus
                        || resource.LocalThumbnailStatus == SnsResourceRecord.LocalBodyPendingDownloadStatus
                        ? "微信本体待下载"
                        : "原始指引";
            // The failure suffix is added only when a preview path was actually tried; a video
            // with only a body path never tries one, so it gets no suffix.
            if (preview is null && (thumbnailPath.Length > 0 || (!isVideo && bodyPath.Length > 0)))
            {
                status += " · 预览加载失败";
            }

            // Deserialize has already rejected a blank key, so the null-forgiving assignment below
            // always stores a real key.
            items.Add(new SnsLocalMediaItem
            {
                Title = bodyPath.Length > 0
                    ? isVideo ? "本地视频原片" : "本地原图"
                    : thumbnailPath.Length > 0
                        ? isVideo ? "本地视频封面" : "本地缩略图"
                        : isVideo ? "朋友圈视频指引" : "朋友圈图片指引",
                StatusText = status,
                PreviewImage = preview,
                BodyPath = bodyPath,
                ThumbnailPath = thumbnailPath,
                IsVideo = isVideo,
                AccountIsolationKey = selectedAccountIsolationKey!,
                RecordKey = record.CanonicalKey,
                ResourceIndex = index
            });
        }

        return items.AsReadOnly();
    }

    /// <summary>
    /// Returns null unless the item still belongs to the selected account and record and its
    /// resolved path is unchanged.
    /// </summary>
    public static MessageInfo? CreateAction(
        SnsLocalMediaItem item,
        ExtendedContentRecord selectedRecord,
        string selectedAccountIsolationKey,
        bool thumbnail)
    {
        if (!string.Equals(item.AccountIsolationKey, selectedAccountIsolationKey, StringComparison.Ordinal)
            || !string.Equals(item.RecordKey, selectedRecord?.CanonicalKey, StringComparison.Ordinal))
        {
            return null;
        }

        // Deserializing again and bounds-checking the index guards against a payload that changed
        // after Build ran.
        SnsTimelineRecord? timeline = Deserialize(selectedRecord, selectedAccountIsolationKey);
        if (timeline?.Resources is null
            || item.ResourceIndex < 0
            || item.ResourceIndex >= timeline.Resources.Count)
        {
            return null;
        }

        SnsResourceRecord? resource = timeline.Resources[item.ResourceIndex];
        if (resource?.Kind != SnsResourceRecord.ImageKind)
        {
            return null;
        }

        // The path is resolved again and must equal the stored path, ignoring case, so a stale
        // item cannot open a different file.
        string filePath = ResolveLocalPath(resource, selectedAccountIsolationKey, thumbnail);
        if (filePath.Length == 0
            || !string.Equals(
                filePath,
                thumbnail ? item.ThumbnailPath : item.BodyPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Thumbnails and non-video bodies get message type 3; only a video body (media type 6)
        // gets 43.
        return new MessageInfo
        {
            MessageType = thumbnail || resource.MediaType != 6
                ? 3
                : 43,
            FilePath = filePath,
            SourceDatabaseRole = "朋友圈资源"
        };
    }

    private static SnsTimelineRecord? Deserialize(
        ExtendedContentRecord? record,
        string? selectedAccountIsolationKey)
    {
        // Records that are not Sns, and blank or reserved account keys, are rejected before any
        // parsing.
        if (record is not { Domain: ExtendedContentDomain.Sns }
            || string.IsNullOrWhiteSpace(selectedAccountIsolationKey)
            || selectedAccountIsolationKey == ReservedAccountKeyPrimary
            || selectedAccountIsolationKey == ReservedAccountKeySecondary)
        {
            return null;
        }

        try
        {
            SnsTimelineRecord? timeline = JsonSerializer.Deserialize<SnsTimelineRecord>(record.PayloadJson);
            // The payload's own account key must match the selected key exactly (ordinal);
            // otherwise the timeline is discarded.
            return string.Equals(timeline?.AccountIsolationKey, selectedAccountIsolationKey, StringComparison.Ordinal)
                ? timeline
                : null;
        }
        catch (JsonException)
        {
            // Parse errors and argument errors both become null, so callers treat a bad payload
            // the same as a mismatch.
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
