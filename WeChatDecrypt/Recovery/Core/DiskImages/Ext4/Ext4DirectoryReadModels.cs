/*
 * Holds the limits, entry values, issue reports and totals used when enumerating the records of
 * one ext4 directory. Ext4DirectoryReadOptions caps the work. Its defaults allow 4096 blocks, 64
 * MiB (64L << 20), 262144 records and entries (1 << 18), and 32 MiB of name storage. Each accepted
 * live record becomes an Ext4DirectoryEntry, whose constructor copies the raw name and checks it
 * against ext4's record rules. Problems seen along the way are described by Ext4DirectoryIssue
 * values. The closing totals go into Ext4DirectoryReadMetrics, whose constructor rejects counts
 * that contradict one another.
 */
using System.Collections.ObjectModel;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// Configures bounded reading of visible ext4 directory records.
/// </summary>
/// <param name="TreeOptions">Options used to read inode logical blocks.</param>
/// <param name="MaximumBlocks">Maximum logical directory blocks to read.</param>
/// <param name="MaximumBytes">Maximum complete bytes to return across the directory.</param>
/// <param name="MaximumRecords">Maximum physically valid directory records to inspect.</param>
/// <param name="MaximumEntries">Maximum findable live entries and issues to return.</param>
/// <param name="MaximumNameBytes">Maximum total live-entry name storage and issue detail.</param>
public sealed record class Ext4DirectoryReadOptions(
	Ext4ExtentTreeReadOptions? TreeOptions = null,
	int MaximumBlocks = 4096,
	long MaximumBytes = 64L << 20,
	int MaximumRecords = 1 << 18,
	int MaximumEntries = 1 << 18,
	long MaximumNameBytes = 32L << 20
);

/// <summary>
/// Reports a visible corruption or ambiguity while enumerating directory records.
/// </summary>
/// <param name="Code">The observed structural issue.</param>
/// <param name="DirectoryInodeNumber">The directory whose block was inspected.</param>
/// <param name="LogicalOffset">The bounded logical stream offset, when it is known.</param>
/// <param name="SourceOffset">The bounded device offset, when it is known.</param>
public sealed record class Ext4DirectoryIssue(
	Ext4DirectoryIssueCode Code,
	uint DirectoryInodeNumber,
	ulong? LogicalOffset = null,
	long? SourceOffset = null
)
{
	/// <summary>
	/// Gets the referenced inode number, when one is known.
	/// </summary>
	public uint? ReferencedInodeNumber { get; init; }
}

/// <summary>
/// Returns one physically valid ext4 directory name together with its on-disk identity.
/// </summary>
public sealed class Ext4DirectoryEntry
{
	/// <summary>
	/// Only code in this assembly can build entries, and every entry is checked here, so a
	/// constructed entry always satisfies the inode, length, type and name rules below.
	/// </summary>
	internal Ext4DirectoryEntry(
		uint InodeNumber,
		ulong LogicalOffset,
		uint RecordLength,
		Ext4DirectoryEntryFileType FileType,
		IEnumerable<byte> NameBytes)
	{
		if (InodeNumber == 0)
		{
			throw new ArgumentOutOfRangeException(nameof(InodeNumber));
		}
		// An ext4 record has an 8-byte header plus at least one name byte and is padded to 4
		// bytes, so 12 is the smallest legal span. For example, a 5-byte name needs 13 bytes and
		// is padded to 16, while a length of 14 fails because 14 & 3 is 2.
		if (RecordLength < 12 || (RecordLength & 3) != 0)
		{
			throw new ArgumentOutOfRangeException(nameof(RecordLength));
		}
		// This rejects a numeric value that was cast to the enum but has no named member.
		if (!Enum.IsDefined(FileType))
		{
			throw new ArgumentOutOfRangeException(nameof(FileType));
		}
		ArgumentNullException.ThrowIfNull(NameBytes);

		// The name is enumerated exactly once into a private list, so a lazy or changing source
		// cannot produce different bytes for the checks and the stored copy.
		var bytes = new List<byte>(NameBytes);
		var length = bytes.Count;
		// The 255-byte limit matches the one-byte name-length field. NUL and '/' can never appear
		// inside a single path component.
		if (length is < 1 or > 255 || bytes.Contains(0) || bytes.Contains((byte)'/'))
		{
			throw new ArgumentException(
				"ext4 directory names must be 1 through 255 bytes without NUL or slash.",
				nameof(NameBytes));
		}
		// Preserve the raw on-disk name octets; any text conversion is left to the caller.
		this.InodeNumber = InodeNumber;
		this.LogicalOffset = LogicalOffset;
		this.RecordLength = RecordLength;
		this.FileType = FileType;
		// Nothing else holds a reference to the list, so this read-only wrapper makes the name
		// immutable.
		this.NameBytes = new ReadOnlyCollection<byte>(bytes);
	}

	/// <summary>Gets the non-zero inode number stored in the on-disk record.</summary>
	public uint InodeNumber { get; }
	/// <summary>Gets the byte offset of this record in the bounded directory stream.</summary>
	public ulong LogicalOffset { get; }
	/// <summary>Gets the complete on-disk span covered by this live record.</summary>
	public uint RecordLength { get; }
	/// <summary>Gets the inline ext4 file-type hint. Verify the target inode before trusting it.</summary>
	public Ext4DirectoryEntryFileType FileType { get; }
	/// <summary>
	/// Gets one to 255 raw name octets.
	/// No Unicode validation, normalization, or trimming is applied.
	/// </summary>
	public IReadOnlyList<byte> NameBytes { get; }
}

/// <summary>
/// Describes the integrity observed while enumerating one directory.
/// </summary>
/// <param name="BlocksRead">Logical blocks fetched and accepted.</param>
/// <param name="BytesRead">Complete bytes fetched and accepted.</param>
/// <param name="RecordsValidated">Distinct directory records proved by structure and links.</param>
/// <param name="EntriesValidated">Distinct findable live names.</param>
/// <param name="LiveNameBytes">Raw name storage represented by live entries.</param>
/// <param name="ChecksummedBlocks">Blocks protected by an inode-covering v2 checksum.</param>
/// <param name="IntegrityLevel">The strongest metadata integrity axis proven.</param>
public sealed class Ext4DirectoryReadMetrics
{
	/// <summary>
	/// The checks keep the totals consistent with one another: every count is non-negative, live
	/// entries never exceed validated records, and checksummed blocks never exceed blocks read.
	/// </summary>
	public Ext4DirectoryReadMetrics(
		int blocksRead,
		long bytesRead,
		int recordsValidated,
		int entriesValidated,
		long liveNameBytes,
		int checksummedBlocks,
		Ext4MetadataIntegrityLevel integrityLevel)
	{
		if (blocksRead < 0) { throw new ArgumentOutOfRangeException(nameof(blocksRead)); }
		if (bytesRead < 0) { throw new ArgumentOutOfRangeException(nameof(bytesRead)); }
		if (recordsValidated < 0) { throw new ArgumentOutOfRangeException(nameof(recordsValidated)); }
		// Each live entry comes from a validated record, so for example 10 records can back at
		// most 10 entries.
		if (entriesValidated < 0 || entriesValidated > recordsValidated)
		{
			throw new ArgumentOutOfRangeException(nameof(entriesValidated));
		}
		if (liveNameBytes < 0) { throw new ArgumentOutOfRangeException(nameof(liveNameBytes)); }
		if (checksummedBlocks < 0 || checksummedBlocks > blocksRead)
		{
			throw new ArgumentOutOfRangeException(nameof(checksummedBlocks));
		}

		// Only the two listed integrity levels are accepted. Any other value, including an
		// undefined cast, throws before any property is set.
		switch (integrityLevel)
		{
		case Ext4MetadataIntegrityLevel.StructuralOnly:
		case Ext4MetadataIntegrityLevel.MetadataChecksumVerified:
			// An empty read must report no bytes. For example, blocksRead 0 with bytesRead 4096
			// throws ArgumentException naming bytesRead.
			if (blocksRead == 0)
			{
				if (bytesRead != 0 || checksummedBlocks != 0)
				{
					throw new ArgumentException(
						"Directory blocks, bytes, and checksums must agree.",
						nameof(bytesRead));
				}
			}

			// The properties are assigned only after every check has passed, so a metrics object
			// is never partly built.
			BlocksRead = blocksRead;
			BytesRead = bytesRead;
			RecordsValidated = recordsValidated;
			EntriesValidated = entriesValidated;
			LiveNameBytes = liveNameBytes;
			ChecksummedBlocks = checksummedBlocks;
			IntegrityLevel = integrityLevel;
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(integrityLevel));
		}
	}

	public int BlocksRead { get; }
	public long BytesRead { get; }
	public int RecordsValidated { get; }
	public int EntriesValidated { get; }
	public long LiveNameBytes { get; }
	public int ChecksummedBlocks { get; }
	public Ext4MetadataIntegrityLevel IntegrityLevel { get; }
}
