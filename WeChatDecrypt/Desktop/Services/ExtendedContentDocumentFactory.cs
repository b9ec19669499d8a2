/*
 * Turns the import results of several parsers (favorites, emoticons, general records, SNS rows and
 * optional modules) into flat ExtendedContentRecord rows, each with a key, title, summary, search
 * text, sort time, compact JSON payload and parse status. Each public From method builds its rows
 * on its own, using shared private helpers: Join builds deduplicated space-separated text, Choose
 * picks the first non-blank title and Json serializes payloads. Across the methods, any collected
 * warning turns the status into "parsed_with_warnings", and reasons joined by newlines become
 * FailureReason. ToSearchDocuments then filters these rows into UnifiedSearchDocument entries,
 * relying on the Domain and SourceTable values the From methods set.
 */
using System.Globalization;
using System.Text.Json;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class ExtendedContentDocumentFactory
{
    /// <summary>
    /// Status used when a row produced no warning reasons.
    /// </summary>
    private const string ParsedStatus = "parsed";
    /// <summary>
    /// Status used when at least one non-blank reason was collected; FailureReason then holds those
    /// reasons.
    /// </summary>
    private const string ParsedWithWarningsStatus = "parsed_with_warnings";

    /// <summary>
    /// A single compact options instance shared by every payload serialization, so payloads carry
    /// no indentation whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Builds one record per favorite, gathering its parts, tag bindings, tags and resource files
    /// into one payload and merging their warnings into the parse status.
    /// </summary>
    public static IReadOnlyList<ExtendedContentRecord> FromFavorites(FavoriteImportResult import)
    {
        // Parts are grouped per favorite and ordered by Ordinal, so part titles are scanned in
        // ordinal order when choosing a title.
        var partsByFavorite = import.Parts.GroupBy(item => item.FavoriteLocalId).ToDictionary(group => group.Key, group => group.OrderBy(item => item.Ordinal).ToArray());
        var bindingsByFavorite = import.TagBindings.GroupBy(item => item.FavoriteLocalId).ToDictionary(group => group.Key, group => SortTagBindings(group).ToArray());
        // ToDictionary throws if two tags share a LocalId.
        var tags = import.Tags.ToDictionary(item => item.LocalId);
        var records = new List<ExtendedContentRecord>(import.Favorites.Count);
        foreach (var favorite in import.Favorites)
        {
            // A favorite with no parts or bindings gets empty arrays below rather than null, so
            // the payload always has both lists.
            partsByFavorite.TryGetValue(favorite.LocalId, out var parts);
            bindingsByFavorite.TryGetValue(favorite.LocalId, out var bindings);
            parts ??= [];
            bindings ??= [];
            // Bindings that name a tag missing from the tag list are dropped; the remaining tags
            // keep the sorted binding order.
            var resolvedTags = bindings.Select(binding => tags.TryGetValue(binding.TagLocalId, out var tag) ? tag : null).Where(tag => tag is not null).Cast<FavoriteTagRecord>().ToArray();
            // Each favorite scans all resource files, so a file whose candidate references name
            // several favorites appears in every one of their payloads.
            var resources = SortResourceFiles(import.ResourceFiles.Where(resource => resource.CandidateReferences.Any(reference => reference.FavoriteLocalId == favorite.LocalId)));
            var title = favorite.Title;
            var descriptions = parts.Select(item => item.Title);
            // The favorite's own title wins if it is not blank; otherwise the first non-blank part
            // title is used, else the fallback; e.g. title "  " with part titles null and " Note "
            // gives "Note".
            var resolvedTitle = Choose(title, descriptions, $"Favorite {favorite.LocalId}");
            var summary = Join(favorite.Description, favorite.FromUser, favorite.RealChatName, parts.SelectMany(part => new[] { part.Title, part.Description, part.Format }), resolvedTags.Select(tag => tag.Name));
            // Warnings from the favorite and all its parts are deduplicated and sorted ordinally,
            // so the same set of reasons always yields the same FailureReason text.
            var reasons = favorite.Warnings.Concat(parts.SelectMany(part => part.Warnings)).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            records.Add(new ExtendedContentRecord
            {
                Domain = ExtendedContentDomain.Favorite,
                CanonicalKey = "favorite:" + favorite.LocalId.ToString(CultureInfo.InvariantCulture),
                SourceDatabaseRole = favorite.SourceDatabaseRole,
                SourceDatabasePath = favorite.SourceDatabasePath,
                SourceTable = favorite.SourceTable,
                SourceRowId = favorite.SourceRowId,
                Title = resolvedTitle,
                Summary = summary,
                SearchText = Join(resolvedTitle, summary, favorite.SourceId, favorite.XmlTagNames),
                SortTime = favorite.UpdateTime,
                PayloadJson = Json(new
                {
                    favorite, parts, tags = resolvedTags, bindings, resources
                }),
                ParseStatus = reasons.Length == 0 ? ParsedStatus : ParsedWithWarningsStatus,
                FailureReason = reasons.Length == 0 ? null : string.Join('\n', reasons)
            });
        }
        return records;
    }

    /// <summary>
    /// Emits one record per emoticon row of every kind, each keyed by Canonical from role, table
    /// and row id, through the shared Add helper.
    /// </summary>
    public static IReadOnlyList<ExtendedContentRecord> FromEmoticons(EmoticonImportResult import)
    {
        // Capacity counts the seven row lists that each yield one record; Resources only feed
        // payloads and warnings, so they are not counted.
        var records = new List<ExtendedContentRecord>(import.Personal.Count + import.FavoriteOrders.Count + import.CustomOrders.Count + import.Packages.Count + import.StoreItems.Count + import.Captions.Count + import.Preferences.Count);
        foreach (var item in import.Personal)
        {
            // Resource files attach to a personal emoticon when their OwnerKey equals its Md5,
            // ignoring case; each resource's FailureReason becomes a warning.
            var resources = import.Resources.Where(resource => string.Equals(resource.OwnerKey, item.Md5, StringComparison.OrdinalIgnoreCase)).ToArray();
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, Choose(item.Caption, item.ProductId, item.Md5), Join(item.Caption, item.ProductId, item.Md5), item.FavoriteOrder, new
            {
                item, resources
            }, resources.Select(resource => resource.FailureReason));
        }
        // Favorite-order and custom-order rows share one shape; the Md5 is used as the title as
        // is, without the blank check Choose applies.
        foreach (var item in import.FavoriteOrders.Concat(import.CustomOrders))
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, item.Md5, Join(item.Md5, item.Order.ToString(CultureInfo.InvariantCulture)), item.Order, item);
        foreach (var item in import.Packages)
        {
            // Packages match resources the same way, but on PackageId instead of Md5.
            var resources = import.Resources.Where(resource => string.Equals(resource.OwnerKey, item.PackageId, StringComparison.OrdinalIgnoreCase)).ToArray();
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, Choose(item.Name, item.PackageId), Join(item.Name, item.Introduction, item.FullDescription, item.Author, item.Copyright, item.PackageId), item.InstallTime, new
            {
                item, resources
            }, resources.Select(resource => resource.FailureReason));
        }
        foreach (var item in import.StoreItems)
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, Choose(item.Caption, item.Md5), Join(item.Caption, item.CaptionLanguage, item.PackageId, item.Md5), item.SortOrder, item);
        // Captions have no sort value, so they use 0; a caption classified as Unavailable passes
        // that classification value as its only warning, which marks the row parsed_with_warnings.
        foreach (var item in import.Captions)
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, Choose(item.Caption, item.Md5), Join(item.Caption, item.Language, item.PackageId, item.Md5), 0, item, item.Classification == EmoticonClassification.Unavailable ? [EmoticonClassification.Unavailable] : null);
        // Preferences store the blob's length in the payload, never its bytes.
        foreach (var item in import.Preferences)
            Add(records, ExtendedContentDomain.Emoticon, item.SourceDatabaseRole, item.SourceDatabasePath, item.SourceTable, item.SourceRowId, item.Key, Join(item.Key, item.ValueString), 0, new
            {
                item.Key, item.ValueInt64, item.ValueDouble, item.ValueString, item.ValueBlob.Length
            });
        return records;
    }

    /// <summary>
    /// Maps each general record to one row; ordering fields by key makes the summary text stable
    /// whatever order the dictionaries enumerate in.
    /// </summary>
    public static IReadOnlyList<ExtendedContentRecord> FromGeneral(GeneralRecordImportResult import) => import.Records.Select(record =>
    {
        // Text values come first, then integers formatted with the invariant culture; blank and
        // duplicate values are removed by Join.
        var fields = Join(record.TextFields.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Value), record.IntegerFields.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Value?.ToString(CultureInfo.InvariantCulture)));
        // SortTime takes the first present integer among CreateTime, time, StartTime and LocalID,
        // or 0 when none is set; FailureReason is copied through even when the status stays
        // parsed.
        return new ExtendedContentRecord
        {
            Domain = ExtendedContentDomain.General,
            CanonicalKey = record.CanonicalIdentity,
            SourceDatabaseRole = record.SourceDatabaseRole,
            SourceDatabasePath = record.SourceDatabasePath,
            SourceTable = record.SourceTable,
            SourceRowId = record.SourceRowId,
            Title = Choose(record.GetText("Title"), record.GetText("talker"), record.GetText("MsgSvrID"), record.SourceTable),
            Summary = fields,
            SearchText = Join(record.SourceTable, fields),
            SortTime = First(record, "CreateTime", "time", "StartTime", "LocalID"),
            PayloadJson = Json(record),
            ParseStatus = record.MessageAssociation.Status == GeneralMessageAssociationState.AssociationFailed || record.MessageAssociation.Status == GeneralMessageAssociationState.UnsupportedSemantics ? ParsedWithWarningsStatus : ParsedStatus,
            FailureReason = record.MessageAssociation.FailureReason
        };
    }).ToArray();

    /// <summary>
    /// Builds records from timeline rows, interaction rows and auxiliary rows, in that order.
    /// </summary>
    public static IReadOnlyList<ExtendedContentRecord> FromSns(SnsImportResult import)
    {
        var records = new List<ExtendedContentRecord>(import.ParsedRows);
        // For rows from the archive table, only the payload copy has Body cleared through the
        // record `with` expression; Summary and SearchText still carry the body.
        foreach (var item in import.Timelines)
        {
            records.Add(new ExtendedContentRecord
            {
                Domain = ExtendedContentDomain.Sns,
                CanonicalKey = item.CanonicalIdentity,
                SourceDatabaseRole = item.SourceDatabaseRole,
                SourceDatabasePath = item.SourceDatabasePath,
                SourceTable = item.SourceTable,
                SourceRowId = item.SourceRowId,
                Title = Choose(item.Title, item.Nickname, item.Username, item.TidUnsigned),
                Summary = item.Body,
                SearchText = Join(item.Title, item.Body, item.Nickname, item.Username, item.Keywords),
                SortTime = item.PublishedAtUnix,
                PayloadJson = Json(item.SourceTable == SnsTables.Archive ? item with
                {
                    Body = string.Empty
                } : item),
                ParseStatus = item.Warnings.Count == 0 ? ParsedStatus : ParsedWithWarningsStatus,
                FailureReason = item.Warnings.Count == 0 ? null : string.Join('\n', item.Warnings)
            });
        }
        // An interaction counts as parsed only when its association status is exactly
        // "timeline_resolved_by_tid_signed" and it has no warnings; any other status marks it with
        // warnings even if FailureReason ends up null.
        foreach (var item in import.Interactions)
        {
            // Without warnings, FailureReason is just the association reason; with warnings, the
            // association reason is appended, blanks are dropped and duplicates removed, keeping
            // the original order rather than sorting.
            records.Add(new ExtendedContentRecord
            {
                Domain = ExtendedContentDomain.Sns,
                CanonicalKey = item.CanonicalIdentity,
                SourceDatabaseRole = item.SourceDatabaseRole,
                SourceDatabasePath = item.SourceDatabasePath,
                SourceTable = item.SourceTable,
                SourceRowId = item.SourceRowId,
                Title = Choose(item.Title, item.FromNickname, item.FromUsername, item.Kind),
                Summary = item.Body,
                SearchText = Join(item.Title, item.Body, item.Content, item.FromNickname, item.FromUsername, item.ToNickname, item.ToUsername, item.Keywords),
                SortTime = item.CreatedAtUnix,
                PayloadJson = Json(item),
                ParseStatus = item.TimelineAssociationStatus == "timeline_resolved_by_tid_signed" && item.Warnings.Count == 0 ? ParsedStatus : ParsedWithWarningsStatus,
                FailureReason = item.Warnings.Count == 0 ? item.TimelineAssociationFailureReason : string.Join('\n', item.Warnings.Append(item.TimelineAssociationFailureReason).Where(reason => !string.IsNullOrWhiteSpace(reason)).Distinct(StringComparer.Ordinal))
            });
        }
        // Auxiliary rows have no title field, so the table name serves as title; values are joined
        // in dictionary order, unlike general records, which sort by key.
        foreach (var item in import.AuxiliaryRecords)
        {
            // SortTime below is the largest non-null integer field, or 0 when there is none
            // because of DefaultIfEmpty; e.g. fields 5, null, 17 give 17.
            var summary = Join(item.TextFields.Values, item.IntegerFields.Values.Select(value => value?.ToString(CultureInfo.InvariantCulture)));
            records.Add(new ExtendedContentRecord
            {
                Domain = ExtendedContentDomain.Sns,
                CanonicalKey = item.CanonicalIdentity,
                SourceDatabaseRole = item.SourceDatabaseRole,
                SourceDatabasePath = item.SourceDatabasePath,
                SourceTable = item.SourceTable,
                SourceRowId = item.SourceRowId,
                Title = item.SourceTable,
                Summary = summary,
                SearchText = Join(item.SourceTable, summary),
                SortTime = item.IntegerFields.Values.Where(value => value.HasValue).Select(value => value!.Value).DefaultIfEmpty().Max(),
                PayloadJson = Json(item),
                ParseStatus = ParsedStatus
            });
        }
        return records;
    }

    /// <summary>
    /// Converts one optional module's rows; an unknown module kind throws
    /// ArgumentOutOfRangeException before any row is converted.
    /// </summary>
    public static IReadOnlyList<ExtendedContentRecord> FromOptional(OptionalModuleImportResult import)
    {
        var domain = import.Module switch
        {
            OptionalModuleKind.BizChat => ExtendedContentDomain.BizChat,
            OptionalModuleKind.WeClaw => ExtendedContentDomain.WeClaw,
            OptionalModuleKind.Solitaire => ExtendedContentDomain.Solitaire,
            _ => throw new ArgumentOutOfRangeException(nameof(import), import.Module, "Unsupported optional module.")
        };
        return import.Records.Select(record =>
        {
            // Each value becomes "key=value" via Text, ordered by key, so the summary reads like
            // "a=1 b=x" and is stable across runs.
            var summary = Join(record.Values.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => Text(item.Key, item.Value)));
            return new ExtendedContentRecord
            {
                Domain = domain,
                CanonicalKey = record.CanonicalKey,
                SourceDatabaseRole = record.SourceDatabaseRole,
                SourceDatabasePath = record.SourceDatabasePath,
                SourceTable = record.SourceTable,
                SourceRowId = record.SourceRowId,
                Title = record.SourceTable,
                Summary = summary,
                SearchText = Join(record.SourceTable, summary),
                SortTime = 0,
                PayloadJson = Json(record),
                ParseStatus = ParsedStatus
            };
        }).ToArray();
    }

    /// <summary>
    /// Keeps only records whose domain and table qualify for unified search and whose search text
    /// is not blank; favorites, optional modules and rows from other emoticon or SNS tables are
    /// left out.
    /// </summary>
    public static IReadOnlyList<UnifiedSearchDocument> ToSearchDocuments(IEnumerable<ExtendedContentRecord> records)
    {
        var documents = new List<UnifiedSearchDocument>();
        foreach (var record in records)
        {
            // A null domain here means the record is skipped.
            UnifiedSearchDomain? domain = record.Domain switch
            {
                ExtendedContentDomain.Emoticon when (record.SourceTable is EmoticonParser.PersonalTable or EmoticonParser.FavoriteOrderTable or EmoticonParser.PreferencesTable || record.SourceTable == Localization.SmsLiterals.PackageTableName()) => UnifiedSearchDomain.Emoticon,
                ExtendedContentDomain.General => UnifiedSearchDomain.General,
                ExtendedContentDomain.Sns when SnsTables.IsTimeline(record.SourceTable) || SnsTables.IsInteraction(record.SourceTable) => UnifiedSearchDomain.Sns,
                _ => null
            };
            // Title, Summary and SearchText map to Title, Body and Keywords; every emitted
            // document is flagged as resolved.
            if (domain is not null && !string.IsNullOrWhiteSpace(record.SearchText))
                documents.Add(new UnifiedSearchDocument
                {
                    Domain = domain.Value,
                    CanonicalKey = record.CanonicalKey,
                    SourceDatabaseRole = record.SourceDatabaseRole,
                    SourceDatabasePath = record.SourceDatabasePath,
                    SourceTable = record.SourceTable,
                    SourceRowId = record.SourceRowId,
                    Title = record.Title,
                    Body = record.Summary,
                    Keywords = record.SearchText,
                    SortTime = record.SortTime,
                    IsResolved = true
                });
        }
        return documents;
    }

    /// <summary>
    /// Shared emoticon row builder: the search text doubles as the summary, and warnings are
    /// cleaned, deduplicated and sorted before deciding the status.
    /// </summary>
    private static void Add(List<ExtendedContentRecord> records, ExtendedContentDomain domain, string role, string path, string table, long rowId, string title, string search, long sort, object payload, IEnumerable<string?>? warnings = null)
    {
        // A null warnings sequence and one holding only blanks both give an empty array, which
        // keeps the row parsed with a null FailureReason.
        var reasons = warnings?.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray() ?? [];
        records.Add(new ExtendedContentRecord
        {
            Domain = domain,
            CanonicalKey = Canonical(role, table, rowId),
            SourceDatabaseRole = role,
            SourceDatabasePath = path,
            SourceTable = table,
            SourceRowId = rowId,
            Title = title,
            Summary = search,
            SearchText = search,
            SortTime = sort,
            PayloadJson = Json(payload),
            ParseStatus = reasons.Length == 0 ? ParsedStatus : ParsedWithWarningsStatus,
            FailureReason = reasons.Length == 0 ? null : string.Join('\n', reasons)
        });
    }

    /// <summary>
    /// Returns the first named integer field that has a value, in argument order, or 0 when none is
    /// set.
    /// </summary>
    private static long First(GeneralRecord record, params string[] names)
    {
        foreach (var name in names)
        {
            var value = record.GetInteger(name);
            if (value.HasValue) return value.Value;
        }
        return 0;
    }

    /// <summary>
    /// Sorting on every binding field gives a fixed order, so the serialized bindings are identical
    /// across runs for the same data.
    /// </summary>
    private static IOrderedEnumerable<FavoriteTagBindingRecord> SortTagBindings(IEnumerable<FavoriteTagBindingRecord> source) => source.OrderBy(item => item.FavoriteLocalId).ThenBy(item => item.TagLocalId).ThenBy(item => item.FavoriteServerId).ThenBy(item => item.TagServerId).ThenBy(item => item.OperationCode);
    /// <summary>
    /// Each resource is copied with its candidate references sorted, then the resources are sorted
    /// on many keys; the last key is the JSON of the sorted references, which breaks ties between
    /// otherwise equal entries.
    /// </summary>
    private static FavoriteResourceFileRecord[] SortResourceFiles(IEnumerable<FavoriteResourceFileRecord> source) => source.Select(item => item with
    {
        CandidateReferences = item.CandidateReferences.OrderBy(reference => reference.FavoriteLocalId).ThenBy(reference => reference.PartOrdinal).ThenBy(reference => reference.ResourceKind, StringComparer.Ordinal).ThenBy(reference => reference.DeclaredSize).ThenBy(reference => reference.DeclaredMd5, StringComparer.Ordinal).ToArray()
    }).OrderBy(item => item.ResourceKind, StringComparer.Ordinal).ThenBy(item => item.RelativePath, StringComparer.Ordinal).ThenBy(item => item.PhysicalPath, StringComparer.Ordinal).ThenBy(item => item.PhysicalSize).ThenBy(item => item.WrapperPayloadLength).ThenBy(item => item.Classification, StringComparer.Ordinal).ThenBy(item => item.IdentityStatus, StringComparer.Ordinal).ThenBy(item => Json(item.CandidateReferences), StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Formats one optional module value as "key=value"; reals use the round-trip "R" format, blobs
    /// show only their Sha256, and any other storage class becomes "key=null".
    /// </summary>
    private static string Text(string key, OptionalModuleValue value) => value.StorageClass switch
    {
        OptionalModuleValueKinds.Text => key + "=" + value.Text,
        OptionalModuleValueKinds.Integer => key + "=" + value.Integer?.ToString(CultureInfo.InvariantCulture),
        OptionalModuleValueKinds.Real => key + "=" + value.Real?.ToString("R", CultureInfo.InvariantCulture),
        OptionalModuleValueKinds.Blob => key + "=" + value.Sha256,
        _ => key + "=null"
    };
    /// <summary>
    /// Key shape is "role|table|row"; e.g. role "main", table "T", row 42 give "main|T|42".
    /// </summary>
    private static string Canonical(string database, string table, long row) => string.Join('|', database, table, row.ToString(CultureInfo.InvariantCulture));
    private static string Json(object value) => JsonSerializer.Serialize(value, JsonOptions);
    /// <summary>
    /// Returns the first non-blank candidate trimmed, or an empty string when all four are blank.
    /// </summary>
    private static string Choose(string? first, string? second, string? third, string? fourth) => new[] { first, second, third, fourth }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    /// <summary>
    /// Unlike the other overloads, the fallback is returned untrimmed and only when the first value
    /// and all others are blank.
    /// </summary>
    private static string Choose(string? first, IEnumerable<string?> others, string fallback) => string.IsNullOrWhiteSpace(first) ? others.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? fallback : first.Trim();
    private static string Choose(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Lets Join accept single values and string sequences alike: null gives nothing, strings and
    /// string sequences pass through, and anything else is formatted with the invariant culture,
    /// e.g. 42L becomes "42".
    /// </summary>
    internal static IEnumerable<string?> FlattenToStrings(object? value) => value switch
    {
        null => [],
        string text => [text],
        IEnumerable<string?> values => values,
        _ => [Convert.ToString(value, CultureInfo.InvariantCulture)]
    };

    /// <summary>
    /// Flattens all arguments, drops blanks, trims, and removes exact duplicates after trimming;
    /// e.g. " a ", null and ["b", "a", "  "] give "a b".
    /// </summary>
    private static string Join(params object?[] values) => string.Join(' ', values.SelectMany(FlattenToStrings).Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim()).Distinct(StringComparer.Ordinal));
}
