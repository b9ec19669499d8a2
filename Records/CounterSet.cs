/*
 * Holds six 64-bit counters that several threads can update and read together, plus an enabled
 * flag fixed at construction. Each read and write goes through Interlocked, so no locks are
 * needed, and each counter stays independent of the others.
 */
using System.Threading;

namespace Records
{
    internal sealed class CounterSet
    {
        /// <summary>
        /// Both values are replaced by the Set methods rather than added to, with the int argument
        /// widened to long.
        /// </summary>
        private long primary, secondary;

        private long tally, keyMatches, cacheHits, failures;

        /// <summary>
        /// The flag is only stored and reported; the increment and set methods update the counters
        /// whatever its value.
        /// </summary>
        private readonly bool enabled;

        internal CounterSet(bool enabled)
        {
            this.enabled = enabled;
        }

        internal bool IsEnabled()
        {
            return this.enabled;
        }

        #region PROPERTY_METHODS
        internal long ReadPrimary()
        {
            // Interlocked.Read keeps a 64-bit read whole even on 32-bit platforms, where a plain
            // long read can tear.
            return Interlocked.Read(in this.primary);
        }

        internal long ReadSecondary()
        {
            return Interlocked.Read(in this.secondary);
        }

        internal long ReadTally()
        {
            return Interlocked.Read(in this.tally);
        }

        internal long ReadKeyMatches()
        {
            return Interlocked.Read(in this.keyMatches);
        }

        internal long ReadCacheHits()
        {
            return Interlocked.Read(in this.cacheHits);
        }

        internal long ReadFailures()
        {
            return Interlocked.Read(in this.failures);
        }
        #endregion

        internal void SetPrimary(int value)
        {
            // The previous value returned by Exchange is discarded.
            Interlocked.Exchange(ref this.primary, value);
        }

        internal void SetSecondary(int value)
        {
            Interlocked.Exchange(ref this.secondary, value);
        }

        internal void IncrementTally()
        {
            // An atomic increment keeps concurrent callers from losing counts; at long.MaxValue it
            // wraps to long.MinValue instead of throwing.
            Interlocked.Increment(ref this.tally);
        }

        internal void IncrementKeyMatches()
        {
            Interlocked.Increment(ref this.keyMatches);
        }

        internal void IncrementCacheHits()
        {
            Interlocked.Increment(ref this.cacheHits);
        }

        internal void IncrementFailures()
        {
            Interlocked.Increment(ref this.failures);
        }
    }
}
