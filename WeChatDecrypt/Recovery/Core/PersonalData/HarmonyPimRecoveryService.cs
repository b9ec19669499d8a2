/*
 * Recovers text messages, call records and contacts from SQLite databases and adds them to a
 * recovery report. SMS and call tables are read through shared record loaders. Their mapping
 * functions apply plausibility checks only to rows tagged with the carved-source marker. Candidate
 * files are ordered by module and area and tried one by one until one succeeds, and failures are
 * written as report notes. Contacts come from a temporary copy of the database: live rows are read
 * first, deleted rows are then carved, and carved contacts are kept only when none of their phone
 * values is already known.
 */
using Carving;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static partial class HarmonyPimRecoveryService
{
    private const string PimModuleName = "com.ohos.contactsdataability";
    private const string SmsModuleName = "com.ohos.telephonydataability";
    private const string MmsModuleName = "com.ohos.mms";
    private const string SoftDeleteRdbArea = "softDeleteRdb";
    private const string SoftDeleteRdbDatabaseName = "harmony_soft_delete_rdb";
    /// <summary>
    /// PimModuleNames holds both message module names plus one more, and OrderModuleFiles uses it
    /// to drop files that belong to a module outside the requested list.
    /// </summary>
    private static readonly string[] MessageModuleNames = [Resources.Messages.aAc(), Resources.Messages.aAD()];
    private static readonly string[] PimModuleNames = [Resources.Messages.zr(), Resources.Messages.aAc(), Resources.Messages.aAD()];

    /// <summary>
    /// The SMS loader names the table and the columns it reads and maps each row with MapSms; each
    /// item is keyed by address, timestamp and body, and no extra column list is given.
    /// </summary>
    private static readonly RecordLoader<PersonalSmsItem, (string, long, string)> SmsRecordLoader = new(
        Resources.Messages.aAd(),
        [Resources.Messages.Sq(), Resources.Messages.zu(), Resources.Messages.zv(), Resources.Messages.zV(), Resources.Messages.zW(), Resources.Messages.zw()],
        MapSms, item => (item.Address, item.DateUnixMs, item.Body), null);

    /// <summary>
    /// The call loader has the same shape and is keyed by number, timestamp, duration and mapped
    /// type; its extra column list holds the three timestamp columns MapCall falls back through.
    /// </summary>
    private static readonly RecordLoader<PersonalCallItem, (string, long, long, int)> CallRecordLoader = new(
        Resources.Messages.Ze(),
        [Resources.Messages.St(), Resources.Messages.zx(), Resources.Messages.zZ(), Resources.Messages.zy()],
        MapCall, item => (item.Number, item.DateUnixMs, item.DurationSeconds, item.CallType),
        [Resources.Messages.Sw(), Resources.Messages.zY(), Resources.Messages.zw()]);

    /// <summary>
    /// The synchronous recovery runs on the thread pool, and the token both cancels a task that has
    /// not started and is checked inside the work.
    /// </summary>
    public static Task<PersonalDataRecoveryReport> RecoverAsync(
        string root, string? password = null, CancellationToken cancellationToken = default) =>
        Task.Run(
            () => RecoverOne(root, password, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Only files named fileName (any case) are kept, each tagged with the index of the first
    /// listed module that appears as one of its directory segments. For modules [A, B], a file
    /// under B ranks 1 and a file under no module ranks 2, which is modules.Length. A file under an
    /// unlisted PIM module is dropped. Ties are broken by an area rank from 0 to 3 and then by the
    /// ordinal path, so the order is deterministic.
    /// </summary>
    private static IEnumerable<string> OrderModuleFiles(IEnumerable<string> files, string fileName, params string[] modules) => files
        .Where(path => Path.GetFileName(path).Equals(fileName, StringComparison.OrdinalIgnoreCase))
        .Select(path => (path, Module: Array.FindIndex(modules, module => IsUnderModuleInstance(path, module))))
        .Where(item => item.Module >= 0 || !PimModuleNames.Any(module => IsUnderModuleInstance(item.path, module)))
        .OrderBy(item => item.Module >= 0 ? item.Module : modules.Length)
        .ThenBy(item => IsUnderModuleInstance(item.path, Resources.Messages.bGc()) ? 0
            : IsUnderModuleInstance(item.path, Resources.Messages.bGD()) ? 1
            : IsUnderModuleInstance(item.path, Resources.Messages.bfW()) ? 2 : 3)
        .ThenBy(item => item.path, StringComparer.Ordinal)
        .Select(item => item.path);

    /// <summary>
    /// Matching is done on whole directory segments, ignoring case, so a folder whose name only
    /// contains the module string does not count.
    /// </summary>
    private static bool IsUnderModuleInstance(string path, string module) =>
        Path.GetDirectoryName(path)!.Split(Path.DirectorySeparatorChar).Contains(module, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up from the junction file's directory and, at each level, collects the files that sit
    /// directly in a fixed subfolder of that level. The first level with any such file wins. The
    /// walk stops at a message module directory or when no parent is left, and in that case nothing
    /// is returned.
    /// </summary>
    private static IEnumerable<string> AccountScopedOrder(string junctionPath, IEnumerable<string> files)
    {
        var directory = Path.GetDirectoryName(junctionPath);
        while (Path.GetDirectoryName(directory) is { } parent)
        {
            var local = files.Where(path => string.Equals(
                Path.GetDirectoryName(path), Path.Combine(directory!, Resources.Messages.zs()),
                StringComparison.OrdinalIgnoreCase)).ToArray();
            if (local.Length > 0) return local;
            if (MessageModuleNames.Contains(Path.GetFileName(directory), StringComparer.OrdinalIgnoreCase)) break;
            directory = parent;
        }
        return [];
    }

    private static bool TryRecoverIfAny(
        IEnumerable<string> files, string stage, Func<string, bool> recover,
        ReportBuilder report, CancellationToken cancellationToken)
    {
        // Files are tried in the given order, and cancellation is checked before each one.
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A false result adds a stage note and moves on to the next file, and so does a
            // recoverable exception, whose note records only the exception type name. Any other
            // exception propagates.
            try { if (recover(file)) return true; report.GetNotes().Add(stage + Resources.Messages.zT()); }
            catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex)) { report.GetNotes().Add(stage + Resources.Messages.zt() + ex.GetType().Name + Resources.Messages.cr()); }
        }
        return false;
    }

    private static void TryRecoverSms(
        IEnumerable<string> files, RecordMerger<PersonalSmsItem, (string, long, string)> live,
        ReportBuilder report, CancellationToken cancellationToken)
        => TryRecoverIfAny(files, Resources.Messages.zU(),
            file => DatabaseCopyHelper.WithDatabaseCopy<bool>(file, (connection, _) =>
            {
                // A null result means this file has no usable SMS rows, so the callback returns
                // false and the next file is tried.
                var rows = SmsRecordLoader.LoadRows(connection, Resources.Messages.bGE(), cancellationToken);
                if (rows == null) return false;
                live.Carve(rows, false);
                return true;
            }, cancellationToken), report, cancellationToken);

    private static KeyedRow<PersonalSmsItem>? MapSms(TableRow row, string? source)
    {
        // A row without a type value is skipped entirely.
        var type = row.GetInt64(Resources.Messages.zu());
        if (type == null) return null;
        // Type 0 takes its address from one column, and every other type takes it from a second
        // column.
        var address = row.GetString(type == 0 ? Resources.Messages.zv() : Resources.Messages.zV());
        var body = row.GetString(Resources.Messages.zW());
        // A missing timestamp becomes 0 before it is normalized.
        var ms = RecoveryUtilities.NormalizeTimestamp(row.GetInt64(Resources.Messages.zw()).GetValueOrDefault());
        // Only rows with the carved-source marker are checked: the type must be 0 or 1, the
        // timestamp plausible, the address a phone number and the body readable. Live rows pass
        // unchecked.
        if (source == Resources.Messages.zX()
            && (type is not (0 or 1) || !RecoveryUtilities.IsPlausibleTimestamp(ms)
                || !RecoveryUtilities.IsPhoneNumber(address) || !RecoveryUtilities.IsReadableText(body))) return null;
        // Type 0 maps to 1 and any other type maps to 2, and the item counts as deleted whenever a
        // source is given.
        return new KeyedRow<PersonalSmsItem>(row.GetInt64(Resources.Messages.Sq()),
            new PersonalSmsItem(address, body, ms, type == 0 ? 1 : 2, source != null, source));
    }

    private static KeyedRow<PersonalCallItem>? MapCall(TableRow row, string? source)
    {
        var number = row.GetString(Resources.Messages.zx());
        var name = row.GetString(Resources.Messages.sP());
        // The timestamp is taken from the first non-null of three columns, and 0 is used when all
        // three are null.
        var ms = RecoveryUtilities.NormalizeTimestamp(
            row.GetInt64(Resources.Messages.Sw()) ?? row.GetInt64(Resources.Messages.zY())
            ?? row.GetInt64(Resources.Messages.zw()).GetValueOrDefault());
        var duration = row.GetInt64(Resources.Messages.zy()).GetValueOrDefault();
        var flag = row.GetInt64(Resources.Messages.zZ());
        // Carved rows must have a flag of 0 or 1, a non-negative duration, a plausible time, a
        // phone-number value, and a name that is either empty or readable.
        if (source == Resources.Messages.zX()
            && (flag is not (0 or 1) || duration < 0 || !RecoveryUtilities.IsPlausibleTimestamp(ms)
                || !RecoveryUtilities.IsPhoneNumber(number)
                || name.Length != 0 && !RecoveryUtilities.IsReadableText(name))) return null;
        // A flag of 1 always gives 2. Otherwise the second column maps 1 to 1 and 2 to 4, and any
        // other value falls back to duration. For example, flag 0, column 0 and 35 seconds gives
        // 1, while 0 seconds gives 3.
        var callType = flag == 1 ? 2 : row.GetInt64(Resources.Messages.zz()) switch { 1 => 1, 2 => 4, _ => duration > 0 ? 1 : 3 };
        return new KeyedRow<PersonalCallItem>(row.GetInt64(Resources.Messages.St()),
            new PersonalCallItem(number, name.Length == 0 ? null : name, ms, duration, callType, source != null, source));
    }

    private static bool ScanContactsDatabase(
        string database, ReportBuilder report, CancellationToken cancellationToken) =>
        RecoveryUtilities.WithTemporaryCopy(database, path => ScanContactsDatabaseFile(path, report, cancellationToken), true);

    private static bool ScanContactsDatabaseFile(
        string path, ReportBuilder report, CancellationToken cancellationToken)
    {
        // The journal check runs before the connection is opened, and its result decides whether
        // the database is verified once the live rows have been read.
        var hasJournal = File.Exists(path + Resources.Messages.Jp());
        using var connection = RecoveryUtilities.OpenConnection(path, SqliteOpenMode.ReadWrite);
        var rawContacts = new TableReader(connection, Resources.Messages.bGe());
        var data = new TableReader(connection, Resources.Messages.bGF());
        var mimeTypes = new TableReader(connection, Resources.Messages.bGf());
        // Returns false when any of the three tables lacks a required column, so the caller can
        // try another file.
        if (!rawContacts.HasAllColumns([Resources.Messages.St(), Resources.Messages.sP(), Resources.Messages.bfu()])
            || !data.HasAllColumns([Resources.Messages.bFr(), Resources.Messages.aAA(), Resources.Messages.aAb()])
            || !mimeTypes.HasAllColumns([Resources.Messages.St(), Resources.Messages.bGd()])) return false;

        var mimeTypeNames = mimeTypes.SelectRows(connection,
                row => (Id: row.GetInt64(Resources.Messages.St()), Name: row.GetString(Resources.Messages.bGd())), cancellationToken)
            .Where(row => row.Id.HasValue)
            .ToDictionary(row => row.Id!.Value, row => row.Name);
        // Live contacts with a non-zero flag are marked and given a source tag, and all other live
        // contacts have no source.
        var contacts = rawContacts.SelectRows(connection, row =>
                {
                    var id = row.GetInt64(Resources.Messages.St());
                    var name = row.GetString(Resources.Messages.sP());
                    var flag = row.GetInt64(Resources.Messages.bfu());
                    return (Id: id, Name: name, Flagged: flag.GetValueOrDefault() != 0);
                }, cancellationToken)
            .Where(row => row.Id.HasValue)
            .ToDictionary(row => row.Id!.Value,
                row => new ContactItemBuilder(row.Name, row.Flagged, row.Flagged ? Resources.Messages.bFQ() : null));
        if (hasJournal) RecoveryUtilities.VerifyDatabase(connection);
        cancellationToken.ThrowIfCancellationRequested();

        var deleted = SqliteDeletedRecordScanner.Scan(path, null);
        // A failed scan is only noted in the report, and carving still continues with whatever
        // result the scanner returned.
        if (!deleted.Succeeded) report.GetNotes().Add(Resources.Messages.bGG() + deleted.FailureReason + Resources.Messages.cr());

        var carved = new Dictionary<long, ContactItemBuilder>();
        foreach (var row in rawContacts.EnumerateDeletedRecords(path, deleted, cancellationToken))
        {
            var name = row.GetString(Resources.Messages.sP());
            var id = row.GetInt64(Resources.Messages.St());
            // A carved contact is accepted only with a positive id that no live contact has, a
            // flag of 0 or 1 and a readable name. TryAdd keeps the first carved contact for each
            // duplicate id.
            if (id is > 0 && !contacts.ContainsKey(id.Value)
                && row.GetInt64(Resources.Messages.bfu()) is 0 or 1
                && RecoveryUtilities.IsReadableText(name))
                carved.TryAdd(id.Value, new ContactItemBuilder(name, true, Resources.Messages.zX()));
        }
        // Live data rows attach unchecked to live contacts and checked to carved contacts.
        foreach (var row in data.SelectRows(connection, item => item, cancellationToken))
        {
            var id = row.GetInt64(Resources.Messages.bFr());
            if (id is not { } rawId) continue;
            if (contacts.TryGetValue(rawId, out var builder)) ApplyContactData(builder, row, mimeTypeNames, false);
            else if (carved.TryGetValue(rawId, out builder)) ApplyContactData(builder, row, mimeTypeNames, true);
        }
        // Deleted data rows attach only to carved contacts, so deleted details of live contacts
        // are dropped.
        foreach (var row in data.EnumerateDeletedRecords(path, deleted, cancellationToken))
        {
            var id = row.GetInt64(Resources.Messages.bFr());
            if (id is { } rawId && carved.TryGetValue(rawId, out var builder)) ApplyContactData(builder, row, mimeTypeNames, true);
        }

        var live = contacts.Values.Select(item => item.Build()).ToArray();
        report.GetContacts().AddRange(live);
        // The set starts from the live contacts' phones. A carved contact with no values, or with
        // any value already in the set, is skipped, and each accepted contact's phones are added
        // so that later carved duplicates are skipped as well.
        var phones = live.SelectMany(item => item.Phones).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in carved.Values)
        {
            if (!candidate.HasPhones() || candidate.HasPhoneIn(phones)) continue;
            var built = candidate.Build();
            report.GetContacts().Add(built);
            phones.UnionWith(built.Phones);
        }
        return true;
    }

    private static void ApplyContactData(
        ContactItemBuilder builder, TableRow row, IReadOnlyDictionary<long, string> mimeTypeNames, bool carved)
    {
        var typeId = row.GetInt64(Resources.Messages.aAA()).GetValueOrDefault();
        mimeTypeNames.TryGetValue(typeId, out var mimeType);
        // The mime type name decides the branch. When the id has no known name, or the name
        // matches neither test, the raw ids 5 and 1 pick the branches instead, and id 5 loses to a
        // name that matches the email test.
        var isPhone = mimeType?.Contains(Resources.Messages.aAa(), StringComparison.OrdinalIgnoreCase) ?? false;
        var isEmail = mimeType?.Contains(Resources.Messages.aAB(), StringComparison.OrdinalIgnoreCase) ?? false;
        if (isPhone || !isEmail && typeId == 5)
        {
            var value = row.GetString(Resources.Messages.aAb()).Trim();
            // A blank primary value falls back to a second column, and carved rows are kept only
            // when the value passes the phone-number check.
            if (value.Length == 0) value = row.GetString(Resources.Messages.aAC()).Trim();
            if (!carved || RecoveryUtilities.IsPhoneNumber(value)) builder.AddPhone(value);
        }
        else if (isEmail || typeId == 1)
        {
            var value = row.GetString(Resources.Messages.aAb()).Trim();
            // Values without '@' are ignored.
            if (value.Contains('@')) builder.AddEmail(value);
        }
    }
}
