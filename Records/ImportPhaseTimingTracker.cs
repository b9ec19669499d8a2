namespace Records
{
    /// <summary>
    /// Counts the phase events of one import run; connections opened read-only without a copy are
    /// counted as zero-copy opens.
    /// </summary>
    internal sealed class ImportPhaseTimingTracker
    {
        private int zeroCopyOpens;

        internal int ZeroCopyOpenCount => Volatile.Read(ref zeroCopyOpens);

        internal void RecordZeroCopyOpen() => Interlocked.Increment(ref zeroCopyOpens);
    }
}
