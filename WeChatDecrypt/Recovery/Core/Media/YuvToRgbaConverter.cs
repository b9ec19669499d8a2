/*
 * Turns planar 8-bit I420 (full-size luma, chroma halved in both directions) or luma-only input
 * into four bytes per pixel. Output goes either into a new tightly packed array or into a caller's
 * buffer, cropped to the top-left corner and written with the caller's stride. Every public entry
 * funnels into one of two validating Convert overloads: TryGeometry checks sizes and strides,
 * PlaneLargeEnough checks each span, and a shared inner loop does the fixed-point conversion. Byte
 * order comes from swapRedBlue, which the Bgra32 entries pass as true and the Rgba32 entries as
 * false; invalid input yields null or false.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>I420/灰度平面到 32 位 BGRA/RGBA 的托管转换。</summary>
public static class YuvToRgbaConverter
{
    /// <summary>
    /// This is 2048 × 2048, enforced by TryGeometry for both the full source and any crop.
    /// </summary>
    public const int MaximumPixels = 4_194_304;

    public static byte[]? ConvertI420ToBgra32(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int width, int height, int strideY, int strideU, int strideV)
        => Convert(luma, cb, cr, width, height, strideY, strideU, strideV,
            useChroma: true, swapRedBlue: true);

    public static byte[]? ConvertI420ToRgba32(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int width, int height, int strideY, int strideU, int strideV)
        => Convert(luma, cb, cr, width, height, strideY, strideU, strideV,
            useChroma: true, swapRedBlue: false);

    /// <summary>
    /// 转换连续存放的完整 I420 资产（Y、U、V 平面依次排列）。
    /// </summary>
    /// <param name="source">单一完整资产，uOffset = strides.Y × rows.Y，vOffset = uOffset + strides.U × rows.U。</param>
    public static byte[]? ConvertContiguousI420ToBgra32(
        ReadOnlySpan<byte> source, int width, int height, int strideY, int strideU, int strideV)
        => ConvertContiguousI420(source, width, height, strideY, strideU, strideV, swapRedBlue: true);

    public static byte[]? ConvertContiguousI420ToRgba32(
        ReadOnlySpan<byte> source, int width, int height, int strideY, int strideU, int strideV)
        => ConvertContiguousI420(source, width, height, strideY, strideU, strideV, swapRedBlue: false);

    /// <summary>
    /// The planes lie back to back with full strides. For example, width 5, height 3, strideY 8 and
    /// strideU = strideV = 4 give 3 × 2 chroma, needY 21, U at offset 24 needing 7 bytes and V at
    /// offset 32 needing 7, so at least 39 bytes. Only the V plane's last row may lack padding.
    /// </summary>
    private static byte[]? ConvertContiguousI420(
        ReadOnlySpan<byte> source, int width, int height, int strideY, int strideU, int strideV, bool swapRedBlue)
    {
        if (!TryGeometry(width, height, strideY, strideU, strideV, useChroma: true, out int chromaWidth, out int chromaHeight)) return null;
        long needY = (long)(height - 1) * strideY + width;
        long needU = (long)(chromaHeight - 1) * strideU + chromaWidth;
        long needV = (long)(chromaHeight - 1) * strideV + chromaWidth;
        long uOffset = (long)height * strideY;
        long vOffset = uOffset + (long)chromaHeight * strideU;
        // These sums are computed in long so large strides cannot wrap before the int casts below.
        if (needY > source.Length || uOffset + needU > source.Length || vOffset + needV > source.Length)
            return null;
        return Convert(
            source[..(int)needY],
            source.Slice((int)uOffset, (int)needU),
            source.Slice((int)vOffset, (int)needV),
            width, height, strideY, strideU, strideV, useChroma: true, swapRedBlue);
    }

    /// <summary>
    /// 将 I420 资产裁剪为预览图，只保留左上角 <paramref name="cropWidth"/> × <paramref name="cropHeight"/>。
    /// 目标按调用方提供的跨距写入，便于与调用方复用图像缓冲区。
    /// </summary>
    public static bool TryConvertI420ToBgra32(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int sourceWidth, int sourceHeight, int strideY, int strideU, int strideV,
        int cropWidth, int cropHeight,
        Span<byte> destination, int destinationStride)
        => Convert(
            luma, cb, cr, sourceWidth, sourceHeight, strideY, strideU, strideV,
            cropWidth, cropHeight, destination, destinationStride,
            useChroma: true, swapRedBlue: true);

    public static bool TryConvertI420ToRgba32(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int sourceWidth, int sourceHeight, int strideY, int strideU, int strideV,
        int cropWidth, int cropHeight,
        Span<byte> destination, int destinationStride)
        => Convert(
            luma, cb, cr, sourceWidth, sourceHeight, strideY, strideU, strideV,
            cropWidth, cropHeight, destination, destinationStride,
            useChroma: true, swapRedBlue: false);

    /// <summary>
    /// Luma-only input gives grey pixels because d and e stay 0; the empty chroma spans are never
    /// read.
    /// </summary>
    public static byte[]? ConvertMonoToBgra32(ReadOnlySpan<byte> luma, int width, int height, int strideY)
        => Convert(luma, default, default, width, height, strideY, 0, 0, useChroma: false, swapRedBlue: true);

    public static bool TryConvertMonoToBgra32(
        ReadOnlySpan<byte> luma, int sourceWidth, int sourceHeight, int strideY,
        int cropWidth, int cropHeight, Span<byte> destination, int destinationStride)
        => Convert(
            luma, default, default, sourceWidth, sourceHeight, strideY, 0, 0,
            cropWidth, cropHeight, destination, destinationStride,
            useChroma: false, swapRedBlue: true);

    /// <summary>
    /// Validates as the crop path does, then writes into a new array whose stride is width × 4.
    /// </summary>
    private static byte[]? Convert(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int width, int height, int strideY, int strideU, int strideV,
        bool useChroma, bool swapRedBlue)
    {
        if (!TryGeometry(width, height, strideY, strideU, strideV, useChroma, out int chromaWidth, out int chromaHeight))
            return null;
        if (!PlaneLargeEnough(luma, width, height, strideY)) return null;
        if (useChroma && (!PlaneLargeEnough(cb, chromaWidth, chromaHeight, strideU)
            || !PlaneLargeEnough(cr, chromaWidth, chromaHeight, strideV)))
            return null;

        long outputBytes = (long)width * height * 4;
        if (outputBytes > Array.MaxLength) return null;

        var output = new byte[(int)outputBytes];
        bool converted = Convert(luma, cb, cr, strideY, strideU, strideV,
            width, height, output, width * 4, useChroma, swapRedBlue);
        if (!converted) Array.Clear(output);
        return converted ? output : null;
    }

    /// <summary>
    /// The whole source must be valid, not only the cropped corner. The destination's last row
    /// needs only cropWidth × 4 bytes, so a 10 × 2 crop at stride 64 needs 64 + 40 = 104 bytes.
    /// </summary>
    private static bool Convert(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int sourceWidth, int sourceHeight, int strideY, int strideU, int strideV,
        int cropWidth, int cropHeight, Span<byte> destination, int destinationStride,
        bool useChroma, bool swapRedBlue)
    {
        if (cropWidth <= 0 || cropHeight <= 0 || cropWidth > sourceWidth || cropHeight > sourceHeight) return false;
        if (!TryGeometry(sourceWidth, sourceHeight, strideY, strideU, strideV, useChroma, out int chromaWidth, out int chromaHeight))
            return false;
        if (!PlaneLargeEnough(luma, sourceWidth, sourceHeight, strideY)) return false;
        if (useChroma && (!PlaneLargeEnough(cb, chromaWidth, chromaHeight, strideU)
            || !PlaneLargeEnough(cr, chromaWidth, chromaHeight, strideV)))
            return false;
        long outputStride = (long)cropWidth * 4;
        if (destinationStride < outputStride) return false;
        if (destination.Length < (long)(cropHeight - 1) * destinationStride + outputStride) return false;

        // The inner overload takes the strides before width and height, unlike the outer
        // overloads, so keep the argument order when editing these calls.
        return Convert(luma, cb, cr, strideY, strideU, strideV,
            cropWidth, cropHeight, destination, destinationStride, useChroma, swapRedBlue);
    }

    /// <summary>
    /// Chroma sizes stay 0 for luma-only input, and strideU and strideV are then not checked, which
    /// is why the mono entries pass 0.
    /// </summary>
    private static bool TryGeometry(
        int width, int height, int strideY, int strideU, int strideV,
        bool useChroma, out int chromaWidth, out int chromaHeight)
    {
        chromaWidth = chromaHeight = 0;
        if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels) return false;
        if (strideY < width) return false;
        if (!useChroma) return true;
        // 色度平面按 2×2 下采样，尺寸向上取整。
        chromaWidth = (width + 1) / 2;
        chromaHeight = (height + 1) / 2;
        // For example, width 5 gives a chroma width of 3, so each U and V row needs at least 3
        // bytes.
        return strideU >= chromaWidth && strideV >= chromaWidth;
    }

    /// <summary>
    /// All rows except the last need a full stride; the last needs only width bytes, so a 4 × 3
    /// plane at stride 8 needs 2 × 8 + 4 = 20 bytes.
    /// </summary>
    private static bool PlaneLargeEnough(ReadOnlySpan<byte> plane, int width, int height, int stride)
    {
        long last = (long)(height - 1) * stride + width;
        return last > 0 && last <= plane.Length;
    }

    /// <summary>
    /// Relies on the callers' validation. Width and height here are the region actually written,
    /// read from the top-left of the source.
    /// </summary>
    private static bool Convert(
        ReadOnlySpan<byte> luma, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        int strideY, int strideU, int strideV,
        int width, int height, Span<byte> destination, int destinationStride,
        bool useChroma, bool swapRedBlue)
    {
        for (int y = 0; y < height; y++)
        {
            int lumaRow = y * strideY;
            // Each chroma sample covers a 2 × 2 block of luma, so both row and column are halved
            // by shifting.
            int chromaRow = y >> 1;
            int uRow = chromaRow * strideU;
            int vRow = chromaRow * strideV;
            int outputRow = y * destinationStride;
            for (int x = 0; x < width; x++)
            {
                int c = luma[lumaRow + x] - 16;
                // Luma below 16 is treated as black.
                if (c < 0) c = 0;
                int d = 0, e = 0;
                if (useChroma)
                {
                    int chromaColumn = x >> 1;
                    d = cb[uRow + chromaColumn] - 128;
                    e = cr[vRow + chromaColumn] - 128;
                }

                // BT.601 有限范围定点公式，结果钳位到 0..255。
                int blue = (298 * c + 409 * e + 128) >> 8;
                // With Y 235 and U = V = 128, c is 219 and d = e = 0, so (298 × 219 + 128) >> 8 =
                // 255 in every channel (white); Y 16 gives 0 (black).
                int green = (298 * c - 100 * d - 208 * e + 128) >> 8;
                int red = (298 * c + 516 * d + 128) >> 8;

                int offset = outputRow + x * 4;
                // The value named blue carries the Cr term and the one named red carries the Cb
                // term. With swapRedBlue true, byte 0 gets the Cb-driven value, giving B, G, R, A
                // order; false gives R, G, B, A.
                if (swapRedBlue)
                {
                    destination[offset] = Clamp(red);
                    destination[offset + 1] = Clamp(green);
                    destination[offset + 2] = Clamp(blue);
                }
                else
                {
                    destination[offset] = Clamp(blue);
                    destination[offset + 1] = Clamp(green);
                    destination[offset + 2] = Clamp(red);
                }
                // Alpha is always fully opaque.
                destination[offset + 3] = 255;
            }
        }
        return true;
    }

    /// <summary>
    /// Negative inputs come from the flooring right shift; for example, -26288 &gt;&gt; 8 is -103,
    /// which is clamped to 0.
    /// </summary>
    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
}
