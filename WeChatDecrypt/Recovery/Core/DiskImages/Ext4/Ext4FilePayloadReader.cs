/*
 * Opens an inode from an ext4 image as a regular file and wraps the outcome in a result object.
 * OpenAsync hands the work to global::Acquisition.ExtentFileReader in lazy mode and asks only for a regular
 * file. CreateResult builds a content view only when a reader came back, and the result
 * constructor then checks that status, extents, content and issues agree. Reads through the view
 * go straight to the captured reader, so file bytes are fetched only when asked for.
 */
using System.Collections.ObjectModel;

namespace WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

/// <summary>
/// One stable non-fatal finding observed while validating regular-file payload access.
/// </summary>
public sealed record Ext4FilePayloadIssue(
    Ext4FilePayloadIssueCode Code,
    long Offset,
    uint InodeNumber);

/// <summary>
/// Non-materializing result of asking whether validated feature-1 extents can be read as a regular file.
/// </summary>
public sealed class Ext4FilePayloadOpenResult
{
    /// <summary>
    /// Only three shapes are accepted. A failed extent read must have the same overall status, with
    /// no content and no issues. A full success must have content tied to the same reader and
    /// extents, with no issues. Pending must have no content, no reader and exactly one issue. Any
    /// other shape throws.
    /// </summary>
    internal Ext4FilePayloadOpenResult(global::Acquisition.FileReadOutcome metadata, Ext4FileContentView? content)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Enum.IsDefined rejects status values cast from integers outside the enum.
        if (!Enum.IsDefined(metadata.Status))
        {
            throw new ArgumentOutOfRangeException(nameof(metadata));
        }

        Ext4ExtentTreeReadResult extents = metadata.ExtentTreeResult;
        // Issues are copied and validated before the shape checks, so each count below refers to
        // the checked, fixed list.
        IReadOnlyList<Ext4FilePayloadIssue> issues = CopyIssues(metadata.Issues);
        if (extents.Status != Ext4MetadataReadStatus.Success)
        {
            // For example, extents that report a failure while the metadata reports Pending breaks
            // the first test and throws.
            if (metadata.Status != extents.Status || content is not null || issues.Count != 0)
            {
                throw new ArgumentException("A non-successful payload status cannot carry additional content or issue data.", nameof(metadata));
            }
        }
        else if (metadata.Status == Ext4MetadataReadStatus.Success)
        {
            Ext4InodeRecord inode = extents.InodeReadResult.Inode
                ?? throw new ArgumentException("A successful payload result must contain a validated inode.", nameof(metadata));
            // ReferenceEquals requires the very same reader and extent objects, not equal copies.
            // CreateResult builds content from metadata.Reader, so results made by OpenAsync pass
            // this check.
            if (content is null
                || metadata.Reader is null
                || issues.Count != 0
                || !ReferenceEquals(content.GetReader(), metadata.Reader)
                || !ReferenceEquals(content.ExtentTreeReadResult, extents)
                || content.InodeNumber != inode.InodeNumber
                || content.Length != inode.Size)
            {
                throw new ArgumentException("A successful payload result must expose exactly the validated extents and metadata closure.", nameof(content));
            }
        }
        else if (metadata.Status == Ext4MetadataReadStatus.Pending)
        {
            if (content is not null || metadata.Reader is not null || issues.Count != 1)
            {
                throw new ArgumentException("A pending payload validation must not expose content and must contain exactly one issue.", nameof(content));
            }
        }
        else
        {
            // Reached when the extents succeeded but the overall status is some other failure,
            // which this type does not represent.
            throw new ArgumentException("Only open and pending statuses may accompany payload metadata issues.", nameof(metadata));
        }

        Status = metadata.Status;
        ExtentTreeReadResult = extents;
        Content = content;
        Issues = issues;
    }

    /// <summary>
    /// Gets the file status; a non-successful file status is also the complete metadata status.
    /// </summary>
    public Ext4MetadataReadStatus Status { get; }

    /// <summary>
    /// Gets the full validated inode and feature-1 extent context.
    /// </summary>
    public Ext4ExtentTreeReadResult ExtentTreeReadResult { get; }

    /// <summary>
    /// Gets the lazy in-bounds virtual payload when the inode is a regular file.
    /// </summary>
    public Ext4FileContentView? Content { get; }

    /// <summary>
    /// Gets stable findings that did not conceal a requested typed validation result.
    /// </summary>
    public IReadOnlyList<Ext4FilePayloadIssue> Issues { get; }

    /// <summary>
    /// Snapshots the issues into a read-only wrapper, so later changes to the caller's sequence are
    /// not seen. Null entries, undefined codes and None all throw.
    /// </summary>
    private static IReadOnlyList<Ext4FilePayloadIssue> CopyIssues(IEnumerable<Ext4FilePayloadIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        List<Ext4FilePayloadIssue> copy = [];
        foreach (Ext4FilePayloadIssue issue in issues)
        {
            if (issue is null)
            {
                throw new ArgumentException("Payload issue entries must not be null.", nameof(issues));
            }

            if (!Enum.IsDefined(issue.Code) || issue.Code == Ext4FilePayloadIssueCode.None)
            {
                throw new ArgumentOutOfRangeException(nameof(issues));
            }

            copy.Add(issue);
        }

        return new ReadOnlyCollection<Ext4FilePayloadIssue>(copy);
    }
}

/// <summary>
/// Trusted view over a successfully validated feature-1 regular-file extent tree.
/// </summary>
public sealed class Ext4FileContentView
{
    private readonly global::Acquisition.ExtentFileReader _content;

    /// <summary>
    /// Inode number, size and read result are read once here, and the properties never ask the
    /// reader again.
    /// </summary>
    internal Ext4FileContentView(global::Acquisition.ExtentFileReader content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _content = content;
        InodeNumber = content.GetInodeNumber();
        Length = content.GetFileSize();
        ExtentTreeReadResult = content.GetReadResult();
    }

    /// <summary>
    /// Gets the inode number of the exact regular-file snapshot.
    /// </summary>
    public uint InodeNumber { get; }

    /// <summary>
    /// Gets the exact length of the file payload.
    /// </summary>
    public ulong Length { get; }

    /// <summary>
    /// Gets the validated inode and allocation snapshot.
    /// </summary>
    public Ext4ExtentTreeReadResult ExtentTreeReadResult { get; }

    /// <summary>
    /// Exposed only so the result constructor can check the reader's identity.
    /// </summary>
    internal global::Acquisition.ExtentFileReader GetReader() => _content;

    /// <summary>
    /// Reads from an exact file offset through the captured trusted source and validated extents.
    /// </summary>
    public ValueTask<int> ReadAtAsync(ulong fileOffset, Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        // Offset mapping and bounds are left entirely to the reader, and its byte count is
        // returned unchanged.
        return _content.ReadAsync(fileOffset, destination, cancellationToken);
    }
}

/// <summary>
/// Validates feature-1 regular-file extent snapshots from a captured image source.
/// </summary>
public static class Ext4FilePayloadReader
{
    /// <summary>
    /// Opens the requested inode only if it is a regular file and returns a lazy payload view.
    /// </summary>
    public static ValueTask<Ext4FilePayloadOpenResult> OpenAsync(
        IRandomAccessImageSource source,
        uint inodeNumber,
        Ext4ExtentTreeReadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Asking for RegularFile makes the acquisition layer report other inode types as a typed
        // status instead of content.
        ValueTask<global::Acquisition.FileReadOutcome> pending = global::Acquisition.ExtentFileReader.OpenAsync(
            source,
            inodeNumber,
            Ext4FileType.RegularFile,
            ExtentPayloadKind.Lazy,
            options,
            cancellationToken);
        // A ValueTask may be consumed only once, and each branch consumes it exactly once. The
        // synchronous branch skips the async state machine when the open has already finished.
        return pending.IsCompletedSuccessfully
            ? ValueTask.FromResult(CreateResult(pending.Result))
            : OpenPendingAsync(pending);
    }

    private static async ValueTask<Ext4FilePayloadOpenResult> OpenPendingAsync(ValueTask<global::Acquisition.FileReadOutcome> pending)
        => CreateResult(await pending.ConfigureAwait(false));

    private static Ext4FilePayloadOpenResult CreateResult(global::Acquisition.FileReadOutcome metadata)
    {
        // A missing reader yields null content, which is what the constructor requires for pending
        // and failed results.
        Ext4FileContentView? content = metadata.Reader is null ? null : new(metadata.Reader);
        return new(metadata, content);
    }
}
