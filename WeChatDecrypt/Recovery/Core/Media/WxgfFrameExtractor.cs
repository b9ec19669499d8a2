/*
 * Validates a small fixed header of an enhanced image container, then scans its body byte by byte
 * for a length-prefixed Annex-B block, and accepts the first block whose NAL units form a complete
 * HEVC key frame: VPS, SPS, PPS and one first-slice IDR unit, with optional SEI. Every scanned
 * byte and parsed unit draws from one step budget that is passed by ref through all helpers, so
 * work is bounded and cancellation is polled throughout. The result carries the header's width and
 * height plus a copy of the accepted block, and the budget's counters come back as diagnostics.
 */
using System.Buffers.Binary;
using System.Threading;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>
/// WXGF 是微信图片容器；此处抽取第一个 HEVC 关键帧候选（Annex-B NAL 单元）。
/// </summary>
public static class WxgfFrameExtractor
{
    /// <summary>
    /// Inputs above this size are rejected by the header check before any scanning.
    /// </summary>
    public const int MaximumSourceBytes = 64 * 1024 * 1024;
    /// <summary>
    /// This is 2048 × 2048, so a 4096 × 1025 header (4,198,400 pixels) fails even though each side
    /// is within 4096.
    /// </summary>
    public const int MaximumPixels = 4_194_304;

    public static WxgfPreviewFrame? TryExtractFirstFrame(
        ReadOnlySpan<byte> source,
        CancellationToken cancellationToken = default)
    {
        // The budget is four steps per input byte, so a 1,000-byte file may spend 4,000 steps;
        // oversize inputs still get a budget but are refused before scanning.
        return ExtractFrame(source, Math.Min(source.Length, MaximumSourceBytes) * 4, out _, cancellationToken);
    }

    internal static WxgfPreviewFrame? ExtractFrame(
        ReadOnlySpan<byte> source,
        int maximumStartCandidates,
        out PictureInfo diagnostics,
        CancellationToken cancellationToken = default)
    {
        // The budget is a mutable struct held here and passed by ref, so the counters read in
        // finally are the totals from every helper.
        var budget = new ExtractionBudget(maximumStartCandidates, cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return TryExtractFirstFrame(source, ref budget);
        }
        finally
        {
            // Assigned in finally so the counters are reported whether the search succeeds,
            // returns null or runs out of steps.
            diagnostics = new PictureInfo(
                budget.stepCount,
                budget.frameCount,
                budget.blockCount,
                budget.budgetExhausted);
        }
    }

    private static WxgfPreviewFrame? TryExtractFirstFrame(
        ReadOnlySpan<byte> source,
        ref ExtractionBudget budget)
    {
        // Header layout: bytes 0–3 are the magic, byte 4 is an offset that must be at least 11 so
        // it lies past the other fields, bytes 5–6 must be zero, and bytes 7–8 and 9–10 hold the
        // big-endian width and height.
        if (source.Length < 15 || source.Length > MaximumSourceBytes || !source.StartsWith("wxgf"u8)) return null;
        int infoOffset = source[4];
        if (infoOffset < 11 || infoOffset > source.Length - 4
            || BinaryPrimitives.ReadUInt16BigEndian(source.Slice(5, 2)) != 0) return null;
        int width = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(7, 2));
        int height = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(9, 2));
        if (width <= 0 || width > 4096 || height <= 0 || height > 4096
            || (long)width * height > MaximumPixels) return null;

        // Starting at infoOffset + 4 keeps the 4-byte length read at offset - 4 after the header
        // fields. After a rejected block the scan resumes at the next byte instead of skipping the
        // block.
        for (int offset = infoOffset + 4; offset < source.Length - 5; offset++)
        {
            if (!budget.TryConsumeStep()) return null;
            if (StartCodeLength(source.Slice(offset)) == 0) continue;
            // 起始码前 4 字节是该 NAL 块的大端长度。
            uint length = BinaryPrimitives.ReadUInt32BigEndian(source.Slice(offset - 4, 4));
            // Prefixes that are too short or would run past the end of the input are skipped.
            if (length < 6 || length > source.Length - offset) continue;
            if (!budget.TryConsumeStep()) return null;
            // frameCount counts length-prefixed candidates, not decoded frames.
            budget.frameCount++;

            var nal = source.Slice(offset, checked((int)length));
            // The returned bytes are a copy of the block, so the frame outlives the source span.
            if (TryConvertFirstKeyFrame(nal, ref budget)) return new WxgfPreviewFrame(width, height, nal.ToArray());
            if (budget.budgetExhausted) return null;
        }
        return null;
    }

    /// <summary>
    /// Walks the block as back-to-back NAL units, each starting at a start code and running up to
    /// the next one. Returns true only if the walk reaches the block's end with the parameter-set
    /// order intact and one key-frame slice seen.
    /// </summary>
    private static bool TryConvertFirstKeyFrame(ReadOnlySpan<byte> annexB, ref ExtractionBudget budget)
    {
        bool hasVps = false;
        bool hasSps = false;
        bool hasPps = false;
        bool hasKey = false;
        int position = 0;

        while (position < annexB.Length)
        {
            if (!budget.TryConsumeStep()) return false;
            budget.blockCount++;
            int startLength = StartCodeLength(annexB.Slice(position));
            // Each unit needs a start code plus two header bytes and one payload byte, which is
            // read for the first-slice flag.
            if (startLength == 0 || annexB.Length - position - startLength < 3) return false;
            var headerOffset = position + startLength;

            // H.265 NAL 头为 2 字节：forbidden=0、nuh_layer_id=0、nuh_temporal_id_plus1 非 0。
            if ((annexB[headerOffset] & 0x81) != 0
                || (annexB[headerOffset + 1] & 0xF8) != 0
                || (annexB[headerOffset + 1] & 0x07) == 0) return false;
            // For example, a first header byte of 0x40 gives type 32 (VPS) and 0x26 gives 19.
            int type = (annexB[headerOffset] >> 1) & 0x3F;
            // 只接受 VPS -> SPS -> PPS -> IDR 的首帧参数集顺序。
            if (position == 0 && type != 32) return false; // VPS only
            // Each flag can be set only once, so a repeated parameter set or a second IDR slice
            // rejects the block, as does any unit after the key frame other than 40. For types 19
            // and 20 the top bit of the first payload byte must be set.
            switch (type)
            {
                case 32 when !hasVps && !hasSps && !hasPps && !hasKey: hasVps = true; break;
                case 33 when hasVps && !hasSps && !hasPps && !hasKey: hasSps = true; break;
                case 34 when hasVps && hasSps && !hasPps && !hasKey: hasPps = true; break;
                case 19 or 20 when hasVps && hasSps && hasPps && !hasKey && (annexB[headerOffset + 2] & 0x80) != 0: hasKey = true; break;
                case 39 when !hasKey: break; // SEI prefix 只能出现在关键帧之前
                case 40 when hasKey: break; // SEI suffix 只能附着在关键帧之后
                default: return false;
            }
            // The next unit is found by testing each following byte for a start code, at one step
            // per byte; if none is found, the current unit runs to the end of the block.
            int next = headerOffset + 3;
            while (next < annexB.Length)
            {
                if (!budget.TryConsumeStep()) return false;
                if (StartCodeLength(annexB.Slice(next)) != 0) break;
                next++;
            }
            position = next;
        }
        return hasVps && hasSps && hasPps && hasKey;
    }

    /// <summary>
    /// The 4-byte form is tested first so that its leading zero is counted as part of the start
    /// code; spans too short for either form return 0.
    /// </summary>
    private static int StartCodeLength(ReadOnlySpan<byte> value)
    {
        if (value.StartsWith((ReadOnlySpan<byte>)[0, 0, 0, 1])) return 4;
        if (value.StartsWith((ReadOnlySpan<byte>)[0, 0, 1])) return 3;
        return 0;
    }

    /// <summary>
    /// Passing this struct without ref would update a copy and lose the counts and the exhausted
    /// flag.
    /// </summary>
    private struct ExtractionBudget
    {
        private int maximumSteps;
        private CancellationToken cancellationToken;
        public int stepCount;
        public int frameCount;
        public int blockCount;
        public bool budgetExhausted;

        public ExtractionBudget(int maximumSteps, CancellationToken cancellationToken)
        {
            this.maximumSteps = maximumSteps;
            this.cancellationToken = cancellationToken;
            stepCount = 0;
            frameCount = 0;
            blockCount = 0;
            budgetExhausted = false;
        }

        /// <summary>
        /// Cancellation is checked on every step, so a cancelled token throws even while steps
        /// remain; with a zero budget the first call fails and sets the flag.
        /// </summary>
        public bool TryConsumeStep()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (stepCount >= maximumSteps)
            {
                budgetExhausted = true;
                return false;
            }
            stepCount++;
            return true;
        }
    }
}
