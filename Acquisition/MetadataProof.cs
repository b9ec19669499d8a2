/*
 * Binds a directory read session to the scan result that describes it, and to the parser and owner
 * token that must still own each other. For successful scans it also holds ExtentEvidence for the
 * parent. The constructor throws if these parts do not fit together. Matches re-runs the same
 * checks against a given session and returns false instead.
 */
namespace Acquisition;

internal sealed class MetadataProof
{
    /// <summary>
    /// Assigned last in the constructor, so the first test in Matches holds for any fully built
    /// instance.
    /// </summary>
    private readonly MetadataProof self;

    private readonly global::App.NtfsStreams.HtreeBlockParser parser;

    private readonly object ownerToken;

    private readonly DirectoryReadSession session;

    private readonly global::App.NtfsStreams.DirectoryScanResult scanResult;

    private readonly ExtentEvidence parentEvidence;

    internal MetadataProof(
        DirectoryReadSession session,
        global::App.NtfsStreams.HtreeBlockParser parser, object ownerToken,
        global::App.NtfsStreams.DirectoryScanResult scanResult,
        ExtentEvidence parentEvidence)
    {
        System.ArgumentNullException.ThrowIfNull(
            session,
            Resources.Messages.BhS());
        System.ArgumentNullException.ThrowIfNull(
            parser,
            Resources.Messages.BiS());
        System.ArgumentNullException.ThrowIfNull(ownerToken,
            Resources.Messages.BiR());
        System.ArgumentNullException.ThrowIfNull(
            scanResult,
            Resources.Messages.BKz());
        // Parent evidence must be present exactly when the scan status is Success, since the
        // comparison reads (Status == Success) != (parentEvidence != null). When present, it must
        // match at Node.GetInode() times the volume block size plus 12. With GetInode() of 5 and a 4096-byte
        // block, that is 20492.
        if (!parser.IsOwner(ownerToken) ||
            !object.ReferenceEquals(
                scanResult.Node.GetVolume(),
                session.InodeContext) ||
            !scanResult.IsOwnedBy(scanResult.Node) ||
            scanResult.Status ==
            WeChatDecrypt.Recovery.Core.DiskImages.Ext4.Ext4MetadataReadStatus
                .Success !=
            (parentEvidence != null) ||
            parentEvidence != null &&
            !HasMatchingEvidence(session, parentEvidence, scanResult.Inode,
                checked(scanResult.Node.GetInode() *
                        (ulong)session.InodeContext.Volume.BlockSize +
                        12UL)))
            throw new System.ArgumentException(
                Resources.Messages.BkN());
        // Fields are set only after every check passes, so a constructed instance always satisfied
        // them once.
        this.session = session;
        this.parser = parser;
        this.ownerToken = ownerToken;
        this.scanResult = scanResult;
        this.parentEvidence = parentEvidence;
        this.self = this;
    }

    internal DirectoryReadSession MetadataRead()
    {
        return this.session;
    }

    internal global::App.NtfsStreams.DirectoryScanResult Evidence()
    {
        return this.scanResult;
    }

    internal ExtentEvidence ParentEvidence
    {
        get { return this.parentEvidence; }
    }

    /// <summary>
    /// Also requires the given session to be the object stored here; the other checks mirror the
    /// constructor. The offset product is checked, so an overflow throws instead of returning
    /// false.
    /// </summary>
    internal bool Matches(DirectoryReadSession session)
    {
        return object.ReferenceEquals(this.self, this) &&
               object.ReferenceEquals(this.MetadataRead(), session) &&
               this.parser.IsOwner(this.ownerToken) &&
               object.ReferenceEquals(
                   this.Evidence().Node.GetVolume(),
                   session.InodeContext) &&
               this.Evidence().IsOwnedBy(this.Evidence().Node) &&
               this.Evidence().Status ==
               WeChatDecrypt.Recovery.Core.DiskImages.Ext4
                   .Ext4MetadataReadStatus.Success == (this.ParentEvidence != null) &&
               (this.ParentEvidence == null ||
                HasMatchingEvidence(session, this.ParentEvidence, this.Evidence().Inode,
                    checked(this.Evidence().Node.GetInode() *
                            (ulong)session.InodeContext.Volume.BlockSize +
                            12UL)));
    }

    /// <summary>
    /// A scan without an inode number never matches. Otherwise ExtentEvidence.Matches decides, with
    /// the session's inode context passed as the handle.
    /// </summary>
    private static bool HasMatchingEvidence(DirectoryReadSession session, ExtentEvidence evidence,
        uint? inodeNumber, ulong fileOffset)
    {
        return inodeNumber.HasValue && evidence.Matches(session.InodeContext, inodeNumber.Value, fileOffset);
    }
}
