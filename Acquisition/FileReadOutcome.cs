/*
 * Holds the outcome of reading one file through its extent tree. The constructor admits only three
 * consistent shapes: a failed extent read with nothing else set, a readable payload with a bound
 * reader, or a pending payload explained by exactly one issue. Code reading the properties can
 * therefore rely on these combinations without checking them again.
 */
using System.Collections.ObjectModel;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
namespace Acquisition;
internal sealed class FileReadOutcome
{
    private readonly Ext4MetadataReadStatus _readStatus;
    private readonly Ext4ExtentTreeReadResult _extentTreeReadResult;
    private readonly FilePayloadDecision? _decision;
    private readonly ExtentFileReader? _fileReader;
    private readonly IReadOnlyList<Ext4FilePayloadIssue> _payloadIssues;
    internal FileReadOutcome(Ext4MetadataReadStatus readStatus,Ext4ExtentTreeReadResult extentTreeReadResult,FilePayloadDecision? decision,ExtentFileReader? fileReader,IEnumerable<Ext4FilePayloadIssue> payloadIssues)
    {
        ArgumentNullException.ThrowIfNull(extentTreeReadResult);if(!Enum.IsDefined(readStatus))throw new ArgumentOutOfRangeException(nameof(readStatus));var issues=ValidateIssues(payloadIssues);
        // When the traversal fails, the outcome must repeat its status and carry no decision,
        // reader or issues.
        if(extentTreeReadResult.Status!=Ext4MetadataReadStatus.Success){if(readStatus!=extentTreeReadResult.Status||decision!=null||fileReader!=null||issues.Count!=0)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.TrailingByteTraversalDidnotSucceed"),nameof(readStatus));}
        else
        {Ext4InodeRecord inode=extentTreeReadResult.InodeReadResult.Inode??throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.SuccessfulExtentsTraversal"),nameof(extentTreeReadResult));Ext4ExtentMapResult? extentMap=extentTreeReadResult.ExtentMap;if(extentMap==null||extentMap.Status!=Ext4ExtentMapStatus.Success)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.SuccessfulExtentsTraversal2"),nameof(extentTreeReadResult));if(decision==null||!decision.MatchesInode(inode))throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.TheDecisionDoesntMatchTheInode"),nameof(decision));
        // A readable payload needs Success, no issues, and a reader built from this same extent
        // result that reports the inode's number and size. Otherwise the status must be Pending,
        // with no reader and a single issue that is the very object the decision holds.
        if(decision.HasPayload){if(readStatus!=Ext4MetadataReadStatus.Success||decision.Issue!=null||fileReader==null||issues.Count!=0||!ReferenceEquals(fileReader.GetReadResult(),extentTreeReadResult)||fileReader.GetInodeNumber()!=inode.InodeNumber||fileReader.GetFileSize()!=inode.Size)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.FileReadabilityAndResult"),nameof(fileReader));}
        else if(readStatus!=Ext4MetadataReadStatus.Pending||fileReader!=null||decision.Issue==null||issues.Count!=1||!ReferenceEquals(decision.Issue,issues[0]))throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.InvalidListOfPayloadIssues"),nameof(payloadIssues));}
        _readStatus=readStatus;_extentTreeReadResult=extentTreeReadResult;_decision=decision;_fileReader=fileReader;_payloadIssues=issues;
    }
    internal Ext4MetadataReadStatus Status => _readStatus;
    internal Ext4ExtentTreeReadResult ExtentTreeResult => _extentTreeReadResult;
    internal FilePayloadDecision? Decision=>_decision;
    internal ExtentFileReader? Reader=>_fileReader;
    internal IReadOnlyList<Ext4FilePayloadIssue> Issues => _payloadIssues;
    /// <summary>
    /// Copies the sequence into a read-only list, so later changes to the caller's collection do
    /// not reach the outcome. Null items and undefined or Successful codes are rejected, and an
    /// empty sequence gives an empty list.
    /// </summary>
    private static IReadOnlyList<Ext4FilePayloadIssue> ValidateIssues(IEnumerable<Ext4FilePayloadIssue> payloadIssues){ArgumentNullException.ThrowIfNull(payloadIssues);var copy=new List<Ext4FilePayloadIssue>();foreach(var issue in payloadIssues){if(issue==null)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.Traverser.Argument.InvalidListOfPayloadIssues2"),nameof(payloadIssues));if(!Enum.IsDefined(issue.Code)||issue.Code==Ext4FilePayloadIssueCode.Successful)throw new ArgumentOutOfRangeException(nameof(payloadIssues));copy.Add(issue);}return new ReadOnlyCollection<Ext4FilePayloadIssue>(copy);}
}
