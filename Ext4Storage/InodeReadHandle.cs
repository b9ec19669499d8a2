/*
 * Ties an inode number to the FileReadOutcome that produced it. When the handle is created through
 * CreateValidated and the extent-tree read succeeded, it also caches that outcome's inode and
 * volume after checking that they belong to the same inode number. As a chunk visitor, it lets the
 * first DirectoryReader that reports this handle as its volume claim it atomically. TryConsume
 * later answers whether a given reader is the one that made that claim. Copies made with a
 * with-expression keep the number and outcome but are unvalidated and carry no claim.
 */
using Acquisition;
using App.NtfsStreams;
using Ext4Directories;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

using DirectoryReader = Ext4Directories.DirectoryReader;

namespace Ext4Storage;

/// <summary>
/// Identifies one inode by its number and read outcome. A validated handle caches
/// the parsed inode and volume, and admits at most one directory reader.
/// </summary>
internal sealed record class InodeReadHandle : IExt4ChunkVisitor
{
	/// <summary>
	/// This is true only for handles built by CreateValidated, and Matches depends on it.
	/// </summary>
	private readonly bool ownsSource;
	/// <summary>
	/// This stays null until the first successful claim and is never reset afterwards.
	/// </summary>
	private DirectoryReader? activeRead;
	private readonly uint parentInodeNumber;
	private readonly FileReadOutcome sourceIdentity;
	private readonly Ext4InodeRecord parentInode;
	private readonly Ext4VolumeDescriptor volume;

	/// <summary>
	/// A handle built this way is unvalidated: Matches always returns false for it, and it caches
	/// no inode or volume.
	/// </summary>
	internal InodeReadHandle(uint inodeNumber, FileReadOutcome outcome)
		: this(inodeNumber, outcome, false)
	{
	}

	private InodeReadHandle(uint inodeNumber, FileReadOutcome outcome, bool validated)
	{
		if (inodeNumber == 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inodeNumber));
		}
		ArgumentNullException.ThrowIfNull(outcome);

		parentInodeNumber = inodeNumber;
		sourceIdentity = outcome;
		ownsSource = validated;
		// An outcome whose extent-tree status is not Success still gives a validated handle, but
		// Inode and Volume are left at their defaults.
		if (!validated || outcome.ExtentTreeResult.Status != Ext4MetadataReadStatus.Success)
		{
			return;
		}

		var inode = outcome.ExtentTreeResult.InodeReadResult.Inode
			?? throw new ArgumentException("The read outcome carries no inode.", nameof(outcome));
		var inodeVolume = outcome.ExtentTreeResult.InodeReadResult.Volume
			?? throw new ArgumentException("The read outcome carries no volume.", nameof(outcome));
		// This stops an outcome that was read for another inode from being cached under this
		// number.
		if (inode.InodeNumber != inodeNumber)
		{
			throw new ArgumentException("The read outcome belongs to a different inode.", nameof(outcome));
		}

		parentInode = inode;
		volume = inodeVolume;
	}

	/// <summary>
	/// This is the record copy constructor used by with-expressions. The copy is unvalidated,
	/// caches no inode or volume, and starts with no claimed reader.
	/// </summary>
	private InodeReadHandle(InodeReadHandle original)
	{
		ArgumentNullException.ThrowIfNull(original);
		parentInodeNumber = original.GetInodeNumber();
		sourceIdentity = original.GetReadSession();
		ownsSource = false;
	}

	internal static InodeReadHandle CreateValidated(uint inodeNumber, FileReadOutcome outcome)
	{
		return new InodeReadHandle(inodeNumber, outcome, true);
	}

	internal uint GetInodeNumber()
	{
		return parentInodeNumber;
	}

	internal FileReadOutcome GetReadSession()
	{
		return sourceIdentity;
	}

	internal Ext4InodeRecord Inode => parentInode;

	internal Ext4VolumeDescriptor Volume => volume;

	/// <summary>
	/// The outcome must be the very same object, not just an equal one.
	/// </summary>
	internal bool Matches(uint inodeNumber, FileReadOutcome outcome)
	{
		return ownsSource && inodeNumber == GetInodeNumber() && ReferenceEquals(outcome, GetReadSession());
	}

	/// <summary>
	/// ClaimRead's result is discarded here, so a reader that arrives after another has claimed the
	/// handle is not rejected. It simply never becomes the active reader.
	/// </summary>
	void IExt4ChunkVisitor.Consume(DirectoryReader reader)
	{
		ClaimRead(reader);
	}

	private bool ClaimRead(DirectoryReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		if (!ReferenceEquals(reader.GetVolume(), this))
		{
			throw new ArgumentException("The reader was not created for this handle.", nameof(reader));
		}
		// The reader is stored only if the slot is still null, so the first claimant wins even
		// under concurrent calls. A repeated call, even by that same reader, returns false.
		return Interlocked.CompareExchange(ref activeRead, reader, null) == null;
	}

	bool IExt4ChunkVisitor.TryConsume(DirectoryReader reader)
	{
		// Volatile.Read makes a claim made on another thread visible here.
		return ReferenceEquals(reader.GetVolume(), this) && ReferenceEquals(Volatile.Read(ref activeRead), reader);
	}
}
