/*
 * Turns a string into a QR symbol at error-correction level L. The text is UTF-8 encoded, and the
 * smallest version from 1 to 10 whose byte capacity fits is chosen. The bytes become data
 * codewords, which are split into blocks, given Reed-Solomon check codewords and interleaved.
 * Function patterns are drawn first, while a parallel reserved grid records which modules they
 * own, so data placement and masking skip them. Each of the eight masks is tried on a copy with
 * its format bits, and the lowest-penalty copy is flattened row by row into the returned
 * QrCodeMatrix.
 */
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

/// <summary>
/// Generates an error-corrected byte-mode QR matrix for the Android Wi-Fi onboarding
/// payload at versions 1 through 10.
/// </summary>
public static class QrCodeMatrixGenerator
{
    /// <summary>
    /// Equals the last entry of MaximumPayloadBytesByVersion; SelectVersion checks it before
    /// searching that table.
    /// </summary>
    public const int MaximumPayloadBytes = 271;
    public const int MinimumVersion = 1;
    public const int MaximumVersion = 10;

    /// <summary>
    /// Byte-mode payload capacity per version, indexed by version minus one; each value, plus the
    /// 4-bit mode and the length field, must fit in that version's data codewords from
    /// BlockInfoByVersion.
    /// </summary>
    private static readonly int[] MaximumPayloadBytesByVersion =
    [
        17, 32, 53, 78, 106, 134, 154, 192, 230, 271
    ];

    /// <summary>
    /// Alignment-pattern centre coordinates per version, indexed by version minus one; every
    /// row/column pair is a centre except the ones that overlap finders, and version 1 has none.
    /// </summary>
    private static readonly int[][] AlignmentPositions =
    [
        [],
        [6, 18],
        [6, 22],
        [6, 26],
        [6, 30],
        [6, 34],
        [6, 22, 38],
        [6, 24, 42],
        [6, 26, 46],
        [6, 28, 50]
    ];

    /// <summary>
    /// Reed-Solomon block layout: every block gets EccCodewordsPerBlock check codewords, and group
    /// 2 blocks carry their own data length, one more than group 1 where used.
    /// </summary>
    private readonly record struct ErrorCorrectionBlockInfo(
        int EccCodewordsPerBlock,
        int Group1BlockCount,
        int Group1DataCodewords,
        int Group2BlockCount,
        int Group2DataCodewords);

    /// <summary>
    /// Indexed by version minus one; only version 10 uses group 2, giving 2×68 + 2×69 = 274 data
    /// codewords.
    /// </summary>
    private static readonly ErrorCorrectionBlockInfo[] BlockInfoByVersion =
    [
        new ErrorCorrectionBlockInfo(7, 1, 19, 0, 0),
        new ErrorCorrectionBlockInfo(10, 1, 34, 0, 0),
        new ErrorCorrectionBlockInfo(15, 1, 55, 0, 0),
        new ErrorCorrectionBlockInfo(20, 1, 80, 0, 0),
        new ErrorCorrectionBlockInfo(26, 1, 108, 0, 0),
        new ErrorCorrectionBlockInfo(18, 2, 68, 0, 0),
        new ErrorCorrectionBlockInfo(20, 2, 78, 0, 0),
        new ErrorCorrectionBlockInfo(24, 2, 97, 0, 0),
        new ErrorCorrectionBlockInfo(30, 2, 116, 0, 0),
        new ErrorCorrectionBlockInfo(18, 2, 68, 2, 69)
    ];

    public static QrCodeMatrix Generate(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Emptiness is checked on characters, while the byte limit is enforced after UTF-8
        // encoding in SelectVersion, so a short string of multibyte characters can still be
        // rejected.
        if (payload.Length == 0)
        {
            throw new ArgumentException("Payload must not be empty.", nameof(payload));
        }

        byte[] data = Encoding.UTF8.GetBytes(payload);
        int version = SelectVersion(data.Length);
        // Side length grows by 4 per version: version 1 is 21 modules, version 10 is 57.
        int size = 17 + 4 * version;
        byte[] codewords = BuildCodewords(data, version);

        bool[,] modules = new bool[size, size];
        bool[,] reserved = new bool[size, size];
        // Must run before PlaceDataBits, which relies on the reserved grid to skip every function
        // module.
        DrawFunctionPatterns(reserved, modules, version, size);
        PlaceDataBits(reserved, modules, codewords, size);

        int bestPenalty = int.MaxValue;
        bool[,]? bestModules = null;
        // Strict less-than keeps the lowest-numbered mask on ties; the first pass always sets
        // bestModules because any score is below int.MaxValue.
        for (int mask = 0; mask < 8; mask++)
        {
            // ApplyMask inverts in place, so each trial works on a copy and the unmasked grid
            // stays available for the next mask.
            bool[,] copy = (bool[,])modules.Clone();
            ApplyMask(copy, reserved, mask, size);
            // Format bits encode the mask number and sit in reserved modules, so they are written
            // after masking and never inverted.
            DrawFormatBits(copy, mask, size);
            int penalty = ScorePenalty(copy, size);
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestModules = copy;
            }
        }

        // Row-major order: module (row, col) ends up at index row * size + col.
        bool[] flattened = new bool[size * size];
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                flattened[row * size + col] = bestModules![row, col];
            }
        }

        return new QrCodeMatrix(version, size, flattened);
    }

    /// <summary>
    /// Returns the first version whose capacity holds byteCount; for example 40 bytes passes 17 and
    /// 32 and returns version 3, whose capacity is 53.
    /// </summary>
    private static int SelectVersion(int byteCount)
    {
        if (byteCount > MaximumPayloadBytes)
        {
            throw new ArgumentException(
                $"Payload is too large for the embedded Android Wi-Fi QR generator (max {MaximumPayloadBytes} bytes): {byteCount}.",
                nameof(byteCount));
        }

        for (int version = MinimumVersion; version <= MaximumVersion; version++)
        {
            if (byteCount <= MaximumPayloadBytesByVersion[version - 1])
            {
                return version;
            }
        }

        throw new ArgumentException("No QR version can hold the supplied payload.", nameof(byteCount));
    }

    /// <summary>
    /// Builds the data bit stream: byte-mode indicator 0100, the length, the payload, up to four
    /// terminator zeros, zero bits to a byte boundary, then pad bytes until every data codeword is
    /// filled. Example: version 1 with 5 bytes gives 4+8+40 = 52 bits, 56 after the terminator,
    /// then 12 pad bytes to reach 19 codewords.
    /// </summary>
    private static byte[] BuildCodewords(byte[] data, int version)
    {
        ErrorCorrectionBlockInfo info = BlockInfoByVersion[version - 1];
        int totalDataCodewords = info.Group1BlockCount * info.Group1DataCodewords
            + info.Group2BlockCount * info.Group2DataCodewords;
        int capacityBits = totalDataCodewords * 8;

        var bits = new List<bool>(capacityBits);
        AppendBits(bits, 0b0100, 4);
        // The character-count field is 8 bits through version 9 and 16 bits from version 10, as
        // the QR byte mode requires.
        AppendBits(bits, data.Length, version <= 9 ? 8 : 16);
        foreach (byte b in data)
        {
            AppendBits(bits, b, 8);
        }

        // The terminator shrinks, possibly to zero, when fewer than four bits of capacity remain.
        int terminator = Math.Min(4, capacityBits - bits.Count);
        for (int i = 0; i < terminator; i++)
        {
            bits.Add(false);
        }
        while (bits.Count % 8 != 0)
        {
            bits.Add(false);
        }

        int padding = 0xEC;
        while (bits.Count < capacityBits)
        {
            AppendBits(bits, padding, 8);
            // XORing with both pad values flips between them, so the pad bytes alternate 0xEC,
            // 0x11, 0xEC and so on.
            padding ^= 0xEC ^ 0x11;
        }

        byte[] dataCodewords = new byte[totalDataCodewords];
        // Packs bits most significant first, the same order AppendBits wrote them.
        for (int i = 0; i < dataCodewords.Length; i++)
        {
            int value = 0;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value << 1) | (bits[i * 8 + bit] ? 1 : 0);
            }
            dataCodewords[i] = (byte)value;
        }

        return InterleaveBlocks(dataCodewords, info);
    }

    /// <summary>
    /// Cuts data into consecutive blocks, group 1 then group 2, and computes each block's check
    /// codewords. It then emits the i-th data codeword of every block in turn, followed by the i-th
    /// check codeword of every block. For version 10 the last data column comes only from the two
    /// longer blocks, giving 274 data plus 4×18 check codewords, 346 in all.
    /// </summary>
    private static byte[] InterleaveBlocks(byte[] data, ErrorCorrectionBlockInfo info)
    {
        int totalBlockCount = info.Group1BlockCount + info.Group2BlockCount;
        var dataBlocks = new byte[totalBlockCount][];
        var eccBlocks = new byte[totalBlockCount][];

        int offset = 0;
        int blockIndex = 0;
        for (int i = 0; i < info.Group1BlockCount; i++)
        {
            dataBlocks[blockIndex] = data.AsSpan(offset, info.Group1DataCodewords).ToArray();
            offset += info.Group1DataCodewords;
            blockIndex++;
        }
        for (int i = 0; i < info.Group2BlockCount; i++)
        {
            dataBlocks[blockIndex] = data.AsSpan(offset, info.Group2DataCodewords).ToArray();
            offset += info.Group2DataCodewords;
            blockIndex++;
        }

        for (int i = 0; i < totalBlockCount; i++)
        {
            eccBlocks[i] = ReedSolomonRemainder(dataBlocks[i], info.EccCodewordsPerBlock);
        }

        int maximumDataLength = Math.Max(info.Group1DataCodewords, info.Group2DataCodewords);
        var interleaved = new List<byte>(data.Length + totalBlockCount * info.EccCodewordsPerBlock);

        for (int i = 0; i < maximumDataLength; i++)
        {
            foreach (byte[] block in dataBlocks)
            {
                // Shorter group 1 blocks have no codeword at the final index and are skipped
                // there.
                if (i < block.Length)
                {
                    interleaved.Add(block[i]);
                }
            }
        }

        for (int i = 0; i < info.EccCodewordsPerBlock; i++)
        {
            foreach (byte[] block in eccBlocks)
            {
                interleaved.Add(block[i]);
            }
        }

        return interleaved.ToArray();
    }

    /// <summary>
    /// Divides the data polynomial by the generator from ReedSolomonDivisor like a shift register.
    /// For each byte, the incoming value XOR the leading remainder term is the quotient factor; the
    /// remainder shifts left and the scaled divisor is XORed in. The degree bytes left are the
    /// check codewords, highest power first.
    /// </summary>
    private static byte[] ReedSolomonRemainder(ReadOnlySpan<byte> data, int degree)
    {
        byte[] divisor = ReedSolomonDivisor(degree);
        byte[] remainder = new byte[degree];
        foreach (byte b in data)
        {
            byte factor = (byte)(b ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, degree - 1);
            remainder[degree - 1] = 0;
            for (int i = 0; i < remainder.Length; i++)
            {
                remainder[i] ^= GfMultiply(divisor[i], factor);
            }
        }
        return remainder;
    }

    /// <summary>
    /// Builds the generator as the product of (x − α^i) for i from 0 to degree−1 with α = 2.
    /// Coefficients are stored highest power first without the leading 1, starting from the
    /// constant polynomial 1 in the last slot.
    /// </summary>
    private static byte[] ReedSolomonDivisor(int degree)
    {
        byte[] result = new byte[degree];
        result[degree - 1] = 1;
        byte root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = GfMultiply(result[j], root);
                if (j + 1 < result.Length)
                {
                    result[j] ^= result[j + 1];
                }
            }
            // Advances to the next power of α for the following factor.
            root = GfMultiply(root, 0x02);
        }
        return result;
    }

    private static byte GfMultiply(byte x, byte y)
    {
        // Russian-peasant multiplication in GF(2^8) mod x^8 + x^4 + x^3 + x^2 + 1 (0x11D).
        int result = 0;
        for (int i = 7; i >= 0; i--)
        {
            // Shifts the partial product left and, when bit 7 was set, folds the overflow back
            // with the field polynomial, keeping the value below 256.
            result = (result << 1) ^ ((result >> 7) * 0x11D);
            result ^= ((y >> i) & 1) * x;
        }
        return (byte)result;
    }

    /// <summary>
    /// Appends the low bitCount bits of value, most significant first.
    /// </summary>
    private static void AppendBits(List<bool> bits, int value, int bitCount)
    {
        for (int i = bitCount - 1; i >= 0; i--)
        {
            bits.Add(((value >> i) & 1) != 0);
        }
    }

    /// <summary>
    /// Sets the colour of every fixed-pattern module and marks it in reserved; the format areas are
    /// only reserved here and are coloured later by DrawFormatBits.
    /// </summary>
    private static void DrawFunctionPatterns(bool[,] reserved, bool[,] modules, int version, int size)
    {
        // Timing lines run the full width first, and the finder patterns drawn next overwrite the
        // parts that cross their corners.
        DrawTimingModules(modules, reserved, size);

        DrawFinderPattern(modules, reserved, 0, 0, size);
        DrawFinderPattern(modules, reserved, 0, size - 7, size);
        DrawFinderPattern(modules, reserved, size - 7, 0, size);

        if (version >= 2)
        {
            int[] positions = AlignmentPositions[version - 1];
            int last = positions[^1];
            foreach (int row in positions)
            {
                foreach (int col in positions)
                {
                    // Centres on the three finder corners are skipped; for version 7, with
                    // positions 6, 22 and 38, this draws 6 of the 9 patterns.
                    if (row == 6 && col == 6) continue;
                    if (row == 6 && col == last) continue;
                    if (row == last && col == 6) continue;

                    for (int dr = -2; dr <= 2; dr++)
                    {
                        for (int dc = -2; dc <= 2; dc++)
                        {
                            // Chebyshev distance 0 or 2 is dark, giving a dark centre, a light
                            // ring and a dark border.
                            bool on = Math.Max(Math.Abs(dc), Math.Abs(dr)) != 1;
                            SetFunction(modules, reserved, row + dr, col + dc, on);
                        }
                    }
                }
            }
        }

        ReserveFormatModules(reserved, size);

        if (version >= 7)
        {
            // Versions 7 and up carry an 18-bit version block in two transposed copies: bit i goes
            // to row size−11+i%3, column i/3 near the bottom left, and mirrored near the top
            // right.
            int versionBits = EncodeVersionBits(version);
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((versionBits >> i) & 1) != 0;
                int row = size - 11 + (i % 3);
                int col = i / 3;
                SetFunction(modules, reserved, row, col, bit);
                SetFunction(modules, reserved, col, row, bit);
            }
        }

        // The single always-dark module beside the bottom-left format area.
        SetFunction(modules, reserved, size - 8, 8, true);
    }

    /// <summary>
    /// Draws a 7×7 finder with its top-left at (row, col), plus a one-module light separator around
    /// it; separator cells outside the matrix are dropped by the bounds check.
    /// </summary>
    private static void DrawFinderPattern(bool[,] modules, bool[,] reserved, int row, int col, int size)
    {
        for (int dr = -1; dr <= 7; dr++)
        {
            for (int dc = -1; dc <= 7; dc++)
            {
                int r = row + dr;
                int c = col + dc;
                if (r < 0 || r >= modules.GetLength(0) || c < 0 || c >= modules.GetLength(1))
                {
                    continue;
                }
                // Inside the 7×7 square only the ring at distance 2 from the centre is light,
                // leaving a dark border and a 3×3 dark core.
                bool on = dr >= 0 && dr <= 6 && dc >= 0 && dc <= 6
                    && !(Math.Max(Math.Abs(dr - 3), Math.Abs(dc - 3)) == 2);
                SetFunction(modules, reserved, r, c, on);
            }
        }
    }

    private static void DrawTimingModules(bool[,] modules, bool[,] reserved, int size)
    {
        for (int i = 0; i < size; i++)
        {
            SetFunction(modules, reserved, 6, i, i % 2 == 0);
            SetFunction(modules, reserved, i, 6, i % 2 == 0);
        }
    }

    /// <summary>
    /// Must reserve exactly the cells DrawFormatBits writes, otherwise data bits would be placed
    /// there and then overwritten.
    /// </summary>
    private static void ReserveFormatModules(bool[,] reserved, int size)
    {
        for (int c = 0; c <= 5; c++) reserved[c, 8] = true;
        reserved[7, 8] = true;
        reserved[8, 8] = true;
        reserved[8, 7] = true;
        for (int i = 9; i < 15; i++) reserved[8, 14 - i] = true;
        for (int i = 0; i < 8; i++) reserved[8, size - 1 - i] = true;
        for (int i = 8; i < 15; i++) reserved[size - 15 + i, 8] = true;
    }

    /// <summary>
    /// Writes the 15 format bits in two copies: one around the top-left finder, and one split
    /// between the top-right and bottom-left edges.
    /// </summary>
    private static void DrawFormatBits(bool[,] modules, int mask, int size)
    {
        int bits = EncodeFormatBits(mask);

        for (int i = 0; i <= 5; i++)
        {
            modules[i, 8] = ((bits >> i) & 1) != 0;
        }
        modules[7, 8] = ((bits >> 6) & 1) != 0;
        modules[8, 8] = ((bits >> 7) & 1) != 0;
        modules[8, 7] = ((bits >> 8) & 1) != 0;
        for (int i = 9; i < 15; i++)
        {
            modules[8, 14 - i] = ((bits >> i) & 1) != 0;
        }
        for (int i = 0; i < 8; i++)
        {
            modules[8, size - 1 - i] = ((bits >> i) & 1) != 0;
        }
        for (int i = 8; i < 15; i++)
        {
            modules[size - 15 + i, 8] = ((bits >> i) & 1) != 0;
        }
        modules[size - 8, 8] = true;
    }

    /// <summary>
    /// Forms 5 data bits, error-correction level 01 followed by the 3-bit mask, and appends the
    /// 10-bit BCH remainder from the long division below. The 15-bit result is then XORed with the
    /// fixed format mask from the QR standard.
    /// </summary>
    private static int EncodeFormatBits(int mask)
    {
        int data = (0b01 << 3) | mask;
        int remainder = data << 10;
        for (int i = 14; i >= 10; i--)
        {
            if (((remainder >> i) & 1) != 0)
            {
                remainder ^= 0b10100110111 << (i - 10);
            }
        }
        int bits = (data << 10) | remainder;
        return bits ^ 0b101010000010010;
    }

    /// <summary>
    /// Appends a 12-bit BCH remainder to the 6-bit version number, giving the 18 bits
    /// DrawFunctionPatterns places; no XOR mask is applied.
    /// </summary>
    private static int EncodeVersionBits(int version)
    {
        int remainder = version << 12;
        for (int i = 17; i >= 12; i--)
        {
            if (((remainder >> i) & 1) != 0)
            {
                remainder ^= 0b1111100100101 << (i - 12);
            }
        }
        return (version << 12) | remainder;
    }

    private static void SetFunction(bool[,] modules, bool[,] reserved, int row, int col, bool value)
    {
        modules[row, col] = value;
        reserved[row, col] = true;
    }

    /// <summary>
    /// Walks two-column strips from the right edge leftwards, alternating upward and downward. In
    /// each row it fills the right column before the left, skips reserved cells and takes bits most
    /// significant first. Unreserved cells left after the last codeword keep false and are changed
    /// only by masking.
    /// </summary>
    private static void PlaceDataBits(bool[,] reserved, bool[,] modules, byte[] codewords, int size)
    {
        int bitIndex = 0;
        int totalBits = codewords.Length * 8;

        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing line, so the strip shifts one column left and
            // covers columns 5 and 4.
            if (right == 6)
            {
                right = 5;
            }

            // Direction alternates per strip; for version 1 the first strip, starting at column
            // 20, runs upward, and the next, at 18, runs downward.
            bool upward = ((right + 1) & 2) == 0;

            for (int row = 0; row < size; row++)
            {
                int actualRow = upward ? size - 1 - row : row;

                for (int offset = 0; offset < 2; offset++)
                {
                    int actualCol = right - offset;
                    if (reserved[actualRow, actualCol])
                    {
                        continue;
                    }
                    if (bitIndex >= totalBits)
                    {
                        continue;
                    }

                    byte codeword = codewords[bitIndex >> 3];
                    bool bit = ((codeword >> (7 - (bitIndex & 7))) & 1) != 0;
                    modules[actualRow, actualCol] = bit;
                    bitIndex++;
                }
            }
        }
    }

    /// <summary>
    /// Inverts each non-reserved module where the chosen mask's condition on (row, col) holds;
    /// masks 0 to 7 follow the QR mask formulas.
    /// </summary>
    private static void ApplyMask(bool[,] modules, bool[,] reserved, int mask, int size)
    {
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                if (reserved[row, col]) continue;
                bool invert = mask switch
                {
                    0 => (row + col) % 2 == 0,
                    1 => row % 2 == 0,
                    2 => col % 3 == 0,
                    3 => (row + col) % 3 == 0,
                    4 => (row / 2 + col / 3) % 2 == 0,
                    5 => (row * col) % 2 + (row * col) % 3 == 0,
                    6 => ((row * col) % 2 + (row * col) % 3) % 2 == 0,
                    _ => ((row + col) % 2 + (row * col) % 3) % 2 == 0
                };
                if (invert)
                {
                    modules[row, col] = !modules[row, col];
                }
            }
        }
    }

    /// <summary>
    /// Sums four scores, lower being better: runs of five or more equal modules, 2×2 same-colour
    /// squares at 3 each, finder-like sequences at 40 each, and dark/light imbalance.
    /// </summary>
    private static int ScorePenalty(bool[,] modules, int size)
    {
        int penalty = 0;

        for (int row = 0; row < size; row++)
        {
            penalty += RunPenalty(modules, size, row, horizontal: true);
        }
        for (int col = 0; col < size; col++)
        {
            penalty += RunPenalty(modules, size, col, horizontal: false);
        }

        for (int row = 0; row < size - 1; row++)
        {
            for (int col = 0; col < size - 1; col++)
            {
                bool c = modules[row, col];
                if (c == modules[row, col + 1] && c == modules[row + 1, col] && c == modules[row + 1, col + 1])
                {
                    penalty += 3;
                }
            }
        }

        penalty += FinderLikePenalty(modules, size);

        int dark = 0;
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                if (modules[row, col])
                {
                    dark++;
                }
            }
        }
        int total = size * size;
        // Integer percent rounded down; for example, 250 dark of 441 gives 56, a deviation of 6,
        // and 6/5 = 1, so 10 points.
        int deviation = Math.Abs(dark * 100 / total - 50);
        penalty += deviation / 5 * 10;

        return penalty;
    }

    /// <summary>
    /// Scores one row or column: a run earns 3 when it reaches 5 modules and 1 more for each module
    /// beyond, so a run of 7 costs 5.
    /// </summary>
    private static int RunPenalty(bool[,] modules, int size, int index, bool horizontal)
    {
        int penalty = 0;
        bool previous = horizontal ? modules[index, 0] : modules[0, index];
        int run = 1;

        for (int i = 1; i < size; i++)
        {
            bool value = horizontal ? modules[index, i] : modules[i, index];
            if (value == previous)
            {
                run++;
                if (run == 5)
                {
                    penalty += 3;
                }
                else if (run > 5)
                {
                    penalty += 1;
                }
            }
            else
            {
                previous = value;
                run = 1;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Slides an 11-module window along every row and column and adds 40 for each
    /// dark-light-dark-dark-dark-light-dark sequence with four light modules on either side.
    /// </summary>
    private static int FinderLikePenalty(bool[,] modules, int size)
    {
        int penalty = 0;
        const int pattern1 = 0b10111010000;
        const int pattern2 = 0b00001011101;

        for (int row = 0; row < size; row++)
        {
            int bits = 0;
            for (int col = 0; col < size; col++)
            {
                bits = ((bits << 1) | (modules[row, col] ? 1 : 0)) & 0b11111111111;
                // Windows are scored only once eleven modules have been shifted in, so no partial
                // window is tested.
                if (col >= 10)
                {
                    if (bits == pattern1 || bits == pattern2)
                    {
                        penalty += 40;
                    }
                }
            }
        }

        for (int col = 0; col < size; col++)
        {
            int bits = 0;
            for (int row = 0; row < size; row++)
            {
                bits = ((bits << 1) | (modules[row, col] ? 1 : 0)) & 0b11111111111;
                if (row >= 10)
                {
                    if (bits == pattern1 || bits == pattern2)
                    {
                        penalty += 40;
                    }
                }
            }
        }

        return penalty;
    }
}
