/*
 * Records whether an inode's file payload can be read, pairing that flag with the issue that
 * explains why not. Create binds the decision to an inode, which MatchesInode compares by
 * reference. Equality, as in a record, compares type, inode, flag and issue through their default
 * comparers.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
namespace Acquisition;
internal sealed class FilePayloadDecision:IEquatable<FilePayloadDecision>
{
    private readonly Ext4InodeRecord _inode;private readonly bool _isReadable;private readonly Ext4FilePayloadIssue? _payloadIssue;
    private Type EqualityContractCore=>typeof(FilePayloadDecision);
    /// <summary>
    /// A decision built here has no inode, so MatchesInode is true only for null.
    /// </summary>
    internal FilePayloadDecision(bool isReadable,Ext4FilePayloadIssue? payloadIssue){Validate(isReadable,payloadIssue);_isReadable=isReadable;_payloadIssue=payloadIssue;}
    /// <summary>
    /// The chained call runs Validate before the inode null check.
    /// </summary>
    private FilePayloadDecision(bool isReadable,Ext4FilePayloadIssue? payloadIssue,Ext4InodeRecord inode):this(isReadable,payloadIssue){ArgumentNullException.ThrowIfNull(inode);_inode=inode;}
    internal static FilePayloadDecision Create(bool isReadable,Ext4FilePayloadIssue? payloadIssue,Ext4InodeRecord inode)=>new(isReadable,payloadIssue,inode);
    internal bool HasPayload=>_isReadable;
    internal Ext4FilePayloadIssue? Issue=>_payloadIssue;
    internal bool MatchesInode(Ext4InodeRecord inode)=>ReferenceEquals(_inode,inode);
    /// <summary>
    /// Exactly one case must hold: readable with no issue, or unreadable with an issue whose code
    /// is defined and not Successful.
    /// </summary>
    private static void Validate(bool isReadable,Ext4FilePayloadIssue? payloadIssue)
    {if(isReadable&&payloadIssue!=null||!isReadable&&payloadIssue==null)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.TheReadinessOfTheFileAndItsProblems"),nameof(isReadable));if(payloadIssue!=null)if(!Enum.IsDefined(payloadIssue.Code)||payloadIssue.Code==Ext4FilePayloadIssueCode.Successful)throw new ArgumentOutOfRangeException(nameof(isReadable));}
    /// <summary>
    /// PrintMembers always returns false, so the text is the two resource strings followed by a
    /// closing brace.
    /// </summary>
    public override string ToString()
    {var builder=new System.Text.StringBuilder();builder.Append(Ext4RR.Get("Ext4.Directory.Traverser.Argument.ConstantsOfExt4DirectoryReadCandidateIssue"));builder.Append(Ext4RR.Get("Ext4.Directory.Traverser.Argument.IsolationLevel"));if(PrintMembers(builder))builder.Append(' ');builder.Append('}');return builder.ToString();}
    private bool PrintMembers(System.Text.StringBuilder builder)=>false;
    public static bool operator !=(FilePayloadDecision? left,FilePayloadDecision? right)=>!(left==right);
    public static bool operator ==(FilePayloadDecision? left,FilePayloadDecision? right)=>ReferenceEquals(left,right)||left is not null&&left.Equals(right);
    /// <summary>
    /// Combines the same four values that Equals compares, so equal decisions hash alike.
    /// </summary>
    public override int GetHashCode()=>((EqualityComparer<Type>.Default.GetHashCode(EqualityContractCore)*-1521134295+EqualityComparer<Ext4InodeRecord>.Default.GetHashCode(_inode))*-1521134295+EqualityComparer<bool>.Default.GetHashCode(_isReadable))*-1521134295+EqualityComparer<Ext4FilePayloadIssue?>.Default.GetHashCode(_payloadIssue);
    public override bool Equals(object? obj)=>Equals(obj as FilePayloadDecision);
    public bool Equals(FilePayloadDecision? other)=>ReferenceEquals(this,other)||other is not null&&EqualityContractCore==other.EqualityContractCore&&EqualityComparer<Ext4InodeRecord>.Default.Equals(_inode,other._inode)&&EqualityComparer<bool>.Default.Equals(_isReadable,other._isReadable)&&EqualityComparer<Ext4FilePayloadIssue?>.Default.Equals(_payloadIssue,other._payloadIssue);
    /// <summary>
    /// The copy constructor assigns fields directly and skips Validate, since the source already
    /// passed it.
    /// </summary>
    public FilePayloadDecision Clone()=>new(this);
    private FilePayloadDecision(FilePayloadDecision original){_inode=original._inode;_isReadable=original._isReadable;_payloadIssue=original._payloadIssue;}
}
