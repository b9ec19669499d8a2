/*
 * Tracks how a staged backup file grows across repeated observations and turns that state into one
 * verdict with a message for the user. The caller feeds RecordProgress with the file's current
 * size and whether it exists, then calls Evaluate with optional disk figures and a password-prompt
 * flag. Evaluate checks causes in a fixed priority and returns the first match. The shared state
 * is the last growth time, the highest byte count seen, and whether the file existed at the
 * previous observation. Time comes from an injected TimeProvider, so tests can drive the clock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight
{
    /// <summary>
    /// Carries the verdict, its message, the time since growth and the byte count at evaluation;
    /// IsHealthy and NeedsUserAction are always exact opposites.
    /// </summary>
    public sealed record TransferStallEvaluation(TransferStallVerdict Verdict, string Message, TimeSpan SinceLastGrowth, long BytesWritten)
    {
        /// <summary>True when the copy is still expected to progress and needs no intervention.</summary>
        public bool IsHealthy => Verdict == TransferStallVerdict.Healthy;

        /// <summary>True when the evaluation surfaced a problem that needs user action.</summary>
        public bool NeedsUserAction => Verdict != TransferStallVerdict.Healthy;
    }

    /// <summary>
    /// Watches a streaming backup copy and turns "no bytes are moving" into a
    /// specific, actionable <see cref="TransferStallVerdict"/> instead of a vague spinner.
    /// </summary>
    public sealed class TransferStallAndAvDetector
    {
        /// <summary>Default threshold of 10 minutes.</summary>
        public static readonly TimeSpan DefaultStallThreshold = TimeSpan.FromMinutes(10);

        private readonly TimeProvider _timeProvider;
        private readonly DateTimeOffset _startedAt;

        /// <summary>
        /// Moves only when a reading exceeds the previous highest count, so a file whose size stays
        /// the same or shrinks leaves the stall timer running.
        /// </summary>
        private DateTimeOffset _lastGrowthAt;
        private long _bytesWritten;
        private long _maxObservedBytes;
        private bool _stagedFilePresentLastObservation;
        /// <summary>
        /// Set only by a present-then-absent pair of observations after some bytes were seen, and
        /// cleared again as soon as the file is reported present.
        /// </summary>
        private bool _observerDeletedStagedFile;

        /// <summary>
        /// A null threshold falls back to ten minutes, and a zero or negative one throws.
        /// </summary>
        public TransferStallAndAvDetector(TimeProvider? timeProvider = null, TimeSpan? stallThreshold = null)
        {
            _timeProvider = timeProvider ?? TimeProvider.System;
            StallThreshold = stallThreshold ?? DefaultStallThreshold;
            if (StallThreshold <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(stallThreshold), StallThreshold, "stallThreshold must be positive.");
            }

            _startedAt = _timeProvider.GetUtcNow();
            // Seeding the growth time with the start time means a copy that never writes a byte
            // still reports a stall once the threshold has passed since construction.
            _lastGrowthAt = _startedAt;
        }

        public TimeSpan StallThreshold { get; }

        /// <summary>Highest byte count observed so far.</summary>
        public long BytesWritten => _bytesWritten;

        /// <summary>True once at least one observation has shown the staged file growing.</summary>
        public bool HasByteGrowthEvidence => _maxObservedBytes > 0;

        /// <summary>
        /// Time since the last observation that showed the staged file growing.
        /// Non-negative even under a system clock swing.
        /// </summary>
        public TimeSpan SinceLastGrowth
        {
            get
            {
                var since = _timeProvider.GetUtcNow() - _lastGrowthAt;
                // If the clock steps back five minutes, the raw difference is negative and is
                // reported as zero, so no stall can fire until the clock passes the last growth
                // time again.
                return since < TimeSpan.Zero ? TimeSpan.Zero : since;
            }
        }

        /// <param name="bytes">Current byte count of the staged transfer file.</param>
        /// <param name="stagedFileExists">Whether the staged transfer file currently exists on disk.</param>
        public void RecordProgress(long bytes, bool stagedFileExists)
        {
            if (bytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bytes), bytes, "bytes must be non-negative.");
            }

            // Readings of 100, 100 and then 80 move the growth time only once, and 80 does not
            // lower the recorded count.
            if (bytes > _bytesWritten)
            {
                _bytesWritten = bytes;
                _lastGrowthAt = _timeProvider.GetUtcNow();
            }

            if (bytes > _maxObservedBytes)
            {
                _maxObservedBytes = bytes;
            }

            if (stagedFileExists)
            {
                _observerDeletedStagedFile = false;
            }
            else if (_stagedFilePresentLastObservation && _maxObservedBytes > 0)
            {
                _observerDeletedStagedFile = true;
            }

            _stagedFilePresentLastObservation = stagedFileExists;
        }

        /// <summary>
        /// The first matching check wins, so a password prompt is reported even when the disk is
        /// also short of space.
        /// </summary>
        public TransferStallEvaluation Evaluate(long? availableDiskBytes = null, long? requiredBytes = null, bool encryptionPromptDetected = false)
        {
            var sinceGrowth = SinceLastGrowth;
            var bytesWritten = _bytesWritten;

            if (encryptionPromptDetected)
            {
                return new TransferStallEvaluation(
                    TransferStallVerdict.BackupEncryptedPasswordRequired,
                    "Local iPhone backup encryption requires the device password before WeChat data can be copied.",
                    sinceGrowth,
                    bytesWritten);
            }

            // The disk check applies only when both figures are given and the required size is
            // positive; free space exactly equal to the requirement passes.
            if (availableDiskBytes is { } available && requiredBytes is { } required
                && required > 0 && available < required)
            {
                return new TransferStallEvaluation(
                    TransferStallVerdict.DiskSpaceExhausted,
                    $"Only {FormatSize(available)} is free; copying this backup needs about {FormatSize(required)}.",
                    sinceGrowth,
                    bytesWritten);
            }

            if (_observerDeletedStagedFile)
            {
                return new TransferStallEvaluation(
                    TransferStallVerdict.SuspectedAntivirusQuarantine,
                    $"The staged backup copy disappeared after {FormatSize(_maxObservedBytes)}, which usually means an antivirus or security tool quarantined it. Add an exclusion for this undeleted-data folder (and the MobileSync backup folder) in Windows Security and retry.",
                    sinceGrowth,
                    bytesWritten);
            }

            // The threshold is inclusive, so exactly ten minutes without growth counts as a stall.
            // The minutes in the message are floored, so 12.7 minutes shows as 12.
            if (sinceGrowth >= StallThreshold)
            {
                return new TransferStallEvaluation(
                    TransferStallVerdict.StalledNoByteGrowth,
                    $"No backup data has arrived for about {Math.Floor(sinceGrowth.TotalMinutes).ToString(CultureInfo.InvariantCulture)} minutes (last seen at {FormatSize(bytesWritten)}). If this is an encrypted iTunes backup, the device may be waiting for its backup password; otherwise antivirus or Windows Security may be holding the staged file. Look at the device and retry.",
                    sinceGrowth,
                    bytesWritten);
            }

            return new TransferStallEvaluation(
                TransferStallVerdict.Healthy,
                $"Copying in progress; {FormatSize(bytesWritten)} received so far.",
                sinceGrowth,
                bytesWritten);
        }

        /// <summary>
        /// Uses 1024-based units with at most one decimal. For example, 1,572,864 gives "1.5MB",
        /// 1,048,576 gives "1MB", and 1023 gives "1023 bytes".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + "GB";
            }

            if (bytes >= 1024L * 1024)
            {
                return (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + "MB";
            }

            if (bytes >= 1024)
            {
                return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + "KB";
            }

            return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        }
    }
}
