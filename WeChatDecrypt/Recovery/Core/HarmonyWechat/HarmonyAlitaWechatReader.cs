/*
 * Finds every local account in an extracted app-data tree and reads its databases into plain
 * records. DiscoverAccounts walks the tree to user directories and then to per-account
 * directories. It pairs each account with an owner record from a configuration database, trying a
 * direct identifier match first, then an MD5 fingerprint match, then pairing by order. ReadAccount
 * takes one discovered account and builds the head-image map and the MediaIndex before it reads
 * contacts and message shards, because both of those consult them. It sends every database through
 * RunReader, so a missing or unreadable database becomes a line in the shared failures list
 * instead of an exception; only cancellation and non-recoverable errors propagate.
 */
using Carving;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using WeChatDecrypt.Recovery.Core.Qq;
using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;
public static partial class HarmonyAlitaWechatReader
{
    /// <summary>
    /// Upper bound on the bytes of one moments XML blob that InspectSnsXml decodes and scans: 1024
    /// * 1024 = 1,048,576 bytes. Anything past it is ignored, and a tag cut at the boundary is just
    /// a fragment that does not parse.
    /// </summary>
    private const int XmlInspectLimit = 1024 * 1024;
    /// <summary>
    /// throwOnInvalidBytes makes decoding fail on malformed input instead of substituting
    /// replacement characters, which is what lets DecodeUtf8 return null for binary data.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
    /// <summary>
    /// Enumeration with these options skips entries flagged as reparse points, so symbolic links
    /// and junctions are neither listed nor descended into.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    /// <summary>
    /// Pattern built from a resource string; EnumerateMedia reads its named groups to take a talker
    /// hash, a server id and a suffix from a media file's stem. NonBacktracking keeps matching time
    /// linear in the name length.
    /// </summary>
    private static readonly Regex MediaFilePattern = new(
        Messages.BBz(),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Each match is an opening tag with at most 20000 characters between its angle brackets,
    /// followed by its text content and a closing tag; InspectSnsXml parses every match on its own
    /// and drops those that are not a complete element.
    /// </summary>
    private static readonly Regex XmlFragmentPattern = new(
        "(?s)<[^/<>][^<>]{0,19999}>[^<]*</[^<>]*>",
        RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Returns one account per access directory found under each user directory, including accounts
    /// with no matched owner, whose owner fields are then null.
    /// </summary>
    public static IReadOnlyList<HarmonyAlitaAccount> DiscoverAccounts(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root, nameof(root));
        // Normalising to a full path with no trailing separator keeps the later Path.Combine
        // results and the separator split used for isMultiUser consistent.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

        var accounts = new List<HarmonyAlitaAccount>();
        foreach (var userDirectory in EnumerateUserDirectories(root))
        {
            // Owner records come from a single configuration database at a fixed relative path; if
            // it is absent or unreadable the list is empty and only accounts with no directories
            // can still be paired.
            var ownerCandidates = ReadOwnerCandidates(FirstExisting(
                userDirectory,
                Messages.Bal(),
                Messages.BaM(),
                Messages.Bam(),
                Messages.BaN()));
            // An access directory is a fixed-named child of each entry in a fixed subfolder, and
            // it counts only if both it and its own fixed child are real directories. Ordinal
            // ordering makes the order-fallback pairing in MatchAccessFilesWithConfigurations
            // deterministic.
            var accessDirectories = EnumerateSafeDirectories(Path.Combine(
                    userDirectory,
                    Messages.Ban()))
                .Select(path => Path.Combine(path, Messages.BaM()))
                .Where(path =>
                    IsSafeDirectory(path)
                    && IsSafeDirectory(Path.Combine(path, Messages.BaO())))
                .Order(StringComparer.Ordinal)
                .ToArray();
            // Keys are access directory paths; directories without an entry get no owner.
            var matches = MatchAccessFilesWithConfigurations(
                accessDirectories,
                ownerCandidates);
            // Any path segment that starts with a fixed prefix, compared case-insensitively, marks
            // the user directory as multi-user.
            var isMultiUser = userDirectory.Split(Path.DirectorySeparatorChar).Any(part =>
                part.StartsWith(
                    Messages.bhU(),
                    StringComparison.OrdinalIgnoreCase));

            foreach (var accessDirectory in accessDirectories)
            {
                var uin = SanitizedUin(accessDirectory);
                // A missing key yields the default tuple, so owner is null and matchKind is the
                // enum's zero value.
                var (owner, matchKind) = matches.GetValueOrDefault(accessDirectory);
                var uinDirectory = Path.GetDirectoryName(accessDirectory)!;
                var accessRoot = Path.Combine(
                    accessDirectory,
                    Messages.BaO());
                // Null when the storage subfolder is missing or is a link; both media roots passed
                // below are then null and EnumerateMedia skips them.
                var storageRoot = SafeDirectory(Path.Combine(
                    accessDirectory,
                    Messages.fP()));
                // Shards are searched under accessRoot and, when present, storageRoot.
                var messageShards = EnumerateMessageShards(accessRoot, storageRoot);
                // The moments database is looked up first along a fixed path under the parent of
                // the access directory, and only then directly in accessRoot.
                accounts.Add(new HarmonyAlitaAccount(
                    uin,
                    accessRoot,
                    accessDirectory,
                    owner?.Username,
                    owner?.Nickname,
                    owner?.Mobile,
                    owner?.Alias,
                    owner?.Email,
                    owner?.AvatarUrl,
                    isMultiUser,
                    Array.AsReadOnly(messageShards),
                    FirstExisting(accessRoot, "contact.db"),
                    FirstExisting(accessRoot, "session.db"),
                    FirstExisting(
                            uinDirectory,
                            Messages.fX(),
                            Messages.Bap(),
                            Messages.BaQ(),
                            "SnsMicroMsg.db")
                        ?? FirstExisting(accessRoot, "SnsMicroMsg.db"),
                    SafeDirectory(Path.Combine(
                        accessDirectory,
                        Messages.GG())),
                    storageRoot is null
                        ? null
                        : SafeDirectory(Path.Combine(storageRoot, Messages.BaR())),
                    storageRoot is null
                        ? null
                        : SafeDirectory(Path.Combine(storageRoot, Messages.Bar())))
                {
                    OwnerMatchKind = matchKind
                });
            }

        }

        return accounts.AsReadOnly();
    }


    /// <summary>
    /// Never throws for a missing or unreadable database; each one becomes a failure string and an
    /// empty result. Cancellation and non-recoverable exceptions still propagate. Set
    /// includeDeletedCarve to false to skip the page scan for deleted records in every shard.
    /// </summary>
    public static HarmonyAlitaAccountData ReadAccount(
        HarmonyAlitaAccount account,
        bool includeDeletedCarve = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        cancellationToken.ThrowIfCancellationRequested();
        var failures = new List<string>();

        // A missing owner is reported but does not stop the read.
        if (account.Username is null)
            failures.Add("WCDB 已新格式作用域缺少有效曾用 UIN 或 wxid");
        // Head images and media are indexed before any database is read, because ReadContacts
        // matches avatars against the first and ReadMessages links attachments from the second.
        var headImages = ReadHeadImageCandidates(account.HeadImageRoot, cancellationToken);
        var media = EnumerateMedia(account, cancellationToken);
        // When contact.db fails, contacts and group members are both empty, but messages are still
        // read.
        var contactsData = RunReader(
            account.ContactDbPath, "contact.db",
            (connection, logicalSource) => ReadContacts(
                connection,
                headImages,
                cancellationToken),
            failures,
            cancellationToken) ?? new ContactsData([], []);
        var conversations = RunReader(account.ConversationDbPath, "session.db",
            (connection,_) => ReadConversations(connection, cancellationToken), failures, cancellationToken)
            ?? [];

        var snsPosts = RunReader(account.SnsDbPath, "SnsMicroMsg.db",
            (connection,_) => ReadSnsPosts(connection, cancellationToken), failures, cancellationToken) ?? [];

        var messages = new List<HarmonyAlitaMessage>();
        var deletedCandidates = new List<HarmonyAlitaDeletedCandidate>();
        var failedShards = new List<string>();
        var perTableCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var shard in account.MessageShardPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var shardName = Path.GetFileName(shard);
            var shardMessages = RunReader(
                shard,
                shardName,
                (connection, databasePath) =>
                {
                    // The source path is stored relative to AlitaRoot with '/' separators on every
                    // platform; for example, a Windows relative path a\b\c.db becomes a/b/c.db.
                    var sourcePath = Path.GetRelativePath(account.AlitaRoot, shard)
                        .Replace(Path.DirectorySeparatorChar, '/');
                    var result = ReadMessages(
                        connection,
                        shardName,
                        sourcePath,
                        media,
                        cancellationToken);
                    // The scan runs inside the same callback and receives databasePath, the path
                    // the copy helper hands to the callback, so it works on the same file the
                    // messages were just read from.
                    if (includeDeletedCarve)
                        AddDeletedCandidates(
                            databasePath,
                            shardName,
                            sourcePath,
                            deletedCandidates,
                            failures,
                            cancellationToken);
                    return result;
                },
                failures,
                cancellationToken);
            // A null result means RunReader has already recorded the failure; the shard name is
            // also kept in FailedShards so callers can tell which message data is missing.
            if (shardMessages is null)
            {
                failedShards.Add(shardName);
                continue;
            }

            // Talker is the message table name without its two-character prefix, so these counts
            // are per conversation username and are used for the merge below.
            foreach (var message in shardMessages)
                perTableCounts[message.Talker] =
                    perTableCounts.GetValueOrDefault(message.Talker) + 1;
            messages.AddRange(shardMessages);
        }

        // 填充每个会话的消息数，并用消息表名补齐未登记于 session.db 的会话。
        var conversationIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < conversations.Count; index++)
        {
            var conversation = conversations[index];
            conversationIds.Add(conversation.Username);
            // Records are replaced with a with-expression; a conversation that has no message
            // table gets a count of 0.
            conversations[index] = conversation with
            {
                MessageCount = perTableCounts.GetValueOrDefault(conversation.Username)
            };
        }

        // Talkers that have messages but no session row are added in ordinal order with empty or
        // null fields, so the output does not depend on dictionary order.
        foreach (var (username, count) in perTableCounts.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            if (conversationIds.Contains(username))
                continue;
            conversations.Add(new HarmonyAlitaConversation(
                username, null, null, false, string.Empty, null, null, null,
                string.Empty, string.Empty, count));
        }

        // FailureCount is the number of distinct media lookups left unresolved because two equally
        // ranked files competed.
        if (media.FailureCount > 0)
            failures.Add("媒体本体缺失或不安全路径被拒绝: " + media.FailureCount.ToString(CultureInfo.InvariantCulture));

        return new HarmonyAlitaAccountData(
            account,
            contactsData.Contacts.AsReadOnly(),
            conversations.AsReadOnly(),
            messages.AsReadOnly(),
            snsPosts.AsReadOnly(),
            media.Entries.AsReadOnly(),
            new ReadOnlyDictionary<string, string>(headImages),
            deletedCandidates.AsReadOnly(),
            failures.AsReadOnly())
        {
            GroupMembers = contactsData.GroupMembers.AsReadOnly(),
            FailedShards = failedShards.AsReadOnly()
        };
    }

    /// <summary>
    /// Opens a database through DatabaseCopyHelper and runs read on it. A null return signals
    /// failure, which is why T is restricted to classes. A null path adds name plus a
    /// missing-database message; a recoverable exception adds name plus the exception type name.
    /// Any other exception is rethrown.
    /// </summary>
    private static T? RunReader<T>(
        string? path,
        string name,
        Func<SqliteConnection, string, T> read,
        List<string> failures,
        CancellationToken cancellationToken)
        where T : class
    {
        if (path is null)
        {
            failures.Add(name + Messages.bGB());
            return null;
        }

        try
        {
            return DatabaseCopyHelper.WithDatabaseCopy(path, read, cancellationToken);
        }
        catch (Exception exception) when (RecoveryUtilities.IsRecoverableError(exception))
        {
            failures.Add(name + Messages.kl() + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Uses CancellationToken.None and swallows recoverable errors, so a damaged configuration
    /// database just leaves discovery without owners.
    /// </summary>
    private static List<OwnerCandidate> ReadOwnerCandidates(string? path)
    {
        if (path is null)
            return [];

        try
        {
            return DatabaseCopyHelper.WithDatabaseCopy(
                path,
                (connection, _) => ReadOwnerCandidates(connection),
                CancellationToken.None);
        }
        catch (Exception exception) when (RecoveryUtilities.IsRecoverableError(exception))
        {
            return [];
        }
    }

    /// <summary>
    /// Reads two tables and skips any table that has none of the identifier columns. Rows with no
    /// identifier are dropped. A row that matches no earlier candidate is added. A row that matches
    /// exactly one earlier candidate is merged into it, with the existing values winning. A row
    /// that matches two or more earlier candidates is discarded, so the merge never joins separate
    /// owners.
    /// </summary>
    private static List<OwnerCandidate> ReadOwnerCandidates(SqliteConnection connection)
    {
        var candidates = new List<OwnerCandidate>();
        foreach (var table in new[] { Messages.Beo(), Messages.fs() })
        {
            var reader = new TableReader(connection, table);
            if (reader.FirstAvailableColumn(
                [
                    Messages.IR(),
                    Messages.BBA(),
                    Messages.bhu(),
                    Messages.bhV(),
                    Messages.ie(),
                    Messages.bhv(),
                    Messages.BBw(),
                    Messages.bhW(),
                    Messages.bhw(),
                    Messages.bhX(),
                    Messages.bhx(),
                    Messages.BaS()
                ]) is null)
                continue;

            foreach (var candidate in reader.SelectRows(connection, ReadOwnerCandidate, CancellationToken.None))
            {
                if (!candidate.Identifiers.Any())
                    continue;
                var index = candidates.FindIndex(candidate.IsSameOwner);
                if (index < 0)
                    candidates.Add(candidate);
                else if (candidates.FindIndex(index + 1, candidate.IsSameOwner) < 0)
                    candidates[index] = candidates[index].Merge(candidate);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Positional order is Uin, Username, Nickname, Mobile, Alias, Email, AvatarUrl; each field
    /// takes the first non-empty value among its listed columns.
    /// </summary>
    private static OwnerCandidate ReadOwnerCandidate(TableRow row) => new(
        Text(row,
            Messages.BBw(),
            Messages.bhW(),
            Messages.bhw(),
            Messages.bhX(),
            Messages.bhx(),
            Messages.BaS()),
        Text(row,
            Messages.IR(),
            Messages.BBA(),
            Messages.bhu(),
            Messages.bhV()),
        Text(row,
            Messages.sn(),
            Messages.BBD(),
            Messages.bhY()),
        Text(row, Messages.BBE()),
        Text(row,
            Messages.ie(),
            Messages.bhv()),
        Text(row,
            Messages.zx(),
            Messages.bhy(),
            Messages.bhZ(),
            Messages.aAa()),
        Text(row,
            Messages.bhz(),
            Messages.bIA(),
            Messages.bIa(),
            Messages.bIB(),
            Messages.BBC()));

    /// <summary>
    /// Fingerprints are lowercase MD5 hex of each identifier and of a fixed prefix joined to it,
    /// kept in case-insensitive sets. A directory whose name equals an identifier
    /// case-insensitively is a direct match; any other directory lists the candidates whose
    /// fingerprints contain its name. Only single-candidate directories are accepted, direct ones
    /// first. A candidate claimed by two directories of the same kind, or already taken by a direct
    /// match, is not assigned by that pass.
    /// </summary>
    private static Dictionary<string, (OwnerCandidate Configuration, HarmonyAlitaOwnerMatchKind MatchKind)> MatchAccessFilesWithConfigurations(
        IReadOnlyList<string> accessFiles,
        List<OwnerCandidate> candidates)
    {
        var fingerprints = candidates.Select(candidate => (
            Candidate: candidate,
            Hashes: candidate.Identifiers
                .SelectMany(identifier => new[]
                {
                    HashMediaFileName(identifier),
                    HashMediaFileName(Messages.JJ() + identifier)
                })
                .ToHashSet(StringComparer.OrdinalIgnoreCase)))
            .ToArray();
        var result =
            new Dictionary<string, (OwnerCandidate, HarmonyAlitaOwnerMatchKind)>(
                StringComparer.Ordinal);
        var matchedCandidates = new HashSet<OwnerCandidate>();
        // Every directory without a direct match is tagged Md5Match even when its candidate list
        // is empty or has several entries; the Length == 1 filter below decides whether it counts.
        var directoryMatches = accessFiles
            .Select((string Path, OwnerCandidate[] Candidates, HarmonyAlitaOwnerMatchKind Kind) (path) =>
            {
                var uin = SanitizedUin(path);
                var direct = candidates
                    .Where(candidate => candidate.Identifiers.Contains(uin, StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                if (direct.Length == 0)
                    return (
                        path,
                        fingerprints
                            .Where(item => item.Hashes.Contains(uin))
                            .Select(item => item.Candidate)
                            .ToArray(),
                        HarmonyAlitaOwnerMatchKind.Md5Match);
                return (path, direct, HarmonyAlitaOwnerMatchKind.DirectMatch);
            })
            .ToArray();
        foreach (var kind in new[]
        {
            HarmonyAlitaOwnerMatchKind.DirectMatch,
            HarmonyAlitaOwnerMatchKind.Md5Match
        })
        {
            var matches = directoryMatches
                .Where(item => item.Kind == kind && item.Candidates.Length == 1)
                .GroupBy(item => item.Candidates[0]);
            foreach (var ownerMatch in matches)
            {
                if (
                    ownerMatch.Count() != 1
                    || !matchedCandidates.Add(ownerMatch.Key))
                    continue;
                result.Add(
                    ownerMatch.Single().Path,
                    (ownerMatch.Key, kind));
            }
        }

        var unmatchedDirectories = accessFiles
            .Where(path => !result.ContainsKey(path))
            .ToArray();
        var unmatchedCandidates = candidates
            .Where(candidate => !matchedCandidates.Contains(candidate))
            .ToArray();
        // Leftovers are paired by position only when the counts are equal. For example, two
        // unmatched directories and two unmatched candidates pair first with first and second with
        // second; three directories and two candidates leave all three unmatched. Directories are
        // in ordinal order and candidates in table-read order.
        if (unmatchedDirectories.Length == unmatchedCandidates.Length)
        {
            for (var index = 0; index < unmatchedDirectories.Length; index++)
                result.Add(
                    unmatchedDirectories[index],
                    (unmatchedCandidates[index], HarmonyAlitaOwnerMatchKind.OrderFallback));
        }

        return result;
    }

    /// <summary>
    /// The access directory sits inside the directory named after the account, so the account id is
    /// the name of its parent.
    /// </summary>
    private static string SanitizedUin(string path) =>
        Path.GetFileName(Path.GetDirectoryName(path))!;

    /// <summary>
    /// Depth-first walk with an explicit stack. A directory that contains the fixed account
    /// subfolder is yielded and not descended into. A directory with a specific name only has one
    /// fixed nested path checked and is not searched further. Any other directory has its children
    /// pushed in descending order, so they are popped and visited in ascending ordinal order. The
    /// root itself can be yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateUserDirectories(string root)
    {
        var pending = new Stack<string>();
        if (IsSafeDirectory(root))
            pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            if (IsSafeDirectory(Path.Combine(directory, Messages.Ban())))
            {
                yield return directory;
                continue;
            }

            if (Path.GetFileName(directory).Equals(Messages.bGc(), StringComparison.OrdinalIgnoreCase))
            {
                var nested = Path.Combine(directory, Messages.bIb());
                var candidate = Path.Combine(nested, Messages.aYX());
                if (IsSafeDirectory(nested)
                    && IsSafeDirectory(candidate)
                    && IsSafeDirectory(Path.Combine(candidate, Messages.Ban())))
                    yield return candidate;
                continue;
            }

            foreach (var child in EnumerateSafeDirectories(directory).OrderDescending(StringComparer.Ordinal))
                pending.Push(child);
        }
    }

    /// <summary>
    /// accessRoot is pushed last, so it is searched first. Only regular files that match the shard
    /// pattern and have a shard number from 0 to 15 are kept. The two subfolders used as media
    /// roots are not searched. The result is sorted by shard number and then by path.
    /// </summary>
    private static string[] EnumerateMessageShards(string root, string? storageRoot)
    {
        var shards = new List<string>();
        var pending = new Stack<string>();
        if (storageRoot is not null)
            pending.Push(storageRoot);
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            foreach (var file in Directory.EnumerateFiles(directory, Messages.Bat(), SafeEnumerationOptions))
            {
                var number = ShardNumber(file);
                if (number is >= 0 and <= 15 && HarmonyNextBackupExtractor.IsRegularFile(file))
                    shards.Add(file);
            }

            foreach (var child in EnumerateSafeDirectories(directory))
            {
                var name = Path.GetFileName(child);
                if (name != Messages.BaR() && name != Messages.Bar())
                    pending.Push(child);
            }
        }

        return shards
            .OrderBy(ShardNumber)
            .ThenBy(path => path, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Parses the part of the file stem after a fixed-length prefix. NumberStyles.None allows
    /// digits only, so a stem of the prefix followed by "7" gives 7, while one followed by "7a" or
    /// "-1" gives -1, which the shard filter rejects.
    /// </summary>
    private static int ShardNumber(string path) =>
        int.TryParse(
            Path.GetFileNameWithoutExtension(path).AsSpan(Messages.BaU().Length),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var number)
            ? number
            : -1;

    /// <summary>
    /// Builds one path from parts. Every intermediate directory must be a real directory, not a
    /// link, and the last part must be a regular file; otherwise null. Only that one path is
    /// checked.
    /// </summary>
    private static string? FirstExisting(string root, params string[] parts)
    {
        var current = root;
        foreach (var part in parts.SkipLast(1))
        {
            current = Path.Combine(current, part);
            if (!IsSafeDirectory(current))
                return null;
        }
        var candidate = Path.Combine(current, parts[^1]);
        return HarmonyNextBackupExtractor.IsRegularFile(candidate) ? candidate : null;
    }

    private static IEnumerable<string> EnumerateSafeDirectories(string path) =>
        IsSafeDirectory(path)
            ? Directory.EnumerateDirectories(path, "*", SafeEnumerationOptions)
            : Array.Empty<string>();

    /// <summary>
    /// Recursive listing with RecoveryUtilities.RecursiveOptions; a null or linked root gives no
    /// files.
    /// </summary>
    private static IEnumerable<string> EnumerateSafeFiles(string? root) =>
        root is not null && IsSafeDirectory(root)
            ? Directory.EnumerateFiles(root, "*", RecoveryUtilities.RecursiveOptions)
            : Array.Empty<string>();

    /// <summary>
    /// Only the directory itself is checked for a reparse point, not its ancestors.
    /// </summary>
    private static bool IsSafeDirectory(string path) =>
        Directory.Exists(path) &&
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    private static string? SafeDirectory(string path) =>
        IsSafeDirectory(path)
            ? path
            : null;

    /// <summary>
    /// Lowercase hex MD5 of the UTF-8 bytes, always 32 characters; for example "abc" gives
    /// 900150983cd24fb0d6963f7d28e17f72. Media folder and file names are compared against this
    /// form.
    /// </summary>
    private static string HashMediaFileName(string fileName) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(fileName))).ToLowerInvariant();

    /// <summary>
    /// A column whose value is the empty string counts as absent and the next column is tried; null
    /// when every listed column is empty.
    /// </summary>
    private static string? Text(TableRow row, params string[] columns)
    {
        foreach (var column in columns)
        {
            var value = row.GetString(column);
            if (value.Length > 0)
                return value;
        }

        return null;
    }

    /// <summary>
    /// Null when the column is missing or its value is not a byte array, for example when it was
    /// stored as text.
    /// </summary>
    private static byte[]? ColumnBytes(TableRow row, string column) =>
        row.GetColumnIndexes().TryGetValue(column, out var index) ? row.Values[index] as byte[] : null;


    /// <summary>
    /// Returns no rows unless the table has every required column, so a schema variant without them
    /// just yields nothing.
    /// </summary>
    private static List<TableRow> ReadRows(
    SqliteConnection connection,
    string table,
    CancellationToken cancellationToken,
    params string[] required)
    {
        var reader = new TableReader(connection, table);
        return reader.HasAllColumns(required)
            ? reader.SelectRows(connection, row => row, cancellationToken)
            : [];
    }

    /// <summary>
    /// Rows are read only when at least one of the listed identity columns exists.
    /// </summary>
    private static List<TableRow> ReadIdentityRows(
        SqliteConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        var reader = new TableReader(connection, table);
        return reader.FirstAvailableColumn(
            [
                Messages.BaV(),
                Messages.Bav(),
                Messages.BaW(),
                Messages.se(),
                Messages.IR(),
                Messages.Baw()
            ]) is null
            ? []
            : reader.SelectRows(connection, row => row, cancellationToken);
    }

    /// <summary>
    /// Three passes in a fixed order. The group table gives group ids, details and owners, where
    /// the first row per group wins. The member table adds members and can overwrite owners. The
    /// contact table comes last so that each contact can carry its group flag, owner and detail. If
    /// the order changes, contacts lose those fields.
    /// </summary>
    private static ContactsData ReadContacts(
        SqliteConnection connection,
        Dictionary<string, string> headImages,
        CancellationToken cancellationToken)
    {
        var groupDetails = new Dictionary<string, string>(StringComparer.Ordinal);
        var groupOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in ReadIdentityRows(connection, Messages.Bau(), cancellationToken))
        {
            var username = Text(row,
                Messages.BaV(),
                Messages.Bav(),
                Messages.BaW(),
                Messages.se(),
                Messages.IR(),
                Messages.Baw());
            if (username is null)
                continue;

            groups.Add(username);
            var detail = Text(row, Messages.BaX());
            if (detail is not null)
                groupDetails.TryAdd(username, detail);
            var owner = Text(row, Messages.atf(), Messages.Bax());
            if (owner is not null)
                groupOwners.TryAdd(username, owner);
        }

        var groupMembers = new List<HarmonyAlitaGroupMember>();
        foreach (var row in ReadIdentityRows(connection, Messages.BaY(), cancellationToken))
        {
            var group = Text(row,
                Messages.BaV(),
                Messages.Bav(),
                Messages.BaW(),
                Messages.se(),
                Messages.Baw(),
                Messages.IR());
            if (group is null)
                continue;

            var member = Text(row,
                Messages.Bay(),
                Messages.BaZ(),
                Messages.Baz(),
                Messages.BBA(),
                Messages.IR());
            // A member value equal to the group id is treated as no member, so the owner column
            // can stand in for it below.
            if (member == group)
                member = null;
            var owner = Text(row, Messages.atf(), Messages.Bax());
            // Owner values equal to either of two fixed markers are ignored; any other value
            // overwrites the owner from the group table, with the later row winning.
            if (owner is not null && owner != Messages.o() && owner != Messages.aw())
            {
                groupOwners[group] = owner;
                member ??= owner;
            }

            if (member is null)
                continue;

            // Role falls back to the owner text. If it equals one of three fixed markers, this
            // row's member becomes the group owner.
            var role = Text(row, Messages.BBa(), Messages.BBB()) ?? owner;
            if (role == Messages.aw()
                || string.Equals(role, Messages.atf(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, Messages.VZ(), StringComparison.OrdinalIgnoreCase))
                groupOwners[group] = member;
            groups.Add(group);
            groupMembers.Add(new HarmonyAlitaGroupMember(
                group,
                member,
                Text(row, Messages.sP(), Messages.sn()),
                false));
        }

        var contacts = new List<HarmonyAlitaContact>();
        foreach (var row in ReadRows(connection, Messages.fr(), cancellationToken,
                     Messages.IR()))
        {
            var username = row.GetString(Messages.IR());
            if (username.Length == 0)
                continue;

            // The profile column is parsed as protobuf; an absent blob gives an empty field list
            // and all derived values are null.
            var profile = QqProtobuf.Parse(ColumnBytes(row, Messages.BBb()) ?? []);
            // Field 2 is read only when it has wire type 0 (varint).
            long? gender = profile
                .Where(field => field.Number == 2 && field.WireType == 0)
                .Select(field => (long?)field.Varint)
                .FirstOrDefault();
            // Returns the first field with this number whose bytes are valid strict UTF-8; invalid
            // bytes fall through to the next such field.
            string? Profile(int number) => profile
                .Where(field => field.Number == number && field.Bytes is not null)
                .Select(field => DecodeUtf8(field.Bytes))
                .FirstOrDefault(value => value is not null);

            var avatarUrl = row.GetString(Messages.BBC());
            var headImageKey = row.GetString(Messages.BBc());
            contacts.Add(new HarmonyAlitaContact(
                username,
                Text(row, Messages.sn(), Messages.BBD()) ?? string.Empty,
                row.GetString(Messages.BBd()),
                row.GetString(Messages.BBE()),
                row.GetInt64(Messages.BBe()),
                row.GetInt64(Messages.BBF()),
                row.GetInt64(Messages.BBf()),
                row.GetInt64(Messages.BBG()),
                avatarUrl,
                row.GetString(Messages.BBg()),
                headImageKey,
                row.GetString(Messages.BBH()),
                gender,
                Profile(8),
                Profile(10),
                Profile(11),
                Profile(12),
                IsChatroom(username) ||
                    groups.Contains(username) ||
                    groupOwners.ContainsKey(username),
                groupOwners.GetValueOrDefault(username),
                groupDetails.GetValueOrDefault(username),
                FindHeadImage(headImages, username, headImageKey, avatarUrl)));
        }

        // IsOwner is set only after every row is read, so an owner found later still marks members
        // read earlier.
        return new ContactsData(
            contacts,
            groupMembers.Select(member => member with
            {
                IsOwner = groupOwners.GetValueOrDefault(member.GroupUsername) == member.MemberUsername
            }).ToList());
    }

    /// <summary>
    /// Compares the username against a fixed suffix, ignoring case.
    /// </summary>
    private static bool IsChatroom(string username) =>
        username.EndsWith(Messages.Ic(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a key to a head-image file. The key is the file stem with a six-character or
    /// three-character suffix removed; those lengths must match the two suffix strings. Files are
    /// visited in ordinal order. A file with the three-character suffix overwrites an existing key;
    /// any other file only fills a key that is still empty. Keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> ReadHeadImageCandidates(
        string? root,
        CancellationToken cancellationToken)
    {
        var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in EnumerateSafeFiles(root).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stem = Path.GetFileNameWithoutExtension(file);
            var key = stem.EndsWith(Messages.BBh(), StringComparison.OrdinalIgnoreCase)
                ? stem[..^6]
                : stem.EndsWith(Messages.BBI(), StringComparison.OrdinalIgnoreCase)
                    ? stem[..^3]
                    : stem;
            if (stem.EndsWith(Messages.BBI(), StringComparison.OrdinalIgnoreCase))
                candidates[key] = file;
            else
                candidates.TryAdd(key, file);
        }

        return candidates;
    }

    /// <summary>
    /// Tries keys in order: the stored head-image key, the last URL path segment without extension,
    /// the MD5 of the username, then the username. A trailing '/' is trimmed so the last real
    /// segment is used. A relative or malformed URL only drops that one key.
    /// </summary>
    private static string? FindHeadImage(
        Dictionary<string, string> headImages,
        string username,
        string headImageKey,
        string avatarUrl)
    {
        var urlStem = Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri)
            ? Path.GetFileNameWithoutExtension(uri.AbsolutePath.TrimEnd('/'))
            : null;
        foreach (var key in new[] { headImageKey, urlStem, HashMediaFileName(username), username })
        {
            if (!string.IsNullOrEmpty(key) && headImages.TryGetValue(key, out var path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Rows without a username are skipped. Any non-zero, non-null value in the flag column becomes
    /// true. MessageCount starts at 0 and is filled in by ReadAccount.
    /// </summary>
    private static List<HarmonyAlitaConversation> ReadConversations(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var conversations = new List<HarmonyAlitaConversation>();
        foreach (var row in ReadRows(connection, Messages.uu(), cancellationToken,
                     Messages.IR()))
        {
            var username = row.GetString(Messages.IR());
            if (username.Length == 0)
                continue;

            conversations.Add(new HarmonyAlitaConversation(
                username,
                row.GetInt64(Messages.yo()),
                row.GetInt64(Messages.BBi()),
                row.GetInt64(Messages.BBJ()) is not (null or 0),
                row.GetString(Messages.NT()),
                row.GetInt64(Messages.BBj()),
                row.GetInt64(Messages.BBK()),
                row.GetInt64(Messages.BBk()),
                row.GetString(Messages.BBL()),
                row.GetString(Messages.BBl()),
                0));
        }

        return conversations;
    }

    /// <summary>
    /// Lists table names with a query from resources and keeps names longer than two characters
    /// that start with a fixed prefix. Each table's talker is the name after its first two
    /// characters. The talker's MD5 is used to find attachments. A table without both required
    /// columns is skipped.
    /// </summary>
    private static List<HarmonyAlitaMessage> ReadMessages(
        SqliteConnection connection,
        string sourceDatabase,
        string sourcePath,
        MediaIndex media,
        CancellationToken cancellationToken)
    {
        // All table names are collected and the listing reader is disposed before any table is
        // queried.
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = Messages.BBM();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = reader.GetString(0);
                if (name.Length > 2 && name.StartsWith(Messages.BBm(), StringComparison.Ordinal))
                    tables.Add(name);
            }
        }

        var result = new List<HarmonyAlitaMessage>();
        foreach (var table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var talker = table[2..];
            var talkerHash = HashMediaFileName(talker);
            using var command = connection.CreateCommand();
            command.CommandText = Messages.acn()
                + table.Replace(Messages.nW(), Messages.nw())
                + Messages.nW();
            using var reader = command.ExecuteReader();
            var columns = Enumerable.Range(0, reader.FieldCount).ToDictionary(
                reader.GetName,
                index => index,
                StringComparer.OrdinalIgnoreCase);
            // Column names compare case-insensitively, so schema case differences do not hide
            // columns.
            if (!columns.ContainsKey(Messages.BBN()) || !columns.ContainsKey(Messages.BBn()))
                continue;

            // One array is reused for every row; each TableRow is used and the message built before
            // the next GetValues overwrites it.
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                reader.GetValues(values);
                var row = new TableRow(columns, values);
                var serverId = row.GetInt64(Messages.BBO());
                var type = row.GetInt64(Messages.axb());
                // Content is taken as text, or as a blob decoded with strict UTF-8, or as an empty
                // string if neither works.
                var content = Text(row, Messages.BBn())
                    ?? DecodeUtf8(ColumnBytes(row, Messages.BBn()) ?? [])
                    ?? string.Empty;
                var isSender = row.GetInt64(Messages.BBo());
                // Attachments are linked only through the media index; messages without a positive
                // server id get no paths.
                var (imagePath, thumbPath) = media.Lookup(talkerHash, serverId, type);
                var extra = Text(row, Messages.BBr())
                    ?? DecodeUtf8(ColumnBytes(row, Messages.BBr()) ?? [])
                    ?? string.Empty;

                result.Add(new HarmonyAlitaMessage(
                    talker,
                    row.GetInt64(Messages.BBN()),
                    serverId,
                    row.GetInt64(Messages.axa()),
                    row.GetInt64(Messages.BBP()),
                    row.GetInt64(Messages.BBp()),
                    type,
                    row.GetInt64(Messages.BBQ()),
                    row.GetInt64(Messages.BBq()),
                    isSender,
                    row.GetInt64(Messages.BBR()),
                    extra,
                    content,
                    IsChatroom(talker) && isSender == 0 ? ParseGroupSender(content) : null,
                    imagePath,
                    thumbPath,
                    sourceDatabase)
                {
                    SourcePath = sourcePath
                });
            }
        }

        return result;
    }

    /// <summary>
    /// The first occurrence of one separator is tried, then the other. The text before it must be 1
    /// to 128 ASCII letters, digits or '-', '.', '@', '_'; otherwise null. A separator at position
    /// 0 gives an empty prefix and also null.
    /// </summary>
    private static string? ParseGroupSender(string content)
    {
        var separator = content.IndexOf(Messages.IZ(), StringComparison.Ordinal);
        if (separator < 0)
            separator = content.IndexOf(Messages.BBS(), StringComparison.Ordinal);
        if (separator <= 0 ||
            separator > 128 ||
            !content[..separator].All(character =>
                char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '@' or '_'))
            return null;
        return content[..separator];
    }

    /// <summary>
    /// The scan is limited to 4096 pages and 4096 records per shard. A failed or budget-cut scan
    /// adds one failure line, but whatever candidates the report holds are still added, each tagged
    /// with the shard's source path.
    /// </summary>
    private static void AddDeletedCandidates(
        string path,
        string fileName,
        string sourcePath,
        List<HarmonyAlitaDeletedCandidate> output,
        List<string> failures,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var report = SqliteDeletedRecordScanner.Scan(path, new SqliteDeletedRecordOptions
        {
            MaxPages = 4096,
            MaxRecords = 4096
        });
        if (!report.Succeeded || report.TruncatedByBudget)
            failures.Add(
                fileName + (report.Succeeded ? " 删除候选诊断已达扫描上限" : " 删除候选诊断失败"));

        foreach (var candidate in report.Candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.Add(new HarmonyAlitaDeletedCandidate(
                fileName,
                candidate.TableName,
                candidate.PageNumber,
                candidate.OffsetInPage,
                candidate.RecordSha256,
                candidate.Preview)
            {
                SourcePath = sourcePath
            });
        }
    }


    /// <summary>
    /// The XML comes from the blob column or, if that column holds text, from its UTF-8 bytes. The
    /// recorded size is always the full byte length, even though inspection stops at the limit.
    /// </summary>
    private static List<HarmonyAlitaSnsPost> ReadSnsPosts(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var posts = new List<HarmonyAlitaSnsPost>();
        foreach (var row in ReadRows(connection, Messages.BBt(), cancellationToken,
                     Messages.BBU()))
        {
            var xmlBytes = ColumnBytes(row, Messages.BBu()) ??
                           Encoding.UTF8.GetBytes(row.GetString(Messages.BBu()));
            var (author, xmlCreateTime) = InspectSnsXml(xmlBytes);
            // The row's create time wins; the value parsed from the XML is used only when the
            // column is null.
            var createTime = row.GetInt64(Messages.Sw());
            posts.Add(new HarmonyAlitaSnsPost(
                row.GetInt64(Messages.BBU()),
                row.GetString(Messages.BBA()),
                row.GetInt64(Messages.BBV()),
                row.GetInt64(Messages.yo()),
                createTime ?? xmlCreateTime,
                author,
                xmlBytes.Length));
        }

        return posts;
    }

    /// <summary>
    /// Decodes at most the first XmlInspectLimit bytes leniently, so invalid bytes become
    /// replacement characters here. The author comes from the first parsed fragment with the author
    /// name and readable text; the time comes from the first fragment with the time name that
    /// parses as digits only. Later matches never replace either value.
    /// </summary>
    private static (string? Author, long? CreateTime) InspectSnsXml(byte[] xml)
    {
        var data = xml.AsSpan(0, Math.Min(xml.Length, XmlInspectLimit));
        var text = Encoding.UTF8.GetString(data);
        string? author = null;
        long? createTime = null;
        foreach (Match match in XmlFragmentPattern.Matches(text))
        {
            try
            {
                var element = XElement.Parse(match.Value, LoadOptions.PreserveWhitespace);
                if (element.Name.LocalName == Messages.BBv()
                    && RecoveryUtilities.IsReadableText(element.Value)
                    && author is null)
                    author = element.Value;
                if (element.Name.LocalName == Messages.BBW()
                    && long.TryParse(
                        element.Value,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var value))
                    createTime ??= value;
            }
            catch (XmlException)
            {
            }
        }

        // Fallback when no author element was found: scan the raw bytes for runs of printable
        // bytes.
        if (author is null)
        {
            var start = 0;
            for (var index = 0; index <= data.Length; index++)
            {
                // Bytes of 32 or more count as printable, as do tab, LF and CR, so multi-byte
                // UTF-8 sequences stay inside one run. The extra iteration at index == data.Length
                // closes the final run.
                var printable = index != data.Length
                    && (data[index] >= 32 || data[index] is 9 or 10 or 13);
                if (printable)
                    continue;

                // Runs shorter than four bytes are ignored. Among the rest, the longest run that
                // decodes strictly, is readable, contains a letter and has no angle brackets wins.
                // For example, bytes "ab\0hello world\0" skip "ab" and choose "hello world".
                if (index - start >= 4)
                {
                    var candidate = DecodeUtf8(data[start..index])?.Trim();
                    if (candidate is not null
                        && RecoveryUtilities.IsReadableText(candidate)
                        && candidate.Any(char.IsLetter)
                        && !candidate.Contains('<')
                        && !candidate.Contains('>')
                        && (author is null || candidate.Length > author.Length))
                        author = candidate;
                }

                start = index + 1;
            }
        }

        return (author, createTime);
    }

    /// <summary>
    /// Null when the bytes are not valid UTF-8, so callers can fall back with ??.
    /// </summary>
    private static string? DecodeUtf8(ReadOnlySpan<byte> bytes)
    {
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Indexes every file under both media roots in ordinal order. The kind is the first path
    /// segment that names a media kind, or a default name. The talker hash comes from the name
    /// pattern or from a 32-hex folder just below the kind folder, but never from the file name
    /// itself. The size is taken from the resolved file.
    /// </summary>
    private static MediaIndex EnumerateMedia(
        HarmonyAlitaAccount account,
        CancellationToken cancellationToken)
    {
        var index = new MediaIndex();
        foreach (var root in new[] { account.MediaRoot, account.MediaV2Root }
            .OfType<string>())
        {
            var files = EnumerateSafeFiles(root).Order(StringComparer.Ordinal).ToArray();
            // The full file set is passed to ResolveLinkedFile so that a link file can be resolved
            // to another file from the same listing.
            var fileSet = files.ToHashSet(StringComparer.Ordinal);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parts = Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar);
                var name = Path.GetFileNameWithoutExtension(file);
                var match = MediaFilePattern.Match(name);
                var kindIndex = Array.FindIndex(parts, IsMediaKind);
                var kind = kindIndex >= 0 ? parts[kindIndex] : Messages.BaR();
                var talkerHash = match.Groups[Messages.BBw()].Success
                    ? match.Groups[Messages.BBw()].Value
                    : kindIndex >= 0
                        && kindIndex + 1 < parts.Length - 1
                        && IsMd5Hex(parts[kindIndex + 1])
                        ? parts[kindIndex + 1]
                        : null;
                var serverId = match.Success ? match.Groups[Messages.St()].Value : null;
                var suffix = match.Groups[Messages.BBX()].Success
                    ? match.Groups[Messages.BBX()].Value.ToLowerInvariant()
                    : null;
                string? resolved = file;
                // Files with one fixed extension are resolved through ResolveLinkedFile. When that
                // returns null the entry keeps its own path and is listed but not indexed by
                // server id, so messages never link to it.
                if (Path.GetExtension(file).Equals(Messages.BBx(), StringComparison.OrdinalIgnoreCase))
                    resolved = ResolveLinkedFile(root, file, parts, kindIndex, fileSet);
                var filePath = resolved ?? file;
                index.Add(
                    new HarmonyAlitaMediaEntry(
                        filePath,
                        name,
                        kind,
                        new FileInfo(filePath).Length,
                        talkerHash,
                        serverId,
                        suffix),
                    resolved is not null);
            }
        }

        return index;
    }

    private static bool IsMediaKind(string part) =>
        part == Messages.Bei() || part == Messages.BFj() || part == Messages.Bz();

    private static bool IsMd5Hex(string value) =>
        value.Length == 32 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Uin, Username and Alias are the strong identifiers used to decide whether two rows are the
    /// same person. Mobile is added only for matching directory names. Because this is a record,
    /// equality is by value, which matters for the HashSet and GroupBy in
    /// MatchAccessFilesWithConfigurations.
    /// </summary>
    private sealed record OwnerCandidate(
        string? Uin,
        string? Username,
        string? Nickname,
        string? Mobile,
        string? Alias,
        string? Email,
        string? AvatarUrl)
    {
        private IEnumerable<string> StrongIdentifiers =>
            new[] { Uin, Username, Alias }.OfType<string>();

        public IEnumerable<string> Identifiers =>
            StrongIdentifiers.Concat(new[] { Mobile }.OfType<string>());

        /// <summary>
        /// Two rows are the same owner when they share a strong identifier, ignoring case, and
        /// their Username and Alias do not differ where both are set. For example, Uin "1" with no
        /// Username and Uin "1" with Username "u" match; the same Uin with Usernames "u" and "v" do
        /// not.
        /// </summary>
        public bool IsSameOwner(OwnerCandidate other) =>
            !Conflicts(Username, other.Username)
            && !Conflicts(Alias, other.Alias)
            && StrongIdentifiers
                .Intersect(other.StrongIdentifiers, StringComparer.OrdinalIgnoreCase)
                .Any();

        private static bool Conflicts(string? left, string? right) =>
            left is not null && right is not null && !left.Equals(right, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Field by field, this record's value is kept and the other only fills nulls.
        /// </summary>
        public OwnerCandidate Merge(OwnerCandidate other) => new(
            Uin ?? other.Uin,
            Username ?? other.Username,
            Nickname ?? other.Nickname,
            Mobile ?? other.Mobile,
            Alias ?? other.Alias,
            Email ?? other.Email,
            AvatarUrl ?? other.AvatarUrl);
    }

    /// <summary>
    /// Holds every media entry for listing, plus an index from server id text to resolved entries
    /// for linking. Lookups that end in a tie are remembered, and their count is FailureCount.
    /// </summary>
    private sealed class MediaIndex
    {
        private readonly Dictionary<string, List<HarmonyAlitaMediaEntry>> serverIds =
            new(StringComparer.Ordinal);
        /// <summary>
        /// A set, so repeated lookups of the same talker, server id, kind and thumbnail flag count
        /// as one failure.
        /// </summary>
        private readonly HashSet<(string TalkerHash, long ServerId, string? Kind, bool Thumbnail)> ambiguous = [];
        private readonly List<HarmonyAlitaMediaEntry> entries = [];

        public List<HarmonyAlitaMediaEntry> Entries => entries;

        public int FailureCount => ambiguous.Count;

        /// <summary>
        /// Only resolved entries with a server id go into the index; others appear in Entries
        /// alone.
        /// </summary>
        public void Add(HarmonyAlitaMediaEntry entry, bool indexed)
        {
            entries.Add(entry);
            if (!indexed || entry.SvrId is not { } serverId)
                return;

            if (!serverIds.TryGetValue(serverId, out var matches))
                serverIds.Add(serverId, matches = []);
            matches.Add(entry);
        }

        public (string? ImagePath, string? ThumbPath) Lookup(
            string talkerHash,
            long? serverId,
            long? type)
        {
            // Null or non-positive ids never match. The key is the invariant decimal text, so a
            // file name with leading zeros in its id is never found.
            if (serverId is not > 0
                || !serverIds.TryGetValue(
                    serverId.Value.ToString(CultureInfo.InvariantCulture),
                    out var matches))
                return (null, null);

            // Message types 3, 34, 43 and 62 select a media kind; any other type accepts entries
            // of every kind.
            var kind = type switch
            {
                3 => Messages.Bei(),
                34 => Messages.BFj(),
                43 or 62 => Messages.Bz(),
                _ => null
            };
            // Entries must have no talker hash or the same hash, and must have the wanted kind or
            // the default kind. Entries that carry a talker hash are then preferred over those
            // without one, and the exact kind is preferred over the default kind.
            var candidates = matches
                .Where(entry =>
                    (entry.TalkerHash is null
                        || entry.TalkerHash.Equals(talkerHash, StringComparison.OrdinalIgnoreCase))
                    && (kind is null || entry.Kind == kind || entry.Kind == Messages.BaR()))
                .ToArray();
            if (candidates.Any(entry => entry.TalkerHash is not null))
                candidates = candidates.Where(entry => entry.TalkerHash is not null).ToArray();
            if (kind is not null && candidates.Any(entry => entry.Kind == kind))
                candidates = candidates.Where(entry => entry.Kind == kind).ToArray();

            return (
                Pick(candidates, talkerHash, serverId.Value, kind, thumbnail: false),
                Pick(candidates, talkerHash, serverId.Value, kind, thumbnail: true));
        }

        /// <summary>
        /// Only considers thumbnails or only non-thumbnails, depending on the flag, with two
        /// suffixes marking thumbnails. The lowest suffix rank wins. Two different files at the
        /// best rank make the lookup ambiguous: it is recorded and null is returned. For example,
        /// ranks 1 and 1 give null, while ranks 1, 1 and 0 return the rank-0 file because a better
        /// rank clears the tie.
        /// </summary>
        private string? Pick(
            HarmonyAlitaMediaEntry[] candidates,
            string talkerHash,
            long serverId,
            string? kind,
            bool thumbnail)
        {
            string? best = null;
            var bestRank = int.MaxValue;
            var tie = false;
            foreach (var entry in candidates)
            {
                var suffix = entry.Suffix;
                // Thumbnail suffixes also appear in the rank table, so the best thumbnail and the
                // best full image are ranked on the same scale.
                var isThumbnail = suffix == Messages.bpd() || suffix == Messages.YQ();
                if (isThumbnail != thumbnail)
                    continue;

                var rank = suffix == Messages.bQu() || suffix == Messages.YQ() ? 0
                    : suffix == Messages.bQV() || suffix == Messages.bpd() ? 1
                    : suffix == Messages.bQv() ? 2
                    : suffix == Messages.aBg() ? 3
                    : 4;
                if (rank < bestRank)
                {
                    bestRank = rank;
                    best = entry.FilePath;
                    tie = false;
                }
                else if (rank == bestRank && entry.FilePath != best)
                {
                    tie = true;
                }
            }

            if (tie)
            {
                ambiguous.Add((talkerHash, serverId, kind, thumbnail));
                return null;
            }

            return best;
        }
    }

    /// <summary>
    /// Carries the contacts and the finished group members out of ReadContacts together, so one
    /// RunReader call yields both.
    /// </summary>
    private sealed record ContactsData(
        List<HarmonyAlitaContact> Contacts,
        List<HarmonyAlitaGroupMember> GroupMembers);

}
