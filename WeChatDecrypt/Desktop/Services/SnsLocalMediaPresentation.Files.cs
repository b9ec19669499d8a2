using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static partial class SnsLocalMediaPresentation
{
    private const int PreviewDecodeWidth = 320;

    /// <summary>
    /// 资源已解析到的本地原文件或缩略图路径;路径为空、不是绝对路径或文件已不存在时返回空串。
    /// </summary>
    private static string ResolveLocalPath(SnsResourceRecord resource, string? selectedAccountIsolationKey, bool thumbnail)
    {
        if (string.IsNullOrWhiteSpace(selectedAccountIsolationKey))
        {
            return string.Empty;
        }

        string? path = thumbnail ? resource.LocalThumbnailPath : resource.LocalPath;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return string.Empty;
        }

        string fullPath = Path.GetFullPath(path);
        return File.Exists(fullPath) ? fullPath : string.Empty;
    }

    /// <summary>把本地图片解码成冻结的小预览图;空路径或无法解码时返回 null。</summary>
    private static ImageSource? LoadPreview(string path)
    {
        if (path.Length == 0)
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = PreviewDecodeWidth;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
