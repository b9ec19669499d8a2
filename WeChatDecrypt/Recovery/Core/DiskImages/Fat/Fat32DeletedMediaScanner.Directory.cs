/*
 * Decodes FAT32 32-byte directory entries: the first cluster number, the 8.3 short name, and the
 * long name built from the run of long-name fragments before the short entry. ValidateLongName
 * accepts a run only when its fragments agree with each other and their checksum fits the short
 * entry for some legal first byte, because deletion overwrites that byte. When it returns null,
 * the caller falls back to ShortName.
 */
using System.Buffers.Binary;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Fat;

public static partial class Fat32DeletedMediaScanner
{
    /// <summary>
    /// The high word at offset 20 is masked to 12 bits and the low word is at offset 26, giving a
    /// 28-bit cluster. For example, high 0x0001 and low 0x0203 give 0x10203.
    /// </summary>
    private static long ReadFirstCluster(ReadOnlySpan<byte> entry)
    {
        long high = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(20, 2)) & 0x0FFF;
        long low = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(26, 2));
        return (high << 16) | low;
    }

    // Reads one data entry worth of the long-name run. Every long-name entry
    // owns thirteen units, the ordinal in the first byte is checked against the
    // run length and the trailing 0000/FFFF units are removed.
    private static string? ValidateLongName(List<byte[]> run, ReadOnlySpan<byte> shortEntry)
    {
        int total = run.Count;
        // Empty runs and runs of more than 20 fragments (260 units) are rejected.
        if (total > 20 || total == 0) return null;
        // Every fragment must be a long-name entry and carry the same checksum byte as the first
        // one.
        byte checksum = run[0][13];
        bool deleted = false;
        for (int index = 0; index < run.Count; index++)
        {
            byte[] item = run[index];
            if (item[11] != 0x0F || item[13] != checksum) return null;
            // A deleted long-name entry reuses the sequence byte as a deletion
            // marker.
            if (item[0] == 0xE5)
            {
                deleted = true;
                continue;
            }
            // Live fragments must count down in disk order, for example 3, 2, 1 for three
            // fragments. Only the first must carry the 0x40 last-fragment flag. Deleted fragments
            // skip both checks.
            if ((item[0] & 0x1F) != run.Count - index) return null;
            bool lastFragment = (item[0] & 0x40) != 0;
            if (lastFragment != (index == 0)) return null;
        }
        // The first byte of a deleted alias is overwritten, so accept the run
        // only when the checksum matches the short entry for some valid first byte.
        if (!IsValidDeletedShortNameChecksum(shortEntry, checksum)) return null;

        // Fragments are read in reverse disk order so that ordinal 1 comes first. Each adds 5, 6
        // and 2 units from offsets 1, 14 and 28, making 13.
        StringBuilder builder = new(run.Count * 13);
        for (int index = run.Count - 1; index >= 0; index--)
        {
            byte[] item = run[index];
            AppendUnits(builder, item, 1, 10);
            AppendUnits(builder, item, 14, 12);
            AppendUnits(builder, item, 28, 4);
        }

        string text = builder.ToString();
        // The name ends at the first NUL or 0xFFFF unit, whichever comes earlier.
        int end = text.IndexOf('\0');
        int alternate = text.IndexOf('\uFFFF');
        if (alternate >= 0 && (end < 0 || alternate < end)) end = alternate;
        if (end >= 0) text = text.Substring(0, end);
        text = text.Trim();
        if (text.Length == 0) return null;
        // Runs that include deleted fragments must also pass a comparison with the short entry.
        if (deleted && !ShortNameMatchesLongName(text, shortEntry)) return null;
        return text;
    }

    // A deleted alias lost its first byte, so the long name is compared with it from the second
    // character on: the base up to any "~N" tail, then the extension's first three characters.
    // Characters an alias cannot hold become '_' in it and match anything.
    private static bool ShortNameMatchesLongName(string longName, ReadOnlySpan<byte> shortEntry)
    {
        int dot = longName.LastIndexOf('.');
        string stem = (dot > 0 ? longName.Substring(0, dot) : longName).Replace(" ", string.Empty).Replace(".", string.Empty).ToUpperInvariant();
        string extension = (dot > 0 ? longName.Substring(dot + 1) : string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        string aliasBase = Encoding.ASCII.GetString(shortEntry.Slice(0, 8)).TrimEnd();
        string aliasExtension = Encoding.ASCII.GetString(shortEntry.Slice(8, 3)).TrimEnd();
        int tilde = aliasBase.IndexOf('~');
        string comparable = tilde >= 0 ? aliasBase.Substring(0, tilde) : aliasBase;
        if (comparable.Length > stem.Length || aliasExtension.Length != Math.Min(3, extension.Length)) return false;
        for (int index = 1; index < comparable.Length; index++)
        {
            if (comparable[index] != '_' && comparable[index] != stem[index]) return false;
        }

        for (int index = 0; index < aliasExtension.Length; index++)
        {
            if (aliasExtension[index] != '_' && aliasExtension[index] != extension[index]) return false;
        }

        return true;
    }

    // Recompute the checksum for every plausible overwritten first byte of a
    // deleted 8.3 alias.
    private static bool IsValidDeletedShortNameChecksum(ReadOnlySpan<byte> shortEntry, byte checksum)
    {
        // Copies the 11 name bytes and tries each allowed first byte from 0x20 to 0xFF.
        Span<byte> candidate = stackalloc byte[11];
        shortEntry.Slice(0, 11).CopyTo(candidate);
        for (int candidateByte = 0x20; candidateByte <= 0xFF; candidateByte++)
        {
            if (!IsFat32ShortNameCharacter((byte)candidateByte)) continue;
            candidate[0] = (byte)candidateByte;
            if (LfnChecksum(candidate) == checksum) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts ASCII letters, digits, the listed punctuation, and the 0x05 and 0xE5 markers.
    /// </summary>
    private static bool IsFat32ShortNameCharacter(byte value)
    {
        if (value == 0x05 || value == 0xE5
            || (value >= (byte)'A' && value <= (byte)'Z')
            || (value >= (byte)'a' && value <= (byte)'z')
            || (value >= (byte)'0' && value <= (byte)'9'))
        {
            return true;
        }
        return (char)value is '!' or '#' or '$' or '%' or '&' or '\''
            or '(' or ')' or '-' or '@' or '^' or '_' or '`' or '{' or '}' or '~';
    }

    /// <summary>
    /// Rotates the running sum right by one bit and adds the next byte, with the byte arithmetic
    /// wrapping.
    /// </summary>
    private static byte LfnChecksum(ReadOnlySpan<byte> name)
    {
        byte checksum = 0;
        foreach (byte value in name)
        {
            checksum = unchecked((byte)(((checksum & 1) << 7) + (checksum >> 1) + value));
        }
        return checksum;
    }

    // Read single 16-bit little-endian values directly from the UTF-16
    // little-endian data inside a LFN entry.
    private static void AppendUnits(StringBuilder builder, byte[] item, int firstOffset, int count)
    {
        for (int offset = firstOffset; offset < firstOffset + count; offset += 2)
        {
            builder.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(item.AsSpan(offset, 2)));
        }
    }

    /// <summary>
    /// Trims trailing spaces from the 8-byte base and the 3-byte extension. The bytes are decoded
    /// as Latin-1, one char per byte. A deleted "PHOTO   JPG" becomes "_HOTO.JPG", and a name with
    /// no extension gets no dot.
    /// </summary>
    private static string ShortName(ReadOnlySpan<byte> entry)
    {
        Span<byte> main = stackalloc byte[8];
        Span<byte> ext = stackalloc byte[3];
        entry.Slice(0, 8).CopyTo(main);
        entry.Slice(8, 3).CopyTo(ext);
        if (main[0] == 0xE5) main[0] = 0x5F;
        int mainLength = TrimSpaces(main);
        int extLength = TrimSpaces(ext);
        string left = Encoding.Latin1.GetString(main[..mainLength]);
        string right = Encoding.Latin1.GetString(ext[..extLength]);
        // Respect the Windows-NT attributes: 0x08 selects lowercase main
        // part and 0x10 selects lowercase extension. This restores the
        // cosmetic case used by Explorer without touching recovered bytes.
        byte attributes = entry[12];
        if ((attributes & 0x08) != 0) left = left.ToLowerInvariant();
        if ((attributes & 0x10) != 0) right = right.ToLowerInvariant();
        return extLength == 0 ? left : left + "." + right;
    }

    private static int TrimSpaces(ReadOnlySpan<byte> value)
    {
        int length = value.Length;
        while (length > 0 && value[length - 1] == 0x20) length--;
        return length;
    }
}
