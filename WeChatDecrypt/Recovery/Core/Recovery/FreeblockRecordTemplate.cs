/*
 * Learns a kind and a most common serial type for each column, either by voting over records
 * decoded from live cells or from a fixed layout for the message table. These are exposed by
 * column index to the freeblock reconstructor. A template carries one or more column counts to
 * try, and its kind list bounds which indexes exist; a lookup outside it fails rather than
 * guessing. Kinds drive the serial-type compatibility checks, while preferred serial types only
 * settle the zero-length integer case.
 */
using System.Collections.Generic;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Column kinds and typical serial types of a table, used to rebuild record headers destroyed inside freeblocks.
/// </summary>
public sealed class FreeblockRecordTemplate
{
    private const long SerialTypeNull = 0;

    /// <summary>
    /// One kind per column position; _preferredSerials runs parallel to it with a possibly null
    /// serial type, and _columnCounts lists the record widths to try.
    /// </summary>
    private readonly FreeblockColumnKind[] _kinds;
    private readonly long?[] _preferredSerials;
    private readonly int[] _columnCounts;

    private FreeblockRecordTemplate(
        FreeblockColumnKind[] kinds,
        long?[] preferredSerials,
        int[] columnCounts)
    {
        _kinds = kinds;
        _preferredSerials = preferredSerials;
        _columnCounts = columnCounts;
    }

    public IReadOnlyList<int> ColumnCounts => _columnCounts;

    /// <summary>
    /// The number of columns we learned.
    /// </summary>
    public int MaxColumnCount => _kinds.Length;

    /// <summary>
    /// An out-of-range index reports failure along with Any, and the reconstructor rejects the
    /// candidate on that failure instead of using the Any.
    /// </summary>
    public bool TryGetKind(int index, out FreeblockColumnKind kind)
    {
        if (index < 0 || index >= _kinds.Length)
        {
            kind = FreeblockColumnKind.Any;
            return false;
        }

        kind = _kinds[index];
        return true;
    }

    /// <summary>
    /// Returns the serial type to synthesise for a destroyed leading column
    /// whose kind is known but whose content length is not.
    /// </summary>
    public long? GetPreferredSerialType(int index)
    {
        if (index < 0 || index >= _preferredSerials.Length)
        {
            return null;
        }

        return _preferredSerials[index];
    }

    /// <summary>
    /// Build a template from live, fully intact cells of the same table.
    /// </summary>
    public static FreeblockRecordTemplate FromLiveCells(IEnumerable<SqliteCell> cells)
    {
        // Cells that are invalid, empty or fail to parse are skipped, so the result rests only on
        // records that decoded.
        if (cells == null) return null;

        var records = new List<object[]>();
        foreach (SqliteCell cell in cells)
        {
            if (!cell.IsValid || cell.Payload.Length == 0) continue;

            SqliteRecordParseResult parsed = SqlitePageReader.ParseRecord(cell.Payload);
            if (parsed.IsValid && parsed.Values != null && parsed.Values.Length > 0)
            {
                records.Add(parsed.Values);
            }
        }

        return FromRecordValues(records);
    }

    /// <summary>
    /// Build a template from already decoded records.
    /// </summary>
    public static FreeblockRecordTemplate FromRecordValues(IEnumerable<object[]> records)
    {
        if (records == null) return null;

        var list = new List<object[]>();
        foreach (object[] record in records)
        {
            if (record != null && record.Length > 0) list.Add(record);
        }

        // With no usable records there is no template, and the caller gets null.
        if (list.Count == 0) return null;

        // Majority vote the column count.
        var counts = new Dictionary<int, int>();
        foreach (object[] record in list)
        {
            counts.TryGetValue(record.Length, out int value);
            counts[record.Length] = value + 1;
        }

        int columns = 0;
        int best = -1;
        foreach (KeyValuePair<int, int> pair in counts)
        {
            // Ties go to the larger column count: 3 records of 16 columns and 3 of 17 choose 17.
            if (pair.Value > best || (pair.Value == best && pair.Key > columns))
            {
                columns = pair.Key;
                best = pair.Value;
            }
        }

        var kinds = new FreeblockColumnKind[columns];
        var preferred = new long?[columns];

        for (int index = 0; index < columns; index++)
        {
            FreeblockColumnKind? agreed = null;
            bool conflict = false;
            var serialVotes = new Dictionary<long, int>();

            foreach (object[] record in list)
            {
                // Only records of the chosen width vote, so columns line up by position.
                if (record.Length != columns) continue;

                object value = record[index];
                // A NULL still votes for serial type 0 but is skipped for the kind, so a column
                // that is sometimes NULL keeps its real kind.
                long serial = SerialTypeOf(value);
                serialVotes.TryGetValue(serial, out int voteCount);
                serialVotes[serial] = voteCount + 1;

                if (value == null) continue;

                FreeblockColumnKind observed = ClassifyOpen(value);
                if (agreed == null) agreed = observed;
                else if (agreed.Value != observed) conflict = true;
            }

            // Mixed kinds make the column Any; a column that was NULL in every record gets the
            // enum's default value.
            kinds[index] = conflict ? FreeblockColumnKind.Any : agreed ?? default(FreeblockColumnKind);

            long? bestSerial = null;
            int bestVotes = 0;
            foreach (KeyValuePair<long, int> pair in serialVotes)
            {
                // Only strictly more votes replace the leader, so a tie keeps the entry enumerated
                // first.
                if (pair.Value > bestVotes) { bestSerial = pair.Key; bestVotes = pair.Value; }
            }
            preferred[index] = bestSerial;
        }

        // A learned template offers just the one voted column count.
        return new FreeblockRecordTemplate(kinds, preferred, new[] { columns });
    }

    /// <summary>
    /// Build the template for the message table, accepting 15 to 18 columns.
    /// </summary>
    public static FreeblockRecordTemplate MessageSchema()
    {
        // Column 0 must be NULL, so when its serial type is overwritten it is set to 0 without
        // inference; columns 15 to 17 are used only by the longer record widths.
        var kinds = new FreeblockColumnKind[18];
        kinds[0] = FreeblockColumnKind.Null;
        for (int index = 1; index <= 10; index++) kinds[index] = FreeblockColumnKind.Integer;
        kinds[11] = FreeblockColumnKind.Text;
        kinds[12] = FreeblockColumnKind.Text;
        kinds[13] = FreeblockColumnKind.Text;
        kinds[14] = FreeblockColumnKind.Blob;
        for (int index = 15; index < kinds.Length; index++) kinds[index] = FreeblockColumnKind.Integer;

        // No preferred serial types are given, so a lost integer column with zero content cannot
        // be rebuilt from this template.
        return new FreeblockRecordTemplate(
            kinds,
            new long?[kinds.Length],
            new[] { 15, 16, 17, 18 });
    }

    /// <summary>
    /// Return the serial type SQLite would use to store the value, or -1 for an unsupported value.
    /// </summary>
    public static long SerialTypeOf(object value)
    {
        // Strings count UTF-8 bytes, so "héllo" is 6 bytes and gives 13 + 12 = 25, while a 4-byte
        // blob gives 20.
        switch (value)
        {
            case null:
                return SerialTypeNull;

            case long integer:
                return GetPatternSerialForInteger(integer);

            case int integer:
                return GetPatternSerialForInteger(integer);

            case double:
                return 7;

            case byte[] blob:
                return 12 + (2 * blob.Length);

            case string text:
                return 13 + (2 * Encoding.UTF8.GetByteCount(text));

            default:
                return -1;
        }
    }

    /// <summary>
    /// Value types it does not recognise map to Any.
    /// </summary>
    private static FreeblockColumnKind ClassifyOpen(object value)
    {
        return value switch
        {
            long => FreeblockColumnKind.Integer,
            int => FreeblockColumnKind.Integer,
            double => FreeblockColumnKind.Real,
            string => FreeblockColumnKind.Text,
            byte[] => FreeblockColumnKind.Blob,
            _ => FreeblockColumnKind.Any,
        };
    }

    /// <summary>
    /// Picks the smallest two's-complement width that holds the value, and 0 and 1 use the
    /// content-free types 8 and 9. 200 exceeds the 1-byte range of -128 to 127 and gets serial 2,
    /// while -70000 needs 3 bytes; widths 6 and 8 map to serial types 5 and 6.
    /// </summary>
    private static long GetPatternSerialForInteger(long value)
    {
        if (value == 0)
        {
            return 8;
        }

        if (value == 1)
        {
            return 9;
        }

        foreach (int width in new[] { 1, 2, 3, 4, 6, 8 })
        {
            long low  = -(1L << (8 * width - 1));
            long high = (1L << (8 * width - 1)) - 1;

            if (value < low || value > high)
            {
                continue;
            }

            return width switch
            {
                6 => 5L,
                8 => 6L,
                _ => width,
            };
        }

        return 6;
    }
}
