/*
 * Holds what was read from the contacts and call-history databases of an iOS backup.
 * IosContactRecord and IosCallRecord are the parsed rows, each carrying its source database path,
 * table and local id, plus derived display values. IosContactsCallsDomainStats counts raw, parsed
 * and rejected rows per source database, along with its quick-check state. IosContactsCallsResult
 * owns the two record lists and one stats object per domain. Its Add methods append a record and
 * bump that domain's ParsedRows, so rejected and raw counts must be maintained through the stats
 * objects directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

public sealed partial class IosContactRecord
{
    private string sourceDatabasePath = string.Empty;
    private string sourceTable = string.Empty;
    private long sourceLocalId;
    private string firstName = string.Empty;
    private string lastName = string.Empty;
    private string middleName = string.Empty;
    private string nickname = string.Empty;
    private string organization = string.Empty;
    private string department = string.Empty;
    private string jobTitle = string.Empty;
    private string note = string.Empty;
    /// <summary>
    /// These lists start empty and can be swapped wholesale through the setters, so a record may
    /// share a list with other code.
    /// </summary>
    private List<string> phones = new();
    private List<string> emails = new();
    private long creationTime;
    private long modificationTime;

    public string SourceDatabasePath { get => sourceDatabasePath; set => sourceDatabasePath = value; }
    public string SourceTable { get => sourceTable; set => sourceTable = value; }
    public long SourceLocalId { get => sourceLocalId; set => sourceLocalId = value; }
    public string FirstName { get => firstName; set => firstName = value; }
    public string LastName { get => lastName; set => lastName = value; }
    public string MiddleName { get => middleName; set => middleName = value; }
    public string Nickname { get => nickname; set => nickname = value; }
    public string Organization { get => organization; set => organization = value; }
    public string Department { get => department; set => department = value; }
    public string JobTitle { get => jobTitle; set => jobTitle = value; }
    public string Note { get => note; set => note = value; }
    public List<string> Phones { get => phones; set => phones = value; }
    public List<string> Emails { get => emails; set => emails = value; }
    public long CreationTime { get => creationTime; set => creationTime = value; }
    public long ModificationTime { get => modificationTime; set => modificationTime = value; }
    /// <summary>
    /// LastName then FirstName are joined with no separator after empty parts are dropped, so "张"
    /// and "三" give "张三". If both are empty, a non-empty Organization is used; otherwise a fixed
    /// placeholder is returned.
    /// </summary>
    public string DisplayName => string.Join(
        string.Empty,
        new[] { LastName, FirstName }.Where(static part => part.Length > 0))
        is { Length: > 0 } name
        ? name
        : string.IsNullOrEmpty(Organization)
            ? "(未命名联系人)"
            : Organization;
    /// <summary>
    /// Times are Unix seconds. Zero or negative means unknown and yields null, for example
    /// CreationTime 0 gives null rather than the 1970 epoch.
    /// </summary>
    public DateTimeOffset? CreationDateTime => CreationTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(CreationTime)
        : null;
    public DateTimeOffset? ModificationDateTime => ModificationTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(ModificationTime)
        : null;
}

public sealed partial class IosCallRecord
{
    private string sourceDatabasePath = string.Empty;
    private string sourceTable = string.Empty;
    private long sourceLocalId;
    private string address = string.Empty;
    private long callTime;
    private double durationSeconds;
    private bool isOutgoing;
    private bool isAnswered;

    public string SourceDatabasePath { get => sourceDatabasePath; set => sourceDatabasePath = value; }
    public string SourceTable { get => sourceTable; set => sourceTable = value; }
    public long SourceLocalId { get => sourceLocalId; set => sourceLocalId = value; }
    public string Address { get => address; set => address = value; }
    public long CallTime { get => callTime; set => callTime = value; }
    public double DurationSeconds { get => durationSeconds; set => durationSeconds = value; }
    public bool IsOutgoing { get => isOutgoing; set => isOutgoing = value; }
    public bool IsAnswered { get => isAnswered; set => isAnswered = value; }
    /// <summary>
    /// A call counts as missed only when it is incoming and unanswered. An outgoing call is never
    /// missed, even when IsAnswered is false.
    /// </summary>
    public bool IsMissed => !IsOutgoing && !IsAnswered;
    /// <summary>
    /// Outgoing is tested first, so an outgoing call gets the outgoing label whatever IsAnswered
    /// holds.
    /// </summary>
    public string DirectionLabel => IsOutgoing ? "外拨" : IsAnswered ? "已接来电" : "未接来电";
    /// <summary>
    /// There is no guard for zero here, so CallTime 0 maps to the Unix epoch. Values outside the
    /// range DateTimeOffset supports make FromUnixTimeSeconds throw.
    /// </summary>
    public DateTimeOffset CallDateTime => DateTimeOffset.FromUnixTimeSeconds(CallTime);
}

public sealed class IosContactsCallsDomainStats
{
    /// <summary>
    /// Reason keys compare ordinally, so differently cased reasons are counted apart.
    /// </summary>
    private readonly Dictionary<string, long> rejectionReasons = new(StringComparer.Ordinal);
    private readonly string domain = string.Empty;
    private readonly string sourceDatabasePath = string.Empty;
    private string quickCheckResult = string.Empty;
    private bool quickCheckSkipped;
    private string errorReason;
    private long rawRows;
    private long parsedRows;
    private long rejectedRows;
    /// <summary>
    /// Deleted audit rows are tracked on their own and do not take part in IsBalanced.
    /// </summary>
    private long deletedAuditRows;

    public string Domain
    {
        get => domain;
        init => domain = value;
    }

    public string SourceDatabasePath
    {
        get => sourceDatabasePath;
        init => sourceDatabasePath = value;
    }

    public string QuickCheckResult { get => quickCheckResult; set => quickCheckResult = value; }
    public bool QuickCheckSkipped { get => quickCheckSkipped; set => quickCheckSkipped = value; }
    public string ErrorReason { get => errorReason; set => errorReason = value; }
    public long RawRows { get => rawRows; set => rawRows = value; }
    public long ParsedRows { get => parsedRows; set => parsedRows = value; }
    public long RejectedRows { get => rejectedRows; set => rejectedRows = value; }
    public long DeletedAuditRows { get => deletedAuditRows; set => deletedAuditRows = value; }
    public IReadOnlyDictionary<string, long> RejectionReasons => rejectionReasons;
    /// <summary>
    /// A skipped quick check counts as passed whatever QuickCheckResult holds; otherwise the result
    /// must equal "ok", ignoring case.
    /// </summary>
    public bool QuickCheckPassed => QuickCheckSkipped
        || string.Equals(QuickCheckResult, "ok", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only null marks the domain available, so an empty-string error still counts as available.
    /// The result-level ParseSucceeded instead treats empty as success.
    /// </summary>
    public bool IsAvailable => ErrorReason is null;
    public bool IsBalanced => RawRows == ParsedRows + RejectedRows;

    /// <summary>
    /// Counts of zero or less are ignored. A positive count adds to RejectedRows and to the
    /// reason's tally; RawRows is left for the caller.
    /// </summary>
    public void Reject(string reason, long count = 1)
    {
        if (count <= 0)
        {
            return;
        }
        RejectedRows += count;
        rejectionReasons[reason] = rejectionReasons.TryGetValue(reason, out var current) ? current + count : count;
    }
}

public sealed class IosContactsCallsResult
{
    private readonly List<IosContactRecord> contactRecords = new();
    private readonly List<IosCallRecord> callRecords = new();
    /// <summary>
    /// Each domain stats object is created with its database file name as Domain, so a fresh result
    /// already has two empty, balanced domains.
    /// </summary>
    private IosContactsCallsDomainStats contacts = new()
    {
        Domain = "contacts.sqlite"
    };
    private IosContactsCallsDomainStats calls = new()
    {
        Domain = "call_history.db"
    };
    private string errorReason;

    public string ErrorReason { get => errorReason; internal set => errorReason = value; }
    public IReadOnlyList<IosContactRecord> ContactRecords => contactRecords;
    public IReadOnlyList<IosCallRecord> CallRecords => callRecords;
    public IosContactsCallsDomainStats Contacts { get => contacts; internal set => contacts = value; }
    public IosContactsCallsDomainStats Calls { get => calls; internal set => calls = value; }
    public bool ParseSucceeded => string.IsNullOrEmpty(ErrorReason);
    /// <summary>
    /// Balance is checked per domain, with raw = parsed + rejected in each; deleted audit rows are
    /// ignored.
    /// </summary>
    public bool IsBalanced => Contacts.IsBalanced && Calls.IsBalanced;

    /// <summary>
    /// The default domain stats remain in place with zero counts, so an error result still reports
    /// IsBalanced as true.
    /// </summary>
    internal static IosContactsCallsResult FromError(string reason)
        => new()
        {
            ErrorReason = reason
        };

    /// <summary>
    /// The counter bumped is on whatever object Contacts holds at call time, so replacing Contacts
    /// after adding records leaves those earlier parsed counts on the old object.
    /// </summary>
    internal void AddContactRecord(IosContactRecord record)
    {
        contactRecords.Add(record);
        Contacts.ParsedRows++;
    }

    internal void AddCallRecord(IosCallRecord record)
    {
        callRecords.Add(record);
        Calls.ParsedRows++;
    }
}
