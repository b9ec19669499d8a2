/*
 * Decides which known file a byte range holds and how long it is exactly. The exact length comes
 * from MediaContainerInspector, so only the formats it walks (photos, raw photos, MP4) are
 * accepted; a range of any other format is reported as not inspected.
 */
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.Media;

namespace WeChatDecrypt.Recovery.Core.Recovery.Universal;

public static class UniversalFileInspector
{
    public static async ValueTask<UniversalFileInspectionResult> InspectStreamAsync(
        IRandomAccessImageSource source,
        long offset,
        long length,
        string? fileNameHint = null,
        CancellationToken ct = default)
    {
        MediaInspectionResult inspection = await MediaContainerInspector.InspectAsync(source, offset, length, ct).ConfigureAwait(false);
        return FromMedia(inspection, fileNameHint);
    }

    public static UniversalFileInspectionResult InspectBytes(byte[] data, string? fileNameHint = null) =>
        FromMedia(MediaContainerInspector.Inspect(data), fileNameHint);

    private static UniversalFileInspectionResult FromMedia(MediaInspectionResult inspection, string? fileNameHint)
    {
        if (inspection.Status != MediaInspectionStatus.Success || inspection.ExactLength is not long exactLength
            || !Enum.TryParse(inspection.Format.ToString(), out UniversalFileFormat format))
        {
            UniversalFileCatalog.TryParseFormat(Path.GetExtension(fileNameHint), out UniversalFileFormat hinted);
            return new UniversalFileInspectionResult(false, hinted, UniversalFileCatalog.GetCategory(hinted),
                UniversalFileCatalog.GetExtension(hinted), null, inspection.IssueCode.ToString());
        }

        return new UniversalFileInspectionResult(true, format, UniversalFileCatalog.GetCategory(format),
            UniversalFileCatalog.GetExtension(format), exactLength);
    }
}
