/*
 * Tracks one directory walk block by block. The caller takes a span from CreateBudget, has a block
 * scanned against it, then passes the result to AcceptBlock. AcceptBlock checks that the result
 * belongs to this inode, sits at the expected offset and fits the span, and only then charges the
 * running totals. Entries from accepted blocks go into one list whose names must be unique across
 * the whole walk. A duplicate or a reported read issue ends that block with an issue rather than
 * an exception. Only one span may be outstanding, so calls must alternate CreateBudget and
 * AcceptBlock.
 */
using System.Collections.ObjectModel;
using Ext4Directories;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;
namespace Acquisition;
internal sealed class DirectoryScanAccumulator
{
    /// <summary>
    /// _activeBudget is set by CreateBudget and cleared partway through AcceptBlock, and it gates
    /// both calls.
    /// </summary>
    private readonly Ext4DirectoryReadOptions _options; private BlockSpan? _activeBudget;
    /// <summary>
    /// _nextLogicalOffset grows by BlockSize per accepted block, so it holds a byte offset (0,
    /// 4096, 8192 with 4096-byte blocks), and BlocksRead returns that value.
    /// </summary>
    private ulong _nextLogicalOffset; private int _blockCount; private long _bytesRead; private int _totalRecordsInspected; private int _visibleCount;
    private long _totalNameBytesRead; private int _encryptedBlockCount;
    private bool _isComplete; private bool _hasFinalBlock; private uint? _finalHashValue;
    private readonly InodeReadHandle _handle;
    private readonly Ext4VolumeDescriptor _volumeDescriptor;
    private readonly Ext4InodeRecord _inodeRecord;
    private readonly IReadOnlyList<Ext4DirectoryEntry> _readOnlyEntries;
    private readonly List<Ext4DirectoryEntry> _entries = new();
    private readonly HashSet<ByteSequenceKey> _visibleNameKeys = new();
    internal DirectoryScanAccumulator(InodeReadHandle handle,Ext4DirectoryReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(handle);ArgumentNullException.ThrowIfNull(options);
        // The handle must agree with its own inode number and session, that session must have
        // succeeded, and inode and volume must be loaded, because they are cached below and not
        // checked again.
        if(!handle.Matches(handle.GetInodeNumber(),handle.GetReadSession())||handle.GetReadSession().Status!=Ext4MetadataReadStatus.Success||handle.Inode==null||handle.Volume==null)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.ReadStatusNotSuccess"),nameof(handle));
        ValidateDirective(options);_handle=handle;_volumeDescriptor=handle.Volume;_inodeRecord=handle.Inode;_options=options;_nextLogicalOffset=0;_blockCount=0;_bytesRead=0;_totalRecordsInspected=0;_visibleCount=0;_totalNameBytesRead=0;_encryptedBlockCount=0;_isComplete=false;_hasFinalBlock=false;_finalHashValue=null;_readOnlyEntries=new ReadOnlyCollection<Ext4DirectoryEntry>(_entries);
    }
    internal InodeReadHandle Context => _handle;
    internal Ext4VolumeDescriptor VolumeDescriptor => _volumeDescriptor;
    internal Ext4InodeRecord InodeRecord => _inodeRecord;
    internal ulong BlocksRead => _nextLogicalOffset;
    internal int RecordCount => _blockCount;
    internal long BytesRead => _bytesRead;
    internal int EntryTotal => _totalRecordsInspected;
    internal int EntryCount => _visibleCount;
    internal long NameByteTotal => _totalNameBytesRead;
    internal int FileCount => _encryptedBlockCount;
    internal bool IsComplete => _isComplete;
    internal bool HasFinalBlock => _hasFinalBlock;
    internal uint? FinalValue => _finalHashValue;
    internal IReadOnlyList<Ext4DirectoryEntry> Entries => _readOnlyEntries;
    internal BlockSpan CreateBudget()
    {
        if(_activeBudget!=null)throw new InvalidOperationException(Ext4RR.Get("Ext4.Directory.TraversalState.Activity.BlockIteration"));
        // Each field is a limit minus what is already used: with MaximumEntries 100 and 60 visible
        // entries, the second field is 40. Totals only grow by amounts already checked against a
        // span, so these never go negative.
        _activeBudget=new BlockSpan(_options.MaximumRecords-EntryTotal,_options.MaximumEntries-EntryCount,_options.MaximumNameBytes-NameByteTotal);
        return _activeBudget;
    }
    internal Ext4DirectoryIssue? AcceptBlock(DirectoryScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);if(_activeBudget==null)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Arg.ThereIsNoActiveOneOnTheBlock"),nameof(result));
        if(result.GetKind()!=default)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Arg.TheDataBlocksDontFollow"),nameof(result));
        if(!ReferenceEquals(result.GetInode(),Context))throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.TheResultDoesntMatch"),nameof(result));
        // Blocks must arrive in order, at exactly the next expected byte offset, and only the
        // block at offset 0 may be (and must be) flagged indexed.
        if(result.GetDirectoryOffset()!=BlocksRead)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.LogicalOffsetMismatch"),nameof(result));
        if(result.GetIsIndexed()!=(BlocksRead==0))throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.FirstBlockFlagMismatch"),nameof(result));
        if(!ReferenceEquals(result.GetSpan(),_activeBudget))throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.BudgetMismatch"),nameof(result));
        // Usage is compared field by field: records inspected against the first index, entry count
        // against the second, name bytes against the length.
        if(result.GetInnerOffset()>_activeBudget.GetFirstIndex()||result.GetEntries().Count>_activeBudget.GetSecondIndex()||result.GetTailOffset()>_activeBudget.GetLength())throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.AndItMakesItPossibleTheNextReadBlockGetsOverTheBudget"),nameof(result));
        // If any check above threw, the span stays active and CreateBudget keeps throwing; from
        // here on a new span can be taken, even if this call later returns an issue or throws.
        _activeBudget=null;
        // Totals are charged before the status and duplicate checks, so a block ending in an issue
        // still uses up the limits while offset, entries and visible count stay unchanged; checked
        // turns overflow into OverflowException.
        checked{_blockCount++;_bytesRead+=VolumeDescriptor.BlockSize;_totalRecordsInspected+=result.GetInnerOffset();_totalNameBytesRead+=result.GetTailOffset();if(result.GetIsEncrypted())_encryptedBlockCount++;}
        if(result.GetReadStatus()!=default)return result.Issue??throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.IssueMissing"),nameof(result));
        if(result.Issue!=null)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.UnexpectedIssue"),nameof(result));
        if(result.GetIsIndexed()){if(!result.GetHasTail()||!result.GetHasHashSeed()||!result.GetHashValue().HasValue)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.MismatchStatusesAndDiagnosticsMustMatch"),nameof(result));}
        else if(result.GetHasTail()||result.GetHasHashSeed()||result.GetHashValue().HasValue)throw new ArgumentException(Ext4RR.Get("Ext4.Directory.TraversalState.Argument.TailOnlyInFirstBlock"),nameof(result));
        // The first pass only detects. Names are checked against earlier blocks and each other
        // before anything is stored, so a duplicate leaves the collected entries untouched; the
        // issue carries the later occurrence's offset.
        var blockNameKeys=new HashSet<ByteSequenceKey>();
        foreach(var entry in result.GetEntries())
        {ByteSequenceKey key=new(entry.NameBytes);if(_visibleNameKeys.Contains(key)||!blockNameKeys.Add(key))return new Ext4DirectoryIssue(Ext4DirectoryIssueCode.DuplicateDirectoryName,InodeRecord.InodeNumber,entry.LogicalOffset,null){ReferencedInodeNumber=entry.InodeNumber};}
        // The first pass guarantees every Add here succeeds, so a failure means the tracked name
        // set no longer matches the entries.
        foreach(var entry in result.GetEntries())
        {if(!_visibleNameKeys.Add(new ByteSequenceKey(entry.NameBytes)))throw new InvalidOperationException(Ext4RR.Get("Ext4.Directory.TraversalState.Activity.NameKeyAlreadyPresent"));_entries.Add(entry);}
        _visibleCount=checked(_visibleCount+result.GetEntries().Count);
        // Accepting the indexed first block marks the walk complete and keeps its hash value as
        // FinalValue.
        if(result.GetIsIndexed()){_isComplete=true;_hasFinalBlock=true;_finalHashValue=result.GetHashValue();}
        _nextLogicalOffset=checked(_nextLogicalOffset+(ulong)VolumeDescriptor.BlockSize);
        return null; 
    }
    internal Ext4Directories.DirectoryReadResult EnumerateEntries()=>Ext4Directories.DirectoryReadResult.Create(this,false);
    internal Ext4Directories.DirectoryReadResult EnumerateAll()=>Ext4Directories.DirectoryReadResult.Create(this,true);
    /// <summary>
    /// Only negative limits are rejected; a zero limit gives a span field of zero that admits
    /// nothing.
    /// </summary>
    private static void ValidateDirective(Ext4DirectoryReadOptions options){if(options.MaximumBlocks<0||options.MaximumBytes<0||options.MaximumRecords<0||options.MaximumEntries<0||options.MaximumNameBytes<0)throw new ArgumentOutOfRangeException(nameof(options));}
}
