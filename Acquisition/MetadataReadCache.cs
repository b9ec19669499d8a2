/*
 * Caches successful directory read results per image source, image offset and policy, so repeated
 * lookups can reuse a verified read. CacheMetadata stores a result only after checking that it
 * belongs to a session current for that key. ReadMetadataAsync finds an entry, re-checks it with
 * the same rules and asks the image source to verify it is unchanged before returning it. Entries
 * live in a list guarded by a lock and are matched by reference identity of the image source;
 * nothing here removes or replaces them.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal sealed class MetadataReadCache
{
    private readonly System.Collections.Generic.List<MetadataReadCache.CacheEntry> entries =
        new();

    /// <summary>
    /// Completes synchronously. A miss yields a null result rather than an exception. An offset of
    /// zero or an undefined policy is rejected before any lookup.
    /// </summary>
    internal System.Threading.Tasks.ValueTask<DirectoryReadResult> ReadMetadataAsync(
        WeChatDecrypt.Recovery.Core.DiskImages
            .IRandomAccessImageSource imageSource, uint imageOffset,
        DirectoryReadKind policy,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        System.ArgumentNullException.ThrowIfNull(
            imageSource,
            Resources.Messages.Km());
        if (imageOffset == 0U)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BhK());
        if (!System.Enum.IsDefined(policy))
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BIb());
        MetadataReadCache.CacheEntry entry;
        lock (this.entries)
        {
            entry = this.FindEntry(imageSource, imageOffset, policy);
            // With policy DirectoryReadKind.ParentOnly and no exact entry, an entry stored under DirectoryReadKind.FullListing is accepted instead,
            // matching the pairing IsUsable allows. No fallback runs the other way.
            if (entry == null && policy == DirectoryReadKind.ParentOnly)
                entry = this.FindEntry(imageSource, imageOffset, DirectoryReadKind.FullListing);
        }

        if (entry == null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return System.Threading.Tasks.ValueTask.FromResult
                <DirectoryReadResult>(null);
        }

        // Re-validation runs outside the lock. A cached result that no longer passes IsUsable
        // throws rather than being treated as a miss.
        DirectoryReadResult cached = entry.Result();
        if (!MetadataReadCache.IsUsable(cached, imageSource, imageOffset, policy))
            throw new System.InvalidOperationException(
                Resources.Messages.BkI());
        cancellationToken.ThrowIfCancellationRequested();
        // Every hit re-checks the image source before returning, with cancellation checked on both
        // sides of that call.
        imageSource.VerifyUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
        return System.Threading.Tasks.ValueTask.FromResult(cached);
    }

    /// <summary>
    /// The result's session must have exactly this read kind and be current for this image source
    /// and offset. These checks run before the status test, so an inconsistent failed result still
    /// throws.
    /// </summary>
    internal void CacheMetadata(
        WeChatDecrypt.Recovery.Core.DiskImages
            .IRandomAccessImageSource imageSource,
        uint imageOffset, DirectoryReadKind policy, DirectoryReadResult result)
    {
        System.ArgumentNullException.ThrowIfNull(
            imageSource,
            Resources.Messages.Km());
        if (imageOffset == 0U)
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BhK());
        if (!System.Enum.IsDefined(policy))
            throw new System.ArgumentOutOfRangeException(
                Resources.Messages.BIb());
        System.ArgumentNullException.ThrowIfNull(
            result,
            Resources.Messages.BKz());
        DirectoryReadSession session = result.Volume();
        if (session.ReadKind != policy ||
            !session.IsCurrentFor(imageSource, session.BlockGroup, imageOffset, policy) ||
            !result.IsCurrentFor(session))
            throw new System.ArgumentException(
                Resources.Messages.Bki(),
                Resources.Messages.BKz());
        // Non-Success results are not cached and do not throw.
        if (result.Status() !=
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus.Success)
            return;
        if (!MetadataReadCache.IsUsable(result, imageSource, imageOffset, policy))
            throw new System.ArgumentException(
                Resources.Messages.BkJ(),
                Resources.Messages.BKz());
        // Lookup and add share one lock, so only one result is stored per key. Storing the same
        // object again does nothing, and a different object for an existing key throws, so the
        // first stored result stays.
        lock (this.entries)
        {
            MetadataReadCache.CacheEntry existing = this.FindEntry(imageSource, imageOffset, policy);
            if (existing != null)
            {
                if (object.ReferenceEquals(existing.Result(), result))
                    return;
                throw new System.ArgumentException(
                    Resources.Messages.Bkj(),
                    Resources.Messages.BKz());
            }

            this.entries.Add(new MetadataReadCache.CacheEntry(imageSource, imageOffset, policy, result));
        }
    }

    /// <summary>
    /// Linear scan that callers must run while holding the lock on entries. Image sources compare
    /// by reference, offset and policy by value.
    /// </summary>
    private MetadataReadCache.CacheEntry FindEntry(
        WeChatDecrypt.Recovery.Core.DiskImages
            .IRandomAccessImageSource imageSource, uint imageOffset,
        DirectoryReadKind policy)
    {
        for (int index = 0; index < this.entries.Count; ++index)
        {
            MetadataReadCache.CacheEntry entry = this.entries[index];
            if (object.ReferenceEquals(entry.ImageSource(), imageSource) &&
                entry.ImageOffset() == imageOffset && entry.Policy() == policy)
                return entry;
        }

        return null;
    }

    /// <summary>
    /// Requires a policy match, either exact or DirectoryReadKind.ParentOnly accepting an DirectoryReadKind.FullListing session. The result must be
    /// Success, its session current for this image and offset under the session's own read kind,
    /// and the result current for that session. It also needs a non-null ParentObservation whose A
    /// accepts the session.
    /// </summary>
    private static bool IsUsable(DirectoryReadResult result,
        WeChatDecrypt.Recovery.Core.DiskImages
        .IRandomAccessImageSource imageSource, uint imageOffset, DirectoryReadKind policy)
    {
        DirectoryReadSession session = result.Volume();
        return (session.ReadKind == policy ||
                policy == DirectoryReadKind.ParentOnly &&
                session.ReadKind == DirectoryReadKind.FullListing) &&
               result.Status() == WeChatDecrypt.Recovery.Core.DiskImages
                   .Ext4.Ext4MetadataReadStatus.Success && session.IsCurrentFor(imageSource,
                   session.BlockGroup, imageOffset, session.ReadKind) &&
               result.IsCurrentFor(session) && result.ParentObservation != null &&
               result.ParentObservation.IsCurrentFor(session);
    }

    /// <summary>
    /// Immutable pairing of a cache key with the result stored for it.
    /// </summary>
    private sealed class CacheEntry
    {
        private readonly
            WeChatDecrypt.Recovery.Core.DiskImages
                .IRandomAccessImageSource imageSource;

        private readonly uint imageOffset;

        private readonly DirectoryReadKind policy;

        private readonly DirectoryReadResult result;

        internal CacheEntry(
            WeChatDecrypt.Recovery.Core.DiskImages
                .IRandomAccessImageSource imageSource, uint imageOffset, DirectoryReadKind policy, DirectoryReadResult result)
        {
            this.imageSource = imageSource;
            this.imageOffset = imageOffset;
            this.policy = policy;
            this.result = result;
        }

        internal
            WeChatDecrypt.Recovery.Core.DiskImages
                .IRandomAccessImageSource ImageSource()
        {
            return this.imageSource;
        }

        internal uint ImageOffset()
        {
            return this.imageOffset;
        }

        internal DirectoryReadKind Policy()
        {
            return this.policy;
        }

        internal DirectoryReadResult Result()
        {
            return this.result;
        }
    }
}
