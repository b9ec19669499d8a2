/*
 * Turns already-loaded message, contact and favorite rows, plus optional native search rows, into
 * UnifiedSearchDocument objects keyed by (domain, canonical key), and tallies what was accepted,
 * merged, rejected or in conflict in a CanonicalSearchDocumentBuildResult. Build runs canonical
 * messages, then contacts, then favorites, then the native message, contact and favorite search
 * results, all against one shared dictionary. Because of that order, native Message, Contact and
 * Favorite rows can only add text to a document that a canonical pass has already placed. For a
 * repeated key, a duplicate whose every field matches counts as merged, while a differing one
 * keeps the first document and records a conflict plus a rejection. RebuildSearchIndexAsync sends
 * the offline store's canonical messages and contacts through Build and passes the documents to
 * the search store. AppendCanonicalDocuments reopens a finished result to add more documents under
 * the same rules.
 */
using System.Globalization;
using System.Text;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 将既有 favorite 记录和 contact/message 搜索结果映射为与当前 wx_id 绑定的
/// 统一搜索文档。索引层不做解密，只消费已提供的源数据。
/// </summary>
public sealed class CanonicalSearchDocumentBuilder
{
    /// <summary>
    /// Reason strings stored with rejections and conflicts; each one names the check that turned a
    /// row away.
    /// </summary>
    public const string MessageSourceIdentityMissing = "message_source_identity_missing";
    public const string ContactUsernameMissing = "contact_username_missing";
    public const string FavoriteSourceIdentityMissing = "favorite_source_identity_missing";
    public const string CanonicalFavoriteUnavailable = "canonical_favorite_unavailable";
    public const string RawSearchRowUnavailable = "raw_search_row_unavailable";
    public const string RawCanonicalTargetMissing = "raw_canonical_target_missing";
    public const string RawCanonicalKeyMissing = "raw_canonical_key_missing";
    public const string CanonicalPayloadConflict = "canonical_payload_conflict";
    public const string RawPayloadConflict = "raw_payload_conflict";
    public const string UnsupportedRawDomain = "unsupported_raw_domain";

    /// <summary>
    /// Every contact document gets this fixed path and table, because ContactInfo carries no source
    /// location; contacts therefore share identical source fields and differ only in key and text.
    /// </summary>
    private const string DesktopUnifiedSearchWcdbContactTable = "contact/contact.db";
    private const string DesktopUnifiedSearchContactDomainTable = "contact";

    /// <summary>
    /// Reads canonical messages and then contacts from the offline store, one after the other, and
    /// replaces the index for wxId with the built documents. The rejection and conflict counts in
    /// the build result are not returned; only the store's rebuild result is.
    /// </summary>
    internal static async Task<UnifiedSearchRebuildResult>
        RebuildSearchIndexAsync(
            IUnifiedSearchStore store, string wxId, OfflineDataStore dataStore)
    {
        IReadOnlyList<MessageInfo> messages =
            await dataStore.GetCanonicalMessagesForSearchAsync().ConfigureAwait(false);
        IReadOnlyList<ContactInfo> contacts =
            await dataStore.GetCanonicalContactsForSearchAsync().ConfigureAwait(false);
        // Only the two canonical lists are passed, so favorites and native search results play no
        // part in this rebuild.
        CanonicalSearchDocumentBuildResult built =
            Build(messages, contacts);
        return await store.RebuildAsync(wxId, built.Documents).ConfigureAwait(false);
    }

    /// <summary>
    /// 消费规范化的消息、联系人与收藏结果，以及可选的原生搜索结果，
    /// 按 (domain, canonical_key) 去重后生成统一搜索文档。
    /// </summary>
    public static CanonicalSearchDocumentBuildResult Build(
        IEnumerable<MessageInfo> messages,
        IEnumerable<ContactInfo> contacts,
        FavoriteImportResult? favorites = null,
        MessageSearchImportResult? messageSearch = null,
        ContactSearchImportResult? contactSearch = null,
        FavoriteSearchImportResult? favoriteSearch = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(contacts);

        // The inputs are materialized once so their counts can be recorded before the loops, and
        // so a lazy sequence is not enumerated twice.
        var materializedMessages = messages.ToList();
        var materializedContacts = contacts.ToList();
        var result = new CanonicalSearchDocumentBuildResult();
        var documents = new
            Dictionary<(UnifiedSearchDomain Domain, string CanonicalKey),
            UnifiedSearchDocument>();

        // The count covers every element, including null or rejected ones, so accepted plus merged
        // plus rejected adds up to this figure.
        result.AddCanonicalRows(
            UnifiedSearchDomain.Message,
            materializedMessages.Count);
        foreach (var message in materializedMessages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null element and a message without a source identity both end up under the same
            // reason, with no key, since neither yields a key.
            if (message is null ||
                !TryCreateMessageDocument(message, out var document))
            {
                result.AddRejection(
                    UnifiedSearchDomain.Message,
                    ImportSkipCodes.ParseFailed,
                    null,
                    MessageSourceIdentityMissing,
                    1);
                continue;
            }

            // TryCreateMessageDocument returned true here, so the out value is non-null.
            AddNormalizedDocument(documents, document!, result);
        }

        result.AddCanonicalRows(
            UnifiedSearchDomain.Contact,
            materializedContacts.Count);
        foreach (var contact in materializedContacts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Contacts without a usable username are rejected one by one in the same way as
            // messages, under ContactUsernameMissing.
            if (contact is null ||
                !TryCreateContactDocument(contact, out var document))
            {
                result.AddRejection(
                    UnifiedSearchDomain.Contact,
                    ImportSkipCodes.ParseFailed,
                    null,
                    ContactUsernameMissing,
                    1);
                continue;
            }

            AddNormalizedDocument(documents, document!, result);
        }

        // Canonical favorites must land before the native passes, because native Message, Contact
        // and Favorite rows are merged only into documents that already exist in the dictionary.
        BuildFavorite(favorites, documents, result, cancellationToken);
        BuildMessageSearch(messageSearch, documents, result, cancellationToken);
        BuildContactSearch(contactSearch, documents, result, cancellationToken);
        BuildFavoriteSearch(favoriteSearch, documents, result, cancellationToken);

        // The dictionary values become the result's document set, so each (domain, key) pair
        // appears once.
        result.SetUniqueDocuments(documents.Values);
        return result;
    }

    /// <summary>
    /// 将附加规范文档合并到同一份构建结果中，以复用 (domain, canonical_key) 去重。
    /// </summary>
    public static void AppendCanonicalDocuments(
        CanonicalSearchDocumentBuildResult result,
        IEnumerable<UnifiedSearchDocument> sourceDocuments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(sourceDocuments);

        // The existing documents are cloned into a fresh dictionary, so the rebuilt set holds new
        // instances rather than the ones already exposed through result.Documents.
        var documents = result.Documents.ToDictionary(
            static document => (document.Domain, document.CanonicalKey),
            static document => CloneDocument(document));
        foreach (UnifiedSearchDocument? document in sourceDocuments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null entry has no domain of its own, so it is counted and rejected under Message.
            UnifiedSearchDomain domain = document?.Domain ??
                UnifiedSearchDomain.Message;
            result.AddCanonicalRows(domain, 1);
            // An appended document must already carry a key and a full source identity; unlike the
            // canonical builders, nothing here derives them.
            if (document is null ||
                string.IsNullOrWhiteSpace(document.CanonicalKey) ||
                string.IsNullOrWhiteSpace(
                    document.SourceDatabaseRole) ||
                string.IsNullOrWhiteSpace(
                    document.SourceDatabasePath) ||
                string.IsNullOrWhiteSpace(document.SourceTable))
            {
                result.AddRejection(
                    domain,
                    ImportSkipCodes.ParseFailed,
                    document?.CanonicalKey,
                    RawCanonicalKeyMissing,
                    1);
                continue;
            }

            // The incoming document is cloned so the caller's object is never stored in, or shared
            // with, the result.
            AddNormalizedDocument(
                documents,
                CloneDocument(document),
                result);
        }

        result.SetUniqueDocuments(documents.Values);
    }

    /// <summary>
    /// Indexes the canonical favorite import: counts its rows, joins parts and tag names to each
    /// favorite by local id, and records any import error as an input issue after the rows are
    /// processed, so a partial import is still indexed.
    /// </summary>
    private static void BuildFavorite(
        FavoriteImportResult? favorites,
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        CanonicalSearchDocumentBuildResult result,
        CancellationToken cancellationToken)
    {
        if (favorites is null)
        {
            return;
        }

        // The raw count is lifted to at least the number of parsed favorites. For example,
        // RawFavoriteRows 10 with 12 favorites gives 12 and flags RawRowCountConflict.
        // RawFavoriteRows 10 with 7 favorites gives 10, and 3 rows are later rejected as
        // unavailable.
        int rawCount = Math.Max(
            favorites.RawFavoriteRows,
            favorites.Favorites.Count);
        result.AddCanonicalRows(UnifiedSearchDomain.Favorite, rawCount);
        if (rawCount != favorites.RawFavoriteRows)
        {
            result.AddInputIssue(FavoriteSearchImportCodes.RawRowCountConflict);
        }
        // This is never negative, because rawCount is at least Favorites.Count. A zero count is
        // still passed to AddRejection.
        int missingCanonicalRows = rawCount - favorites.Favorites.Count;
        result.AddRejection(
            UnifiedSearchDomain.Favorite,
            ImportSkipCodes.ParseFailed,
            null,
            CanonicalFavoriteUnavailable,
            missingCanonicalRows);

        // Parts are grouped per favorite so each lookup below is a single dictionary hit; a
        // favorite with no parts gets an empty array.
        var parts = favorites.Parts
            .GroupBy(static part => part.FavoriteLocalId)
            .ToDictionary(
                static group => group.Key,
                static group => group.ToArray());
        // Tags with blank names are dropped first, so a local id maps to its first non-blank name.
        var tagNames = favorites.Tags
            .Where(static tag => !string.IsNullOrWhiteSpace(tag.Name))
            .GroupBy(static tag => tag.LocalId)
            .ToDictionary(
                static group => group.Key,
                static group => group.First().Name);
        // Bindings to unknown or blank-named tags are skipped, and a tag name bound twice to the
        // same favorite is kept once.
        var bindings = favorites.TagBindings
            .Where(binding => tagNames.ContainsKey(binding.TagLocalId))
            .GroupBy(static binding => binding.FavoriteLocalId)
            .ToDictionary(
                static group => group.Key,
                group => group
                    .Select(binding => tagNames[binding.TagLocalId])
                    .Distinct(StringComparer.Ordinal)
                    .ToArray());

        foreach (FavoriteRecord favorite in favorites.Favorites)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryCreateFavoriteDocument(
                    favorite,
                    parts.GetValueOrDefault(
                        favorite.LocalId,
                        Array.Empty<FavoritePartRecord>()),
                    bindings.GetValueOrDefault(
                        favorite.LocalId,
                        Array.Empty<string>()),
                    out UnifiedSearchDocument? document))
            {
                // The rejection carries "favorite:<LocalId>", the same shape as a favorite's
                // canonical key, so the skipped row can still be traced.
                string identitySuffix = "favorite:" +
                    favorite.LocalId.ToString(CultureInfo.InvariantCulture);
                result.AddRejection(
                    UnifiedSearchDomain.Favorite,
                    ImportSkipCodes.ParseFailed,
                    identitySuffix,
                    FavoriteSourceIdentityMissing,
                    1);
                continue;
            }

            AddNormalizedDocument(documents, document!, result);
        }

        if (!string.IsNullOrWhiteSpace(favorites.ErrorReason))
        {
            result.AddInputIssue("favorite_import_failure:" + favorites.ErrorReason);
        }
    }

    /// <summary>
    /// Merges native message search rows into existing canonical message documents, then notes an
    /// unavailable source. When no error text is given, the issue ends in "unknown".
    /// </summary>
    private static void BuildMessageSearch(
        MessageSearchImportResult? search,
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        CanonicalSearchDocumentBuildResult result,
        CancellationToken cancellationToken)
    {
        if (search is null)
        {
            return;
        }

        AddNativeDomain(
            UnifiedSearchDomain.Message,
            search.RawRows,
            search.Documents,
            documents,
            result,
            cancellationToken);

        if (!search.SourceAvailable ||
            !string.IsNullOrWhiteSpace(search.SourceError))
        {
            result.AddInputIssue(
                "message_search_source_unavailable:" +
                (string.IsNullOrWhiteSpace(search.SourceError)
                    ? "unknown"
                    : search.SourceError));
        }
    }

    /// <summary>
    /// Contact search results mix several domains, so each known domain is fed to AddNativeDomain
    /// with its own raw row count. Contact rows can only enrich canonical contacts, while chatroom
    /// member and WaContact rows become documents themselves.
    /// </summary>
    private static void BuildContactSearch(
        ContactSearchImportResult? search,
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        CanonicalSearchDocumentBuildResult result,
        CancellationToken cancellationToken)
    {
        if (search is null)
        {
            return;
        }

        AddNativeDomain(
            UnifiedSearchDomain.Contact,
            search.RawContactRows,
            search.Documents.Where(static document =>
                document.Domain == UnifiedSearchDomain.Contact),
            documents,
            result,
            cancellationToken);
        AddNativeDomain(
            UnifiedSearchDomain.ChatroomMember,
            search.RawChatroomMemberRows,
            search.Documents.Where(static document =>
                document.Domain == UnifiedSearchDomain.ChatroomMember),
            documents,
            result,
            cancellationToken);
        AddNativeDomain(
            UnifiedSearchDomain.WaContact,
            search.RawWaContactRows,
            search.Documents.Where(static document =>
                document.Domain == UnifiedSearchDomain.WaContact),
            documents,
            result,
            cancellationToken);

        // Documents in any other domain raise an input issue per domain. Their own count is used
        // as the raw count, so no row counts as missing. Message or Favorite documents found here
        // are still merged into canonical targets, and every other domain is rejected inside
        // AddNativeDomain.
        IEnumerable<IGrouping<UnifiedSearchDomain, UnifiedSearchDocument>> groups =
            search.Documents.Where(static document =>
                    document.Domain != UnifiedSearchDomain.Contact &&
                    document.Domain != UnifiedSearchDomain.ChatroomMember &&
                    document.Domain != UnifiedSearchDomain.WaContact)
                .GroupBy(static document => document.Domain);
        foreach (IGrouping<UnifiedSearchDomain, UnifiedSearchDocument> group in groups)
        {
            result.AddInputIssue(
                "contact_search_unsupported_raw_domain:" + group.Key);
            AddNativeDomain(
                group.Key,
                group.Count(),
                group,
                documents,
                result,
                cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(search.ErrorReason))
        {
            result.AddInputIssue("contact_search_failure:" + search.ErrorReason);
        }
    }

    /// <summary>
    /// Merges native favorite search rows into the favorite documents built by BuildFavorite, which
    /// must run first, and records any import error.
    /// </summary>
    private static void BuildFavoriteSearch(
        FavoriteSearchImportResult? search,
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        CanonicalSearchDocumentBuildResult result,
        CancellationToken cancellationToken)
    {
        if (search is null)
        {
            return;
        }

        AddNativeDomain(
            UnifiedSearchDomain.Favorite,
            search.RawRows,
            search.Documents,
            documents,
            result,
            cancellationToken);

        if (!string.IsNullOrWhiteSpace(search.ErrorReason))
        {
            result.AddInputIssue("favorite_search_failure:" + search.ErrorReason);
        }
    }

    /// <summary>
    /// 原生 rawRows 是扫描候选数。没有生成文档的候选计为缺失；
    /// 已有规范目标的消息、联系人与收藏只合并文本内容。
    /// </summary>
    private static void AddNativeDomain(
        UnifiedSearchDomain domain,
        int rawRows,
        IEnumerable<UnifiedSearchDocument> documentsToAdd,
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        CanonicalSearchDocumentBuildResult result,
        CancellationToken cancellationToken)
    {
        var materialized = documentsToAdd.ToList();
        // rawRows is raised to at least the number of documents supplied. For example, rawRows 5
        // with 7 documents gives 7 and a "<domain>:raw_row_count_normalized" issue. rawRows 5 with
        // 3 documents leaves 5, and the 2 missing rows are rejected as RawSearchRowUnavailable.
        int normalizedRawRows = Math.Max(rawRows, materialized.Count);
        result.AddRawRows(domain, normalizedRawRows);
        if (normalizedRawRows != rawRows)
        {
            result.AddInputIssue(
                (domain + ":raw_row_count_normalized"));
        }

        int missingDocuments = normalizedRawRows - materialized.Count;
        result.AddRejection(
            domain,
            ImportSkipCodes.DraftFailed,
            null,
            RawSearchRowUnavailable,
            missingDocuments);

        foreach (UnifiedSearchDocument document in materialized)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A document whose domain differs from the domain being processed is rejected rather
            // than filed elsewhere, so message search cannot add contact documents, for example.
            if (document is null ||
                document.Domain != domain ||
                string.IsNullOrWhiteSpace(document.CanonicalKey))
            {
                result.AddRejection(
                    domain,
                    ImportSkipCodes.DraftFailed,
                    document?.CanonicalKey,
                    RawCanonicalKeyMissing,
                    1);
                continue;
            }

            (UnifiedSearchDomain Domain, string CanonicalKey) key =
                (document.Domain, document.CanonicalKey);
            // No canonical pass produces these two domains, so a native row becomes a document
            // itself, cloned. An exact duplicate counts as merged; a differing one is a conflict
            // under DraftFailed.
            if (domain is UnifiedSearchDomain.ChatroomMember or
                UnifiedSearchDomain.WaContact)
            {
                if (!documents.TryGetValue(key, out UnifiedSearchDocument? target))
                {
                    documents.Add(key, CloneDocument(document));
                }
                else if (HasSameSource(target, document))
                {
                    result.IncrementMergedRows(domain);
                }
                else
                {
                    AddConflict(
                        target,
                        document,
                        ImportSkipCodes.DraftFailed,
                        RawPayloadConflict,
                        result);
                }
                continue;
            }

            // Within this method only Message, Contact and Favorite can merge; any other domain
            // ends here.
            if (domain is not UnifiedSearchDomain.Message and
                not UnifiedSearchDomain.Contact and
                not UnifiedSearchDomain.Favorite)
            {
                result.AddRejection(
                    domain,
                    ImportSkipCodes.DraftFailed,
                    document.CanonicalKey,
                    UnsupportedRawDomain,
                    1);
                continue;
            }

            // A native row for a canonical domain never creates a document. Without a matching
            // canonical key it is rejected as RawCanonicalTargetMissing.
            if (!documents.TryGetValue(
                    key,
                    out UnifiedSearchDocument? canonicalTarget))
            {
                result.AddRejection(
                    domain,
                    ImportSkipCodes.DraftFailed,
                    document.CanonicalKey,
                    RawCanonicalTargetMissing,
                    1);
                continue;
            }

            // The target is changed in place inside the dictionary, so later HasSameSource checks
            // against this key see the merged text.
            MergePayload(canonicalTarget, document);
            result.IncrementMergedRows(domain);
        }
    }

    /// <summary>
    /// The first document for a key wins and is stored as given, without a clone. Callers pass
    /// freshly built documents or clones.
    /// </summary>
    private static void AddNormalizedDocument(
        IDictionary<(UnifiedSearchDomain, string), UnifiedSearchDocument> documents,
        UnifiedSearchDocument document,
        CanonicalSearchDocumentBuildResult result)
    {
        (UnifiedSearchDomain Domain, string CanonicalKey) key =
            (document.Domain, document.CanonicalKey);
        if (!documents.TryGetValue(key, out UnifiedSearchDocument? existing))
        {
            documents.Add(key, document);
            return;
        }

        // Only a field-for-field identical duplicate counts as merged; the stored document stays
        // as it was.
        if (HasSameSource(existing, document))
        {
            result.IncrementMergedRows(document.Domain);
            return;
        }

        // Any difference, even only in text, keeps the existing document and rejects the incoming
        // one.
        AddConflict(
            existing,
            document,
            ImportSkipCodes.ParseFailed,
            CanonicalPayloadConflict,
            result);
    }

    /// <summary>
    /// Records both source keys for the key in dispute and counts a rejection against the incoming
    /// document, under the given error kind.
    /// </summary>
    private static void AddConflict(
        UnifiedSearchDocument existing,
        UnifiedSearchDocument incoming,
        string normalizeErrorKind,
        string conflictReason,
        CanonicalSearchDocumentBuildResult result)
    {
        result.AddConflict(
            new CanonicalSearchConflict
            {
                Domain = incoming.Domain,
                CanonicalKey = incoming.CanonicalKey,
                ExistingSource = SourceKey(existing),
                IncomingSource = SourceKey(incoming),
                Reason = conflictReason
            });
        result.AddRejection(
            incoming.Domain,
            normalizeErrorKind,
            incoming.CanonicalKey,
            conflictReason,
            1);
    }

    /// <summary>
    /// Requires a normalized source path, a trimmed table and a positive local id; if any is
    /// missing it returns false with a null document.
    /// </summary>
    private static bool TryCreateMessageDocument(
        MessageInfo message,
        out UnifiedSearchDocument? document)
    {
        document = null;
        string path = NormalizeIdentityPath(message.SourceDatabasePath);
        string table = (message.SourceTable ?? string.Empty).Trim();
        if (path.Length == 0 ||
            table.Length == 0 ||
            message.SourceLocalId <= 0)
        {
            return false;
        }

        // A supplied role is trimmed and kept. Otherwise a path containing "battlecry2", compared
        // case-insensitively, gets "chat_battlecry2", and any other path gets the ChatMessage
        // role.
        string role = string.IsNullOrWhiteSpace(message.SourceDatabaseRole)
            ? path.Contains("battlecry2", StringComparison.OrdinalIgnoreCase)
                ? "chat_battlecry2"
                : UnifiedSearchDatabaseRoles.ChatMessage
            : message.SourceDatabaseRole.Trim();
        string conversation = NormalizeSearchText(message.Username);
        string content = NormalizeSearchText(message.Content);
        // The title falls back from the conversation username to the sender name, and finally to
        // the ChatMessage role string, so it is never empty.
        string title = PickFirst(
            conversation,
            message.SenderName,
            UnifiedSearchDatabaseRoles.ChatMessage);

        // The key always starts with the ChatMessage role constant, whatever role was chosen
        // above. For example, path "msg/m0.db", table "Msg_ab" and local id 42 give "<ChatMessage
        // role>:msg/m0.db:Msg_ab:42". Only a positive ServerId is added to the keywords.
        document = new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Message,
            CanonicalKey = string.Join(
                ":",
                UnifiedSearchDatabaseRoles.ChatMessage,
                path,
                table,
                message.SourceLocalId.ToString(
                    CultureInfo.InvariantCulture)),
            SourceDatabaseRole = role,
            SourceDatabasePath = path,
            SourceTable = table,
            SourceRowId = message.SourceLocalId,
            Title = title,
            Body = content,
            Keywords = JoinUnique(
                " ",
                conversation,
                message.SenderName,
                message.MessageType.ToString(CultureInfo.InvariantCulture),
                message.ServerId > 0L
                    ? message.ServerId.ToString(CultureInfo.InvariantCulture)
                    : null),
            SortTime = message.CreateTime,
            ConversationUsername = conversation,
            TargetDatabasePath = path,
            TargetTable = table,
            TargetLocalId = message.SourceLocalId,
            IsResolved = true
        };
        return true;
    }

    /// <summary>
    /// Needs a username that is non-empty after normalization. Remark, nickname and alias are
    /// optional.
    /// </summary>
    private static bool TryCreateContactDocument(
        ContactInfo contact,
        out UnifiedSearchDocument? document)
    {
        document = null;
        string username = NormalizeSearchText(contact.Username);
        if (username.Length == 0)
        {
            return false;
        }

        // The username is last in the chain and is non-empty here, so the title always has a
        // value.
        string title = PickFirst(
            contact.Remark,
            contact.NickName,
            contact.Alias,
            username);
        // The key escapes colons, so "a:b" becomes "contact:a::b". SourceRowId is 0 and
        // TargetLocalId is left unset, because contacts are identified only by username.
        document = new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Contact,
            CanonicalKey = "contact:" + EscapeToken(username),
            SourceDatabaseRole = DesktopUnifiedSearchContactDomainTable,
            SourceDatabasePath = DesktopUnifiedSearchWcdbContactTable,
            SourceTable = DesktopUnifiedSearchContactDomainTable,
            SourceRowId = 0,
            Title = title,
            Body = JoinUnique(
                " ",
                contact.Remark,
                contact.NickName),
            Keywords = JoinUnique(
                " ",
                username,
                contact.Alias,
                contact.Remark,
                contact.NickName,
                contact.Country,
                contact.Province,
                contact.City),
            ContactUsername = username,
            TargetDatabasePath = DesktopUnifiedSearchWcdbContactTable,
            TargetTable = DesktopUnifiedSearchContactDomainTable,
            IsResolved = true
        };
        return true;
    }

    /// <summary>
    /// Needs a positive LocalId and SourceRowId and a non-empty path and table. Parts and tag names
    /// only supply text.
    /// </summary>
    private static bool TryCreateFavoriteDocument(
        FavoriteRecord favorite,
        IReadOnlyList<FavoritePartRecord> parts,
        IReadOnlyList<string> tags,
        out UnifiedSearchDocument? document)
    {
        document = null;
        string path = NormalizeIdentityPath(favorite.SourceDatabasePath);
        string table = favorite.SourceTable.Trim();
        if (favorite.LocalId <= 0 ||
            path.Length == 0 ||
            table.Length == 0 ||
            favorite.SourceRowId <= 0)
        {
            return false;
        }

        // The last fallback, "favorite:<LocalId>", guarantees a non-empty title.
        string title = PickFirst(
            favorite.Title,
            favorite.Description,
            parts.Select(static part => part.Title)
                .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)),
            parts.Select(static part => part.Description)
                .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)),
            "favorite:" + favorite.LocalId.ToString(CultureInfo.InvariantCulture));
        // The favorite's own Title is not repeated in the body; the body holds the description and
        // the part titles and descriptions, de-duplicated.
        string body = JoinUnique(
            " ",
            new[] { favorite.Description }
                .Concat(parts.Select(static part => part.Title))
                .Concat(parts.Select(static part => part.Description))
                .ToArray());
        string keywords = JoinUnique(
            " ",
            favorite.XmlTagNames
                .Concat(tags)
                .Concat(parts.Select(static part => part.Format))
                .Concat(parts.Select(static part => part.DataId))
                .Append(favorite.FromUser)
                .Append(favorite.RealChatName)
                .ToArray());
        // The key depends only on LocalId, so two favorites sharing a LocalId but coming from
        // different sources collide and the second is recorded as a conflict.
        document = new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Favorite,
            CanonicalKey = "favorite:" +
                favorite.LocalId.ToString(CultureInfo.InvariantCulture),
            SourceDatabaseRole = string.IsNullOrWhiteSpace(favorite.SourceDatabaseRole)
                ? UnifiedSearchDatabaseRoles.Favorite
                : favorite.SourceDatabaseRole,
            SourceDatabasePath = path,
            SourceTable = table,
            SourceRowId = favorite.SourceRowId,
            Title = title,
            Body = body,
            Keywords = keywords,
            SortTime = favorite.UpdateTime,
            FavoriteLocalId = favorite.LocalId,
            TargetDatabasePath = path,
            TargetTable = table,
            TargetLocalId = favorite.SourceRowId,
            IsResolved = true
        };
        return true;
    }

    /// <summary>
    /// Appends the incoming title and body to the target body, and the incoming keywords to the
    /// target keywords. Duplicates are removed only as whole normalized strings: body "hello world"
    /// plus incoming body "world" gives "hello world world".
    /// </summary>
    private static void MergePayload(
        UnifiedSearchDocument target,
        UnifiedSearchDocument incoming)
    {
        target.Body = JoinUnique(
            " ",
            target.Body,
            incoming.Title,
            incoming.Body);
        target.Keywords = JoinUnique(
            " ",
            target.Keywords,
            incoming.Keywords);
    }

    /// <summary>
    /// Despite its name, this compares every stored field, including title, body and keywords, so
    /// two rows from the same source with different text do not count as the same.
    /// </summary>
    private static bool HasSameSource(
        UnifiedSearchDocument left,
        UnifiedSearchDocument right) =>
        left.Domain == right.Domain &&
        string.Equals(
            left.CanonicalKey,
            right.CanonicalKey,
            StringComparison.Ordinal) &&
        string.Equals(
            left.SourceDatabaseRole,
            right.SourceDatabaseRole,
            StringComparison.Ordinal) &&
        string.Equals(
            left.SourceDatabasePath,
            right.SourceDatabasePath,
            StringComparison.Ordinal) &&
        string.Equals(
            left.SourceTable,
            right.SourceTable,
            StringComparison.Ordinal) &&
        left.SourceRowId == right.SourceRowId &&
        string.Equals(
            left.Title,
            right.Title,
            StringComparison.Ordinal) &&
        string.Equals(left.Body, right.Body, StringComparison.Ordinal) &&
        string.Equals(
            left.Keywords,
            right.Keywords,
            StringComparison.Ordinal) &&
        left.SortTime == right.SortTime &&
        string.Equals(
            left.ConversationUsername,
            right.ConversationUsername,
            StringComparison.Ordinal) &&
        string.Equals(
            left.ContactUsername,
            right.ContactUsername,
            StringComparison.Ordinal) &&
        left.FavoriteLocalId == right.FavoriteLocalId &&
        string.Equals(
            left.TargetDatabasePath,
            right.TargetDatabasePath,
            StringComparison.Ordinal) &&
        string.Equals(
            left.TargetTable,
            right.TargetTable,
            StringComparison.Ordinal) &&
        left.TargetLocalId == right.TargetLocalId &&
        left.IsResolved == right.IsResolved &&
        string.Equals(
            left.FailureReason,
            right.FailureReason,
            StringComparison.Ordinal);

    /// <summary>
    /// Copies every field that HasSameSource compares into a new instance, so later merges into the
    /// clone leave the original untouched.
    /// </summary>
    private static UnifiedSearchDocument CloneDocument(UnifiedSearchDocument document) =>
        new()
        {
            Domain = document.Domain,
            CanonicalKey = document.CanonicalKey,
            SourceDatabaseRole = document.SourceDatabaseRole,
            SourceDatabasePath = document.SourceDatabasePath,
            SourceTable = document.SourceTable,
            SourceRowId = document.SourceRowId,
            Title = document.Title,
            Body = document.Body,
            Keywords = document.Keywords,
            SortTime = document.SortTime,
            ConversationUsername = document.ConversationUsername,
            ContactUsername = document.ContactUsername,
            FavoriteLocalId = document.FavoriteLocalId,
            TargetDatabasePath = document.TargetDatabasePath,
            TargetTable = document.TargetTable,
            TargetLocalId = document.TargetLocalId,
            IsResolved = document.IsResolved,
            FailureReason = document.FailureReason
        };

    /// <summary>
    /// Builds "role:path:table:rowid" to identify each side of a conflict, for example
    /// "contact:contact/contact.db:contact:0" for any contact.
    /// </summary>
    private static string SourceKey(UnifiedSearchDocument document) =>
        string.Join(
            ":",
            document.SourceDatabaseRole,
            document.SourceDatabasePath,
            document.SourceTable,
            document.SourceRowId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The string is trimmed before slashes are stripped, so leading spaces do not shield a leading
    /// slash: "  \\data\\m.db " becomes "data/m.db".
    /// </summary>
    private static string NormalizeIdentityPath(string? value) =>
        (value ?? string.Empty)
            .Trim()
            .Replace('\\', '/')
            .TrimStart('/');

    /// <summary>
    /// Doubling each colon keeps a username's colons from reading like the separator after
    /// "contact:".
    /// </summary>
    private static string EscapeToken(string value) =>
        value.Replace(":", "::", StringComparison.Ordinal);

    /// <summary>
    /// Returns the first value that is non-empty after normalization. When none is, FirstOrDefault
    /// gives null, which becomes an empty string.
    /// </summary>
    private static string PickFirst(params string?[] values) =>
        values.Select(NormalizeSearchText)
            .FirstOrDefault(static value => value.Length > 0) ??
        string.Empty;

    /// <summary>
    /// Normalizes each value, skips empty ones and ordinal duplicates, and joins the rest in
    /// first-seen order: ("a", " a ", null, "b") gives "a b".
    /// </summary>
    private static string JoinUnique(string separator, params string?[] values)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<string>();
        foreach (string? value in values)
        {
            string normalized = NormalizeSearchText(value);
            if (normalized.Length > 0 && set.Add(normalized))
            {
                output.Add(normalized);
            }
        }

        return string.Join(separator, output);
    }

    /// <summary>
    /// Turns each run of whitespace or control characters into one space and drops leading and
    /// trailing runs: "\t a\r\n b " gives "a b". Null or all-whitespace input gives an empty
    /// string.
    /// </summary>
    private static string NormalizeSearchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        // Starting as if a space had just been written stops the loop from emitting a leading
        // space.
        bool previousWasSpace = true;
        foreach (char c in value)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                if (!previousWasSpace)
                {
                    builder.Append(' ');
                    previousWasSpace = true;
                }
                continue;
            }

            builder.Append(c);
            previousWasSpace = false;
        }

        // Runs are collapsed into one space, so at most one trailing space can remain and a single
        // trim is enough.
        if (builder.Length > 0 && builder[^1] == ' ')
        {
            builder.Length--;
        }
        return builder.ToString();
    }
}
