/*
 * A range of uint values whose start can't exceed its end, with an end that is inclusive or
 * exclusive. CompleteBlock uses it to check name hashes against an index node's range.
 */
namespace App.NtfsStreams;

/// <summary>Range of 32-bit values whose end is inclusive or exclusive.</summary>
internal readonly struct FileOffsetRange
{
    private readonly uint start;
    private readonly uint end;
    private readonly bool isEndInclusive;

    private FileOffsetRange(uint start, uint end, bool isEndInclusive)
    {
        if (start > end)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.Bin());
        }

        this.start = start;
        this.end = end;
        this.isEndInclusive = isEndInclusive;
    }

    internal static FileOffsetRange Create(uint start, uint end, bool isEndInclusive) =>
        new FileOffsetRange(start, end, isEndInclusive);

    internal uint Start => start;
    internal uint End => end;
    internal bool IsEndInclusive => isEndInclusive;

    internal bool Contains(uint value)
    {
        // Example: with start 10 and end 20, an exclusive range holds 19 but not 20, and an
        // inclusive one holds 20.
        if (value >= Start)
        {
            if (!IsEndInclusive)
            {
                return value < End;
            }

            return value <= End;
        }

        return false;
    }

    /// <summary>
    /// True when this range lies inside other. For example, a range from 5 to 10 exclusive lies
    /// inside 0 to 10 inclusive, while 5 to 10 inclusive does not lie inside 0 to 10 exclusive.
    /// </summary>
    internal bool IsWithin(FileOffsetRange other) =>
        Start >= other.Start &&
        (End < other.End || End == other.End && (!IsEndInclusive || other.IsEndInclusive));
}
