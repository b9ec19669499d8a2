/*
 * Collects the outcome of importing message databases from an iOS backup. Each
 * IosMessageDatabaseImportStats keeps row accounting for one database, where raw rows split into
 * parsed and rejected, and parsed rows split into decoded messages, pending-decode messages and
 * friend requests. IosBackupImportResult gathers those per-database stats together with the
 * imported messages, friend requests, contacts and sessions, plus separate contact row counters.
 * Importing code fills the result through the internal Add methods and setters. Callers then read
 * ParseSucceeded and IsBalanced to judge whether every row was accounted for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

public sealed partial class IosFriendRequestRecord
{
    private long sourceLocalId;
    private long serverId;
    private int type;
    private int opCode;
    private long createTime;
    private bool isSender;
    private int status;
    /// <summary>
    /// String fields start as empty strings rather than null, so a record that is never assigned
    /// still yields usable text.
    /// </summary>
    private string sourceDatabasePath = string.Empty;
    private string sourceTable = string.Empty;
    private string usrName = string.Empty;
    private string content = string.Empty;

    public string SourceDatabasePath { get => sourceDatabasePath; set => sourceDatabasePath = value; }
    public string SourceTable { get => sourceTable; set => sourceTable = value; }
    public long SourceLocalId { get => sourceLocalId; set => sourceLocalId = value; }
    public long ServerId { get => serverId; set => serverId = value; }
    public string UsrName { get => usrName; set => usrName = value; }
    public int Type { get => type; set => type = value; }
    public int OpCode { get => opCode; set => opCode = value; }
    public long CreateTime { get => createTime; set => createTime = value; }
    public bool IsSender { get => isSender; set => isSender = value; }
    public int Status { get => status; set => status = value; }
    public string Content { get => content; set => content = value; }
}

public sealed class IosMessageDatabaseImportStats
{
    /// <summary>
    /// Reason keys use ordinal comparison, so "Bad" and "bad" are tallied as separate reasons.
    /// </summary>
    private readonly Dictionary<string, long> rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> warningReasons = new(StringComparer.Ordinal);
    private readonly string relativePath = string.Empty;
    private int tableCount;
    private long rawRows;
    private long parsedRows;
    private long rejectedRows;
    private long decodedMessageRows;
    private long pendingDecodeRows;
    private long friendRequestRows;
    private long warningRows;
    private string quickCheckResult = string.Empty;
    /// <summary>
    /// Unlike the other string fields this starts as null, so a database with no recorded error
    /// reports null here.
    /// </summary>
    private string errorReason;

    public string RelativePath
    {
        get => relativePath;
        init => relativePath = value;
    }

    public int TableCount { get => tableCount; set => tableCount = value; }
    public long RawRows { get => rawRows; set => rawRows = value; }
    public long ParsedRows { get => parsedRows; set => parsedRows = value; }
    public long RejectedRows { get => rejectedRows; set => rejectedRows = value; }
    public long DecodedMessageRows { get => decodedMessageRows; set => decodedMessageRows = value; }
    public long PendingDecodeRows { get => pendingDecodeRows; set => pendingDecodeRows = value; }
    public long FriendRequestRows { get => friendRequestRows; set => friendRequestRows = value; }
    /// <summary>
    /// The setter is private, so only Warn can raise this count; warnings are not part of the
    /// IsBalanced arithmetic.
    /// </summary>
    public long WarningRows { get => warningRows; private set => warningRows = value; }
    public string QuickCheckResult { get => quickCheckResult; set => quickCheckResult = value; }
    public string ErrorReason { get => errorReason; set => errorReason = value; }
    public IReadOnlyDictionary<string, long> RejectionReasons => rejectionReasons;
    public IReadOnlyDictionary<string, long> WarningReasons => warningReasons;
    /// <summary>
    /// The check ignores case, so "OK" also passes; the empty default fails until a quick-check
    /// result is stored.
    /// </summary>
    public bool QuickCheckPassed => string.Equals(QuickCheckResult, "ok", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both equations must hold. For example, raw 10 = parsed 8 + rejected 2, and parsed 8 =
    /// decoded 5 + pending 2 + friend requests 1.
    /// </summary>
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows
        && ParsedRows == DecodedMessageRows + PendingDecodeRows + FriendRequestRows;

    /// <summary>
    /// A count of zero or less is ignored. Only RejectedRows and the reason tally change here, so
    /// the caller must set RawRows and ParsedRows separately for IsBalanced to hold.
    /// </summary>
    public void Reject(string reason, long count = 1)
    {
        if (count <= 0)
        {
            return;
        }
        RejectedRows += count;
        // A missing reason starts at count. Reject("x") followed by Reject("x", 3) leaves the
        // tally at 4.
        rejectionReasons[reason] = rejectionReasons.TryGetValue(reason, out var current) ? current + count : count;
    }

    public void Warn(string reason, long count = 1)
    {
        if (count <= 0)
        {
            return;
        }
        WarningRows += count;
        warningReasons[reason] = warningReasons.TryGetValue(reason, out var current) ? current + count : count;
    }
}

public sealed class IosBackupImportResult
{
    private readonly List<IosMessageDatabaseImportStats> databases = new();
    private readonly List<MessageInfo> messages = new();
    private readonly List<MessageInfo> pendingDecodeMessages = new();
    private readonly List<IosFriendRequestRecord> friendRequests = new();
    private readonly List<ContactInfo> contacts = new();
    private readonly List<SessionInfo> sessions = new();
    private readonly Dictionary<string, long> contactRejectionReasons = new(StringComparer.Ordinal);
    private string errorReason;
    private string contactErrorReason;
    private long rawContactRows;
    private long parsedContactRows;
    private long rejectedContactRows;
    private MessageSaveResult cache;
    private IosMediaEnrichStats media;

    public IReadOnlyList<IosMessageDatabaseImportStats> Databases => databases;
    public string ErrorReason { get => errorReason; internal set => errorReason = value; }
    public IReadOnlyList<MessageInfo> Messages => messages;
    public IReadOnlyList<MessageInfo> PendingDecodeMessages => pendingDecodeMessages;
    public IReadOnlyList<IosFriendRequestRecord> FriendRequests => friendRequests;
    public IReadOnlyList<ContactInfo> Contacts => contacts;
    public IReadOnlyList<SessionInfo> Sessions => sessions;
    public string ContactErrorReason { get => contactErrorReason; internal set => contactErrorReason = value; }
    public long RawContactRows { get => rawContactRows; internal set => rawContactRows = value; }
    public long ParsedContactRows { get => parsedContactRows; internal set => parsedContactRows = value; }
    public long RejectedContactRows { get => rejectedContactRows; internal set => rejectedContactRows = value; }
    public IReadOnlyDictionary<string, long> ContactRejectionReasons => contactRejectionReasons;
    public MessageSaveResult Cache { get => cache; internal set => cache = value; }
    public IosMediaEnrichStats Media { get => media; internal set => media = value; }
    /// <summary>
    /// Only the top-level ErrorReason decides this; a set ContactErrorReason or a per-database
    /// ErrorReason does not make parsing count as failed.
    /// </summary>
    public bool ParseSucceeded => string.IsNullOrEmpty(ErrorReason);
    /// <summary>
    /// All returns true on an empty database list, so a result with no databases is balanced
    /// whenever its contact counts balance.
    /// </summary>
    public bool IsBalanced => databases.All(static database => database.IsBalanced)
        && RawContactRows == ParsedContactRows + RejectedContactRows;

    /// <summary>
    /// Every list is empty and every counter is zero, so an error result still reports IsBalanced
    /// as true.
    /// </summary>
    internal static IosBackupImportResult FromError(string reason)
        => new()
        {
            ErrorReason = reason
        };

    internal void AddDatabase(IosMessageDatabaseImportStats database) => databases.Add(database);
    internal void AddMessage(MessageInfo message) => messages.Add(message);
    internal void AddPendingDecodeMessage(MessageInfo message) => pendingDecodeMessages.Add(message);
    internal void AddFriendRequest(IosFriendRequestRecord request) => friendRequests.Add(request);
    /// <summary>
    /// Each added contact also counts as one parsed contact row, but RawContactRows is never raised
    /// here and has to be set by the caller.
    /// </summary>
    internal void AddContact(ContactInfo contact)
    {
        contacts.Add(contact);
        ParsedContactRows++;
    }

    /// <summary>
    /// Each call rejects exactly one contact row and adds one to that reason's tally; no contact
    /// object is kept.
    /// </summary>
    internal void AddRejectedContact(string reason)
    {
        RejectedContactRows++;
        contactRejectionReasons[reason] = contactRejectionReasons.TryGetValue(reason, out var current) ? current + 1 : 1;
    }

    internal void AddSession(SessionInfo session) => sessions.Add(session);
}
