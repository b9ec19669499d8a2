/*
 * Maps file formats to recovery categories, default extensions and category labels, and maps
 * extension strings back to formats. TryParseFormat turns text into a UniversalFileFormat, and
 * GetCategoryByExtension passes that format to GetCategory. GetExtension goes the other way,
 * giving one canonical extension per format. All members are static and share no state, so they
 * can be called in any order. Several spellings parse to one format, so parsing and then calling
 * GetExtension normalizes: "JPEG" becomes ".jpg".
 */
namespace WeChatDecrypt.Recovery.Core.Recovery.Universal;

/// <summary>
/// 全通用文件目录：不依赖具体 App，只描述文件格式、扩展名和大类。
/// </summary>
public static class UniversalFileCatalog
{
    /// <summary>
    /// Groups formats by switch arms. Anything not named here falls to the default arm and counts
    /// as Other: Unknown, Sqlite, Vcf, Eml and any unlisted integer cast to the enum. A format
    /// added to the enum but not listed here also becomes Other, so new formats need an arm here,
    /// in GetExtension and in TryParseFormat.
    /// </summary>
    public static DiskRecoveryFileCategory GetCategory(UniversalFileFormat format)
    {
        return format switch
        {
            UniversalFileFormat.Jpeg or
            UniversalFileFormat.Png or
            UniversalFileFormat.Gif or
            UniversalFileFormat.Bmp or
            UniversalFileFormat.Tiff or
            UniversalFileFormat.WebP or
            UniversalFileFormat.Heic or
            UniversalFileFormat.Avif or
            UniversalFileFormat.Ico or
            UniversalFileFormat.Psd or
            UniversalFileFormat.Cr2 or
            UniversalFileFormat.Cr3 or
            UniversalFileFormat.Dng or
            UniversalFileFormat.Nef or
            UniversalFileFormat.Arw => DiskRecoveryFileCategory.Photo,
            UniversalFileFormat.Mp4 or
            UniversalFileFormat.Mov or
            UniversalFileFormat.M4v or
            UniversalFileFormat.ThreeGp or
            UniversalFileFormat.Avi or
            UniversalFileFormat.Mkv or
            UniversalFileFormat.WebM or
            UniversalFileFormat.Flv or
            UniversalFileFormat.Wmv => DiskRecoveryFileCategory.Video,
            UniversalFileFormat.Pdf or
            UniversalFileFormat.Docx or
            UniversalFileFormat.Xlsx or
            UniversalFileFormat.Pptx or
            UniversalFileFormat.Doc or
            UniversalFileFormat.Xls or
            UniversalFileFormat.Ppt or
            UniversalFileFormat.Rtf or
            UniversalFileFormat.Txt or
            UniversalFileFormat.Csv or
            UniversalFileFormat.Markdown or
            UniversalFileFormat.Html or
            UniversalFileFormat.Json or
            UniversalFileFormat.Xml => DiskRecoveryFileCategory.Document,
            UniversalFileFormat.Mp3 or
            UniversalFileFormat.Wav or
            UniversalFileFormat.Flac or
            UniversalFileFormat.M4a or
            UniversalFileFormat.Ogg or
            UniversalFileFormat.Amr => DiskRecoveryFileCategory.Audio,
            UniversalFileFormat.Zip or
            UniversalFileFormat.SevenZ or
            UniversalFileFormat.Rar or
            UniversalFileFormat.Gzip or
            UniversalFileFormat.Xz => DiskRecoveryFileCategory.Archive,
            _ => DiskRecoveryFileCategory.Other
        };
    }

    /// <summary>
    /// Returns one lowercase extension per format, always with its leading dot, so callers can
    /// append it directly to a file name. Where TryParseFormat accepts aliases, this picks a single
    /// spelling: Tiff gives ".tif", Heic gives ".heic" even when parsed from "heif", and ThreeGp
    /// gives ".3gp" even from "3g2". Html gives ".html", Markdown ".md" and Gzip ".gz". Unknown and
    /// any unlisted value get ".bin".
    /// </summary>
    public static string GetExtension(UniversalFileFormat format)
    {
        return format switch
        {
            UniversalFileFormat.Jpeg => ".jpg",
            UniversalFileFormat.Png => ".png",
            UniversalFileFormat.Gif => ".gif",
            UniversalFileFormat.Bmp => ".bmp",
            UniversalFileFormat.Tiff => ".tif",
            UniversalFileFormat.WebP => ".webp",
            UniversalFileFormat.Heic => ".heic",
            UniversalFileFormat.Avif => ".avif",
            UniversalFileFormat.Ico => ".ico",
            UniversalFileFormat.Psd => ".psd",
            UniversalFileFormat.Cr2 => ".cr2",
            UniversalFileFormat.Cr3 => ".cr3",
            UniversalFileFormat.Dng => ".dng",
            UniversalFileFormat.Nef => ".nef",
            UniversalFileFormat.Arw => ".arw",
            UniversalFileFormat.Mp4 => ".mp4",
            UniversalFileFormat.Mov => ".mov",
            UniversalFileFormat.M4v => ".m4v",
            UniversalFileFormat.ThreeGp => ".3gp",
            UniversalFileFormat.Avi => ".avi",
            UniversalFileFormat.Mkv => ".mkv",
            UniversalFileFormat.WebM => ".webm",
            UniversalFileFormat.Flv => ".flv",
            UniversalFileFormat.Wmv => ".wmv",
            UniversalFileFormat.Pdf => ".pdf",
            UniversalFileFormat.Docx => ".docx",
            UniversalFileFormat.Xlsx => ".xlsx",
            UniversalFileFormat.Pptx => ".pptx",
            UniversalFileFormat.Doc => ".doc",
            UniversalFileFormat.Xls => ".xls",
            UniversalFileFormat.Ppt => ".ppt",
            UniversalFileFormat.Rtf => ".rtf",
            UniversalFileFormat.Txt => ".txt",
            UniversalFileFormat.Csv => ".csv",
            UniversalFileFormat.Markdown => ".md",
            UniversalFileFormat.Html => ".html",
            UniversalFileFormat.Json => ".json",
            UniversalFileFormat.Xml => ".xml",
            UniversalFileFormat.Mp3 => ".mp3",
            UniversalFileFormat.Wav => ".wav",
            UniversalFileFormat.Flac => ".flac",
            UniversalFileFormat.M4a => ".m4a",
            UniversalFileFormat.Ogg => ".ogg",
            UniversalFileFormat.Amr => ".amr",
            UniversalFileFormat.Zip => ".zip",
            UniversalFileFormat.SevenZ => ".7z",
            UniversalFileFormat.Rar => ".rar",
            UniversalFileFormat.Gzip => ".gz",
            UniversalFileFormat.Xz => ".xz",
            UniversalFileFormat.Sqlite => ".sqlite",
            UniversalFileFormat.Vcf => ".vcf",
            UniversalFileFormat.Eml => ".eml",
            _ => ".bin"
        };
    }

    /// <summary>
    /// Works in two steps: text to format through TryParseFormat, then format to category. For
    /// example, ".HEIF" is trimmed, loses its dot and is lowercased to "heif". It then parses as
    /// Heic, and the method returns Photo.
    /// </summary>
    public static DiskRecoveryFileCategory GetCategoryByExtension(string extension)
    {
        // A failed parse leaves format as Unknown. Returning Other here matches what GetCategory's
        // default arm would give for Unknown, so both paths agree.
        if (!TryParseFormat(extension, out var format))
        {
            return DiskRecoveryFileCategory.Other;
        }

        // Some formats parse successfully but have no category arm, such as ".sqlite", ".vcf" or
        // ".eml". These still come back as Other here.
        return GetCategory(format);
    }

    /// <summary>
    /// Maps a category to its UI label. The default arm covers Other and any value not listed, so
    /// the result is never null.
    /// </summary>
    public static string GetDisplayName(DiskRecoveryFileCategory category)
    {
        return category switch
        {
            DiskRecoveryFileCategory.Photo => "照片",
            DiskRecoveryFileCategory.Video => "视频",
            DiskRecoveryFileCategory.Document => "文档",
            DiskRecoveryFileCategory.Audio => "音频",
            DiskRecoveryFileCategory.Archive => "压缩包",
            _ => "其他"
        };
    }

    /// <summary>
    /// Accepts an extension with or without one leading dot, in any case and with surrounding
    /// whitespace. It returns true only for a spelling listed in the switch below. It expects the
    /// extension alone: a full name such as "photo.jpg" matches no case and returns false.
    /// </summary>
    internal static bool TryParseFormat(string? extension, out UniversalFileFormat format)
    {
        // Set first so that every false return, including the null and blank cases, leaves format
        // as Unknown.
        format = UniversalFileFormat.Unknown;
        // Null, empty and whitespace-only input all return here, so Trim never runs on null.
        if (string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        // Trim runs before the dot check, so " .png " still matches. Whitespace after the dot, as
        // in ". png", is not trimmed again and makes the match fail.
        var value = extension.Trim();
        if (value.StartsWith('.'))
        {
            // Only one dot is removed. "..jpg" becomes ".jpg", which matches no case and returns
            // false.
            value = value[1..];
        }

        // Invariant lowercasing keeps the match independent of the current culture, so "JPG",
        // "Jpg" and "jpg" all reach the same case.
        switch (value.ToLowerInvariant())
        {
            // Both spellings map to one format. GetExtension later writes either of them back as
            // ".jpg".
            case "jpg" or "jpeg":
                format = UniversalFileFormat.Jpeg;
                return true;
            case "png":
                format = UniversalFileFormat.Png;
                return true;
            case "gif":
                format = UniversalFileFormat.Gif;
                return true;
            case "bmp":
                format = UniversalFileFormat.Bmp;
                return true;
            case "tif" or "tiff":
                format = UniversalFileFormat.Tiff;
                return true;
            case "webp":
                format = UniversalFileFormat.WebP;
                return true;
            // "heif" is folded into Heic, so such files get the Photo category and the ".heic"
            // extension.
            case "heic" or "heif":
                format = UniversalFileFormat.Heic;
                return true;
            case "avif":
                format = UniversalFileFormat.Avif;
                return true;
            case "ico":
                format = UniversalFileFormat.Ico;
                return true;
            case "psd":
                format = UniversalFileFormat.Psd;
                return true;
            case "cr2":
                format = UniversalFileFormat.Cr2;
                return true;
            case "cr3":
                format = UniversalFileFormat.Cr3;
                return true;
            case "dng":
                format = UniversalFileFormat.Dng;
                return true;
            case "nef":
                format = UniversalFileFormat.Nef;
                return true;
            case "arw":
                format = UniversalFileFormat.Arw;
                return true;
            case "mp4":
                format = UniversalFileFormat.Mp4;
                return true;
            case "mov":
                format = UniversalFileFormat.Mov;
                return true;
            case "m4v":
                format = UniversalFileFormat.M4v;
                return true;
            // "3g2" shares ThreeGp with "3gp". It is reported as Video and written back as ".3gp".
            case "3gp" or "3g2":
                format = UniversalFileFormat.ThreeGp;
                return true;
            case "avi":
                format = UniversalFileFormat.Avi;
                return true;
            case "mkv":
                format = UniversalFileFormat.Mkv;
                return true;
            case "webm":
                format = UniversalFileFormat.WebM;
                return true;
            case "flv":
                format = UniversalFileFormat.Flv;
                return true;
            case "wmv":
                format = UniversalFileFormat.Wmv;
                return true;
            case "pdf":
                format = UniversalFileFormat.Pdf;
                return true;
            case "docx":
                format = UniversalFileFormat.Docx;
                return true;
            case "xlsx":
                format = UniversalFileFormat.Xlsx;
                return true;
            case "pptx":
                format = UniversalFileFormat.Pptx;
                return true;
            case "doc":
                format = UniversalFileFormat.Doc;
                return true;
            case "xls":
                format = UniversalFileFormat.Xls;
                return true;
            case "ppt":
                format = UniversalFileFormat.Ppt;
                return true;
            case "rtf":
                format = UniversalFileFormat.Rtf;
                return true;
            case "txt":
                format = UniversalFileFormat.Txt;
                return true;
            case "csv":
                format = UniversalFileFormat.Csv;
                return true;
            // Both spellings map to Markdown, which GetExtension writes as ".md".
            case "md" or "markdown":
                format = UniversalFileFormat.Markdown;
                return true;
            case "html" or "htm":
                format = UniversalFileFormat.Html;
                return true;
            case "json":
                format = UniversalFileFormat.Json;
                return true;
            case "xml":
                format = UniversalFileFormat.Xml;
                return true;
            case "mp3":
                format = UniversalFileFormat.Mp3;
                return true;
            case "wav":
                format = UniversalFileFormat.Wav;
                return true;
            case "flac":
                format = UniversalFileFormat.Flac;
                return true;
            case "m4a":
                format = UniversalFileFormat.M4a;
                return true;
            case "ogg":
                format = UniversalFileFormat.Ogg;
                return true;
            case "amr":
                format = UniversalFileFormat.Amr;
                return true;
            case "zip":
                format = UniversalFileFormat.Zip;
                return true;
            case "7z":
                format = UniversalFileFormat.SevenZ;
                return true;
            case "rar":
                format = UniversalFileFormat.Rar;
                return true;
            // Both "gz" and "gzip" parse to Gzip, which is written back as ".gz".
            case "gz" or "gzip":
                format = UniversalFileFormat.Gzip;
                return true;
            case "xz":
                format = UniversalFileFormat.Xz;
                return true;
            // Sqlite, Vcf and Eml make this method return true, but GetCategory does not list
            // them, so they are classed as Other.
            case "sqlite":
                format = UniversalFileFormat.Sqlite;
                return true;
            case "vcf":
                format = UniversalFileFormat.Vcf;
                return true;
            case "eml":
                format = UniversalFileFormat.Eml;
                return true;
            // Any spelling not listed above, such as "tar" or a full file name, returns false and
            // leaves format as Unknown.
            default:
                return false;
        }
    }
}
