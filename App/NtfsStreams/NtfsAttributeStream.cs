/*
 * Presents one NTFS attribute's contents as a byte range that can be read at any offset. The bytes
 * come either from a resident value held in memory or from data runs, which are mapped through the
 * volume's cluster size and partition offset to positions in the disk image. Create picks the mode
 * from the attribute metadata, and CreateFromRuns builds a run-backed stream directly. ReadAsync
 * and MapSegments both walk the requested range one run at a time, using FindRun to locate the run
 * holding each virtual cluster and ToImageOffset to turn it into an image position. Sparse or
 * unplaced runs read as zeros, and the image source is checked for changes around every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.NtfsStreams;
internal sealed class NtfsAttributeStream
{
 private readonly WeChatDecrypt.Recovery.Core.DiskImages.IRandomAccessImageSource source;
 private readonly WeChatDecrypt.Recovery.Core.DiskImages.NtfsVolumeDescriptor volume;
 /// <summary>
 /// FindRun's binary search relies on these being sorted by StartVcn without overlap; this list is
 /// empty for resident streams.
 /// </summary>
 private readonly IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun> runs;
 /// <summary>
 /// Non-null only for resident attributes, and ReadAsync and MapSegments choose their path by
 /// testing it.
 /// </summary>
 private readonly byte[]? residentBytes;
 /// <summary>
 /// Readable byte count; for non-resident attributes Create sets it to the smaller of DataSize and
 /// ValidDataLength, so bytes past the valid length are never read.
 /// </summary>
 private readonly long length;

        private NtfsAttributeStream(
            WeChatDecrypt.Recovery.Core.DiskImages.IRandomAccessImageSource source,
            WeChatDecrypt.Recovery.Core.DiskImages.NtfsVolumeDescriptor volume,
            IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun> runs,
            byte[]? residentBytes,
            long length)
        {
            this.source = source;
            this.volume = volume;
            // Copies the caller's runs into a read-only array, so later changes to the caller's
            // list cannot affect lookups.
            this.runs = Array.AsReadOnly(runs.ToArray());
            this.residentBytes = residentBytes;
            this.length = length;
        }

        internal long GetLength() => length;

        internal static NtfsAttributeStream Create(
            WeChatDecrypt.Recovery.Core.DiskImages.IRandomAccessImageSource source,
            WeChatDecrypt.Recovery.Core.DiskImages.NtfsVolumeDescriptor volume,
            WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsAttributeMetadata attribute)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            ArgumentNullException.ThrowIfNull(volume, nameof(volume));
            ArgumentNullException.ThrowIfNull(attribute, nameof(attribute));

            // A resident value lives inside the record itself, so the stream length is just the
            // value's length and no runs are needed.
            if (!attribute.IsNonResident)
            {
                byte[] value = attribute.ResidentValue ?? throw new ArgumentException("A resident NTFS attribute has no resident value.", nameof(attribute));
                return new NtfsAttributeStream(source, volume, Array.Empty<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun>(), value, value.Length);
            }

            if (!attribute.DataSize.HasValue || !attribute.ValidDataLength.HasValue)
            {
                throw new ArgumentException("A non-resident NTFS attribute must expose both DataSize and ValidDataLength.", nameof(attribute));
            }

            // Example: DataSize 10000 with ValidDataLength 6000 gives 6000 readable bytes, so the
            // tail beyond valid data is excluded rather than read.
            long readableLength = Math.Min(attribute.DataSize.Value, attribute.ValidDataLength.Value);
            return new NtfsAttributeStream(source, volume, attribute.Runs, null, readableLength);
        }

        /// <summary>
        /// Uses the caller's runs and length as given, without the DataSize and ValidDataLength
        /// checks that Create applies.
        /// </summary>
        internal static NtfsAttributeStream CreateFromRuns(
            WeChatDecrypt.Recovery.Core.DiskImages.IRandomAccessImageSource source,
            WeChatDecrypt.Recovery.Core.DiskImages.NtfsVolumeDescriptor volume,
            IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun> runs,
            long length) => new(source, volume, runs, null, length);

        internal async ValueTask ReadAsync(
            long offset,
            Memory<byte> buffer,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rejects any range that would run past the readable length; a zero-length buffer at
            // an offset equal to the length still passes.
            if (offset < 0L || offset > GetLength() || buffer.Length > GetLength() - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            if (residentBytes is not null)
            {
                // Resident reads check the source before and after the copy, as the cluster path
                // does after every image read.
                source.VerifyUnchanged();
                Memory<byte> slice = residentBytes.AsMemory(checked((int)offset), buffer.Length);
                slice.CopyTo(buffer);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                return;
            }

            // Each pass fills at most up to the end of the current run, so a read spanning several
            // runs or sparse gaps is split into chunks. Example: with 4096-byte clusters, position
            // 10000 is VCN 2 at offset 1808; in a run starting at VCN 0 with 3 clusters,
            // clusterInRun is 2 and bytesLeftInRun is (3-2)*4096-1808 = 2288.
            for (int done = 0; done < buffer.Length;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                long position = checked(offset + done);
                long vcn = position / volume.Boot.BytesPerCluster;
                int offsetInCluster = checked((int)(position % volume.Boot.BytesPerCluster));
                WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun run = FindRun(vcn);
                long clusterInRun = vcn - run.StartVcn;
                long bytesLeftInRun = checked((run.ClusterCount - clusterInRun) * volume.Boot.BytesPerCluster - offsetInCluster);
                int chunk = checked((int)Math.Min(buffer.Length - done, bytesLeftInRun));
                Memory<byte> target = buffer.Slice(done, chunk);
                // Sparse runs and runs without an LCN have no clusters on disk, so this part of
                // the buffer is zero-filled instead of read.
                if (run.IsSparse || !run.Lcn.HasValue)
                {
                    target.Span.Clear();
                }
                else
                {
                    long imageOffset = ToImageOffset(checked(run.Lcn.Value + clusterInRun), offsetInCluster);
                    await ReadImageExactAsync(imageOffset, target, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                done += chunk;
            }
        }

        /// <summary>
        /// Returns the image offsets and byte counts behind a range, one segment per run touched,
        /// without reading any data; resident streams have no image clusters and yield an empty
        /// list. Unlike ReadAsync, a sparse or unplaced run inside the range throws, because it has
        /// no physical location.
        /// </summary>
        internal IReadOnlyList<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsSourceSegment> MapSegments(
            long offset,
            int count)
        {
            if (residentBytes is not null)
            {
                return Array.Empty<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsSourceSegment>();
            }

            if (offset < 0L || count < 0 || count > GetLength() - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            var segments = new List<WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsSourceSegment>();
            int done = 0;
            while (done < count)
            {
                long position = checked(offset + done);
                long vcn = position / volume.Boot.BytesPerCluster;
                int offsetInCluster = checked((int)(position % volume.Boot.BytesPerCluster));
                WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun run = FindRun(vcn);
                if (run.IsSparse || !run.Lcn.HasValue)
                {
                    throw new InvalidOperationException("A file link needs a physically allocated answer row.");
                }

                long clusterInRun = vcn - run.StartVcn;
                long bytesLeftInRun = checked((run.ClusterCount - clusterInRun) * volume.Boot.BytesPerCluster - offsetInCluster);
                int chunk = checked((int)Math.Min(count - done, bytesLeftInRun));
                segments.Add(new WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsSourceSegment(ToImageOffset(checked(run.Lcn.Value + clusterInRun), offsetInCluster), chunk));
                done += chunk;
            }

            return segments.AsReadOnly();
        }

        /// <summary>
        /// Lets callers check the image source for changes between operations.
        /// </summary>
        internal void VerifyUnchanged2()
        {
            source?.VerifyUnchanged();
        }

        /// <summary>
        /// Binary search over the runs: it moves left when the VCN comes before a run and right
        /// when it lies at or past the run's end, and returns the run that contains it. It throws
        /// when no run covers the VCN, for example for a hole in the run list or a position past
        /// the last run.
        /// </summary>
        private WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun FindRun(long vcn)
        {
            int low = 0;
            int high = runs.Count - 1;
            while (low <= high)
            {
                int middle = low + ((high - low) / 2);
                WeChatDecrypt.Recovery.Core.DiskImages.Ntfs.NtfsDataRun run = runs[middle];
                if (vcn < run.StartVcn)
                {
                    high = middle - 1;
                }
                else if ((vcn - run.StartVcn) >= run.ClusterCount)
                {
                    low = middle + 1;
                }
                else
                {
                    return run;
                }
            }

            throw new InvalidOperationException("The virtual cluster is outside the file's cataloged runs.");
        }

        /// <summary>
        /// Example: partition offset 1048576, LCN 100, 4096-byte clusters and in-cluster offset 16
        /// give 1048576 + 409600 + 16 = 1458192.
        /// </summary>
        private long ToImageOffset(
            long lcn,
            int offsetInCluster) => checked(volume.PartitionOffset + (lcn * volume.Boot.BytesPerCluster) + offsetInCluster);

        /// <summary>
        /// Loops because ReadAtAsync may return fewer bytes than asked; the source is checked for
        /// changes after every partial read, and a zero or negative count means the image ended
        /// early and throws.
        /// </summary>
        private async ValueTask ReadImageExactAsync(
            long offset,
            Memory<byte> buffer,
            CancellationToken cancellationToken)
        {
            for (int done = 0; done < buffer.Length;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read =
                    await source.ReadAtAsync(
                        checked(offset + done),
                        buffer[done..],
                        cancellationToken)
                        .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                source.VerifyUnchanged();
                if (read <= 0)
                {
                    throw new EndOfStreamException($"{nameof(source)} ended before the requested MFT bytes were read.");
                }

                done += read;
            }
        }
    }
