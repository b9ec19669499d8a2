using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WeChatDecrypt.Desktop.Models;
using Microsoft.Data.Sqlite;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Parses the decrypted <c>emoticon/emoticon.db</c> source of truth.
/// </summary>
public sealed class EmoticonParser
{
    /// <summary>
    /// Reason codes recorded per rejected row or per failed import. Some are returned with ":
    /// detail" appended.
    /// </summary>
    public const string DatabaseUnavailable = "emoticon_database_unavailable";
    public const string AccountRootUnavailable = "account_root_unavailable";
    public const string QuickCheckFailed = "quick_check_failed";
    public const string MissingRequiredTable = "missing_required_table";
    public const string SchemaMismatch = "schema_mismatch";
    public const string InvalidMd5 = "invalid_md5";
    public const string DuplicatePersonalMd5 = "duplicate_personal_md5";
    public const string InvalidAesKey = "invalid_aes_key";
    public const string PersonalRecordNotOrdered = "personal_record_not_ordered";
    public const string DuplicateFavoriteOrderMd5 = "duplicate_favorite_order_md5";
    public const string FavoriteOrderTargetMissing = "favorite_order_target_missing";
    public const string DuplicateCustomOrderMd5 = "duplicate_custom_order_md5";
    public const string InvalidPackageId = "invalid_package_id";
    public const string DuplicatePackageId = "duplicate_package_id";
    public const string DuplicateCaption = "duplicate_caption";
    public const string StoreFilePackageMissing = "store_file_package_missing";
    public const string StoreFileCaptionMissing = "store_file_caption_missing";
    public const string DuplicateStoreItem = "duplicate_store_item";
    public const string DuplicateStoreSortOrder = "duplicate_store_sort_order";
    public const string InvalidStoreSortOrder = "invalid_store_sort_order";
    public const string InvalidOffsetOrSize = "invalid_offset_or_size";
    public const string ContainerSegmentOverlap = "container_segment_overlap";
    public const string ContainerSegmentGap = "container_segment_gap";
    public const string ContainerOutOfBounds = "container_out_of_bounds";
    public const string InvalidPreferenceKey = "invalid_preference_key";

    private const string DatabaseFileName = "emoticon/emoticon.db";
    public const string PersonalTable = "kNonStoreEmoticonTable";
    public const string FavoriteOrderTable = "kFavEmoticonOrderTable";
    private const string CustomOrderTable = "kCustomEmoticonOrderTable";
    private const string CaptionsTable = "kStoreEmoticonCaptionsTable";
    private const string FilesTable = "kStoreEmoticonFilesTable";
    private const string PackagesTable = "kStoreEmoticonPackageTable";
    public const string PreferencesTable = "kExpressRecentUseEemoticonTable";
    /// <summary>
    /// AES block size in bytes, used to test that resource files hold whole blocks.
    /// </summary>
    private const int AesBlockSize = 16;
    private const int MaximumStorageFileNameLength = 4096;

    private static readonly IReadOnlyDictionary<string, string[]> RequiredTables =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [PersonalTable] =
            [
                "type", "md5", "catalog", "productid",
                "cdnaeskey", "thumbnailUrl", "thirdPartyUrl", "authKey",
                "cdnUrl", "externUrl", "externUrlMd5", "encrypt_url"
            ],
            [FavoriteOrderTable] = ["md5"],
            [CustomOrderTable] = ["md5"],
            [CaptionsTable] = ["packageID", "md5", "language", "caption"],
            [FilesTable] =
            [
                "packageID", "MD5", "type", "sortOrder", "emoSize", "emoOffset",
                "thumbSize", "thumbOffset"
            ],
            [PackagesTable] =
            [
                "packageID", "name", "buttonStatus", "installStatus",
                "installTime", "removeTime", "sortOrder", "introduce",
                "fullDesc", "copyright", "author", "storeIconUrl", "panelUrl"
            ],
            [PreferencesTable] = ["key", "i64Val", "f64Val", "strVal", "blobVal"]
        };

    public static Task<EmoticonImportResult> ParseAsync(
        string? decryptedDatabasePath,
        string? accountRootDirectory,
        CancellationToken cancellationToken = default)
    {
        // If the token is already cancelled, the parse never starts and the task ends cancelled.
        return Task.Run(() =>
            Parse(decryptedDatabasePath, accountRootDirectory, cancellationToken), cancellationToken);
    }

    public static bool TryResolveAccountPath(
        string? accountRootDirectory,
        out string? physicalPath,
        params string[] components)
    {
        physicalPath = null;
        // Each component must be one plain segment: not blank, ".", "..", rooted, or containing a
        // separator. With no components, it returns false.
        if (string.IsNullOrWhiteSpace(accountRootDirectory) || components is not { Length: > 0 } ||
            components.Any(static component => !IsSingleRelativeSegment(component)))
        {
            return false;
        }

        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRootDirectory));
            var absolute = Path.GetFullPath(Path.Combine(new[] { root }.Concat(components).ToArray()));
            // The resolved path must stay under the root. A relative path of ".." or one starting
            // "../" leaves it. A rooted result means another volume. Example: root C:\a with
            // "b","c" gives "b\c", which is accepted.
            var relative = Path.GetRelativePath(root, absolute);
            if (!Path.IsPathRooted(relative) &&
                !string.Equals(relative, "..", StringComparison.Ordinal) &&
                !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            {
                physicalPath = absolute;
                return true;
            }
        }
        catch (Exception)
        {
            // A malformed source cannot escape the import root.
        }

        return false;
    }

    private static EmoticonImportResult Parse(
        string? decryptedDatabasePath,
        string? accountRootDirectory,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(decryptedDatabasePath) || !File.Exists(decryptedDatabasePath))
        {
            return EmoticonImportResult.Unavailable(DatabaseUnavailable);
        }

        if (string.IsNullOrWhiteSpace(accountRootDirectory))
        {
            return EmoticonImportResult.Unavailable(AccountRootUnavailable);
        }

        try
        {
            var accountRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRootDirectory));
            using var connection = SqliteConnectionFactory.OpenConnection(decryptedDatabasePath, SqliteCacheMode.Default);
            connection.Open();
            cancellationToken.ThrowIfCancellationRequested();
            var reason = ValidateSchema(connection, cancellationToken);
            if (reason != null)
            {
                return EmoticonImportResult.Unavailable(reason);
            }

            var result = new EmoticonImportResult();
            // Order matters. Favourite orders need personal rows. Captions need packages. Store
            // items need packages, captions, and the resources ParsePackages appends.
            var personalByMd5 = ParsePersonalRecords(connection, result, cancellationToken);
            var favoriteOrderByMd5 = ParseFavoriteOrder(connection, personalByMd5, result, cancellationToken);
            AttachFavoriteOrder(personalByMd5, favoriteOrderByMd5, accountRoot, result, cancellationToken);
            ParseCustomOrder(connection, result, cancellationToken);

            var packages = ParsePackages(connection, accountRoot, result, cancellationToken);
            var captions = ParseCaptions(connection, packages, result, cancellationToken);
            ParseStoreItems(connection, packages, captions, result, cancellationToken);
            ParsePreferences(connection, result, cancellationToken);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception from any step discards everything parsed so far. That includes a
            // non-numeric value or one outside Int32 range from the Read helpers.
            return EmoticonImportResult.Unavailable(exception.Message);
        }
    }

    private static string? ValidateSchema(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA quick_check;";
            // ExecuteScalar returns only the first line of the check output. A healthy database
            // answers a single "ok".
            var result = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            {
                return QuickCheckFailed + ": " + result;
            }
        }

        foreach (var required in RequiredTables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $table;";
                command.Parameters.AddWithValue("$table", required.Key);
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                {
                    return MissingRequiredTable + ": " + required.Key;
                }

                // Column names are matched case-insensitively. Extra columns are allowed.
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var info = connection.CreateCommand())
                {
                    info.CommandText = "PRAGMA table_info(" + required.Key + ");";
                    using var reader = info.ExecuteReader();
                    while (reader.Read())
                    {
                        // Column 1 of table_info is the column name.
                        columns.Add(ReadText(reader, 1));
                    }

                    foreach (var column in required.Value)
                    {
                        if (!columns.Contains(column))
                        {
                            return SchemaMismatch + ": " + required.Key + "." + column;
                        }
                    }
                }
            }
        }

        return null;
    }

    private static Dictionary<string, PersonalEntry> ParsePersonalRecords(
        SqliteConnection connection,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        var records = new Dictionary<string, PersonalEntry>(StringComparer.OrdinalIgnoreCase);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT localId, type, md5, catalog, productid, cdnaeskey, " +
                              "thumbnailUrl, thirdPartyUrl, authKey, cdnUrl, externUrl, " +
                              "externUrlMd5, encrypt_url FROM " + PersonalTable + " ORDER BY localId ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.RawPersonalRows++;
            var md5 = NormalizeHex(ReadText(reader, 2));
            if (!IsHex(md5, 32))
            {
                result.RecordPersonalRejection(InvalidMd5);
                continue;
            }

            // Only rows that pass every check are added. A row rejected for a bad key does not
            // claim its md5, so a later valid row with that md5 is accepted.
            if (records.ContainsKey(md5))
            {
                result.RecordPersonalRejection(DuplicatePersonalMd5);
                continue;
            }

            var aesKey = NormalizeHex(ReadText(reader, 5));
            // 32 hex digits are 16 bytes, the length of an AES-128 key.
            if (!IsHex(aesKey, 32))
            {
                result.RecordPersonalRejection(InvalidAesKey);
                continue;
            }

            var externalMd5 = NormalizeHex(ReadText(reader, 11));
            // The external md5 is optional. An empty or NULL value is accepted, and anything else
            // must be 32 hex digits.
            if (externalMd5.Length != 0 && !IsHex(externalMd5, 32))
            {
                result.RecordPersonalRejection(InvalidMd5);
                continue;
            }

            var record = new EmoticonPersonalRecord
            {
                SourceRowId = ReadInt64(reader, 0),
                Type = ReadInt32(reader, 1),
                Md5 = md5,
                Caption = ReadText(reader, 3),
                ProductId = ReadText(reader, 4),
                CdnAesKey = aesKey,
                ThumbnailUrl = ReadText(reader, 6),
                ThirdPartyUrl = ReadText(reader, 7),
                AuthKey = ReadText(reader, 8),
                CdnUrl = ReadText(reader, 9),
                ExternalUrl = ReadText(reader, 10),
                ExternalMd5 = externalMd5,
                EncryptUrl = ReadText(reader, 12)
            };
            records.Add(md5, new PersonalEntry(record));
        }

        return records;
    }

    private static Dictionary<string, EmoticonOrderRecord> ParseFavoriteOrder(
        SqliteConnection connection,
        IReadOnlyDictionary<string, PersonalEntry> personalRows,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        var orders = new Dictionary<string, EmoticonOrderRecord>(StringComparer.OrdinalIgnoreCase);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT localId, md5 FROM " + FavoriteOrderTable + " ORDER BY localId ASC;";
        using var reader = command.ExecuteReader();
        var order = 0;
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.RawFavoriteOrderRows++;
            // Counted for every raw row, rejected ones included. Order is the 1-based position in
            // localId order with gaps: rows A, invalid, B give A=1 and B=3.
            order++;
            var md5 = NormalizeHex(ReadText(reader, 1));
            if (!IsHex(md5, 32))
            {
                result.RecordFavoriteOrderRejection(InvalidMd5);
            }
            else if (orders.ContainsKey(md5))
            {
                result.RecordFavoriteOrderRejection(DuplicateFavoriteOrderMd5);
            }
            else if (!personalRows.ContainsKey(md5))
            {
                result.RecordFavoriteOrderRejection(FavoriteOrderTargetMissing);
            }
            else
            {
                var record = new EmoticonOrderRecord
                {
                    Md5 = md5,
                    Order = order,
                    SourceTable = FavoriteOrderTable,
                    SourceRowId = ReadInt64(reader, 0)
                };
                orders.Add(md5, record);
                result.AddFavoriteOrder(record);
            }
        }

        return orders;
    }

    private static void AttachFavoriteOrder(
        IReadOnlyDictionary<string, PersonalEntry> personalRows,
        IReadOnlyDictionary<string, EmoticonOrderRecord> orders,
        string accountRoot,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        foreach (var row in personalRows.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Personal rows with no favourite-order entry are rejected here, after parsing. They
            // still count in RawPersonalRows.
            if (!orders.TryGetValue(row.PersonalRecord.Md5, out var order))
            {
                result.RecordPersonalRejection(PersonalRecordNotOrdered);
                continue;
            }

            // The clone keeps the record held in personalRows unchanged.
            var enriched = row.PersonalRecord with { FavoriteOrder = order.Order };
            result.AddPersonal(enriched);
            // Md5 is always 32 hex characters here, so the two-character prefix exists. Example:
            // md5 "ab12…" resolves to emoticon/personalemoticon/emoji/ab/ab12….
            AppendResource(accountRoot, enriched.Md5, "personal-emoji-decrypted", result,
                "emoticon", "personalemoticon", "emoji", enriched.Md5[..2], enriched.Md5);
            AppendResource(accountRoot, enriched.Md5, "personal-thumbnail-decrypted", result,
                "emoticon", "personalemoticon", "thumb", enriched.Md5[..2], enriched.Md5 + "_thumb");
        }
    }

    private static void ParseCustomOrder(
        SqliteConnection connection,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT localId, md5 FROM " + CustomOrderTable + " ORDER BY localId ASC;";
        using var reader = command.ExecuteReader();
        var order = 0;
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.RawCustomOrderRows++;
            // Same position rule as the favourite order. Unlike favourites, entries need no
            // matching personal row.
            order++;
            var md5 = NormalizeHex(ReadText(reader, 1));
            if (!IsHex(md5, 32))
            {
                result.RecordCustomOrderRejection(InvalidMd5);
            }
            else if (!seen.Add(md5))
            {
                result.RecordCustomOrderRejection(DuplicateCustomOrderMd5);
            }
            else
            {
                result.AddCustomOrder(new EmoticonOrderRecord
                {
                    Md5 = md5,
                    Order = order,
                    SourceTable = CustomOrderTable,
                    SourceRowId = ReadInt64(reader, 0)
                });
            }
        }
    }

    private static Dictionary<string, EmoticonPackageRecord> ParsePackages(
        SqliteConnection connection,
        string accountRoot,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        // Package ids are compared case-sensitively, unlike md5 values, which are lowercased.
        var packages = new Dictionary<string, EmoticonPackageRecord>(StringComparer.Ordinal);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, packageID, name, buttonStatus, installStatus, installTime, removeTime, " +
                              "sortOrder, introduce, fullDesc, copyright, author, storeIconUrl, panelUrl " +
                              "FROM " + PackagesTable + " ORDER BY id ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.RawPackageRows++;
            var packageId = ReadText(reader, 1);
            if (string.IsNullOrWhiteSpace(packageId) || packageId.Length > MaximumStorageFileNameLength)
            {
                result.RecordPackageRejection(InvalidPackageId);
                continue;
            }

            if (packages.ContainsKey(packageId))
            {
                result.RecordPackageRejection(DuplicatePackageId);
                continue;
            }

            // Lowercase hex MD5 of the UTF-8 package id. Its first two characters pick the
            // subdirectory, and the cover file adds "_cover".
            var hash = Md5Hex(packageId);
            var record = new EmoticonPackageRecord
            {
                SourceRowId = ReadInt64(reader, 0),
                PackageId = packageId,
                PackageHash = hash,
                Name = ReadText(reader, 2),
                PaymentStatus = ReadInt32(reader, 3),
                DownloadStatus = ReadInt32(reader, 4),
                InstallTime = ReadInt64(reader, 5),
                RemoveTime = ReadInt64(reader, 6),
                SortOrder = ReadInt32(reader, 7),
                Introduction = ReadText(reader, 8),
                FullDescription = ReadText(reader, 9),
                Copyright = ReadText(reader, 10),
                Author = ReadText(reader, 11),
                StoreIconUrl = ReadText(reader, 12),
                PanelUrl = ReadText(reader, 13)
            };
            packages.Add(packageId, record);
            result.AddPackage(record);

            AppendResource(accountRoot, packageId, "store-package-decrypted", result,
                "emoticon", "personalemoticon", "emoticons", hash[..2], hash);
            AppendResource(accountRoot, packageId, "store-package-panel-decrypted", result,
                "emoticon", "personalemoticon", "emoticons", hash[..2], hash);
            AppendResource(accountRoot, packageId, "store-package-tab-decrypted", result,
                "emoticon", "personalemoticon", "emoticons", hash[..2], hash + "_cover");
        }

        return packages;
    }

    private static Dictionary<CaptionKey, EmoticonCaptionRecord> ParseCaptions(
        SqliteConnection connection,
        IReadOnlyDictionary<string, EmoticonPackageRecord> packages,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        var captions = new Dictionary<CaptionKey, EmoticonCaptionRecord>();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT rowid, packageID, md5, language, caption FROM " + CaptionsTable +
                              " ORDER BY packageID, md5, language;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.RawCaptionRows++;
            var packageId = ReadText(reader, 1);
            var md5 = NormalizeHex(ReadText(reader, 2));
            var language = ReadText(reader, 3);
            if (string.IsNullOrWhiteSpace(packageId) || packageId.Length > MaximumStorageFileNameLength)
            {
                result.RecordCaptionRejection(InvalidPackageId);
                continue;
            }

            if (!IsHex(md5, 32))
            {
                result.RecordCaptionRejection(InvalidMd5);
                continue;
            }

            // Language is part of the identity, so one sticker may carry one caption per language.
            // Record equality compares these strings ordinally.
            var identity = new CaptionKey(packageId, md5, language);
            if (captions.ContainsKey(identity))
            {
                result.RecordCaptionRejection(DuplicateCaption);
                continue;
            }

            var caption = new EmoticonCaptionRecord
            {
                PackageId = packageId,
                Md5 = md5,
                Language = language,
                Caption = ReadText(reader, 4),
                Classification = packages.ContainsKey(packageId) ? "store-file" : "orphan-caption",
                SourceRowId = ReadInt64(reader, 0)
            };
            captions.Add(identity, caption);
            result.AddCaption(caption);
        }

        return captions;
    }

    private static void ParseStoreItems(
        SqliteConnection connection,
        IReadOnlyDictionary<string, EmoticonPackageRecord> packages,
        IReadOnlyDictionary<CaptionKey, EmoticonCaptionRecord> captions,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        var staged = new List<StoreItemEntry>();
        var sourceKeys = new HashSet<StoreItemKey>();
        var orderKeys = new HashSet<StoreSortKey>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT rowid, packageID, MD5, type, sortOrder, emoSize, emoOffset, " +
                                  "thumbSize, thumbOffset FROM " + FilesTable + " ORDER BY packageID, sortOrder, MD5;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();

                result.RawStoreItemRows++;
                var packageId = ReadText(reader, 1);
                var md5 = NormalizeHex(ReadText(reader, 2));
                if (!IsHex(md5, 32))
                {
                    result.RecordStoreItemRejection(InvalidMd5);
                    continue;
                }

                // The match is ordinal and case-sensitive. Empty ids never appear in packages, so
                // they land here.
                if (!packages.ContainsKey(packageId))
                {
                    result.RecordStoreItemRejection(StoreFilePackageMissing);
                    continue;
                }

                // Keys are claimed before the later checks. A row rejected afterwards still makes
                // a later row with the same package and md5 a duplicate.
                var source = new StoreItemKey(packageId, md5);
                if (!sourceKeys.Add(source))
                {
                    result.RecordStoreItemRejection(DuplicateStoreItem);
                    continue;
                }

                // Any language for this package and md5 satisfies the check. The caption and
                // language of the first match are copied. This scans every caption for each row.
                var captionMatch = captions.Values.FirstOrDefault(value =>
                    string.Equals(value.PackageId, packageId, StringComparison.Ordinal) &&
                    string.Equals(value.Md5, md5, StringComparison.OrdinalIgnoreCase));
                if (captionMatch == null)
                {
                    result.RecordStoreItemRejection(StoreFileCaptionMissing);
                    continue;
                }

                var sortOrder = ReadInt32(reader, 4);
                // A NULL sortOrder reads as 0, so it is rejected here too.
                if (sortOrder <= 0)
                {
                    result.RecordStoreItemRejection(InvalidStoreSortOrder);
                    continue;
                }

                // Likewise, the sort slot is claimed before the size checks, so a rejected row
                // still blocks its sortOrder.
                var ordering = new StoreSortKey(packageId, sortOrder);
                if (!orderKeys.Add(ordering))
                {
                    result.RecordStoreItemRejection(DuplicateStoreSortOrder);
                    continue;
                }

                var emoticonSize = ReadInt64(reader, 5);
                var emoticonOffset = ReadInt64(reader, 6);
                var thumbnailSize = ReadInt64(reader, 7);
                var thumbnailOffset = ReadInt64(reader, 8);
                // Sizes must be positive and offsets non-negative. TryAddPhysical rejects segments
                // whose end overflows a long.
                if (emoticonSize <= 0 || emoticonOffset < 0 || thumbnailSize <= 0 || thumbnailOffset < 0 ||
                    !TryAddPhysical(emoticonOffset, emoticonSize, out _) ||
                    !TryAddPhysical(thumbnailOffset, thumbnailSize, out _))
                {
                    result.RecordStoreItemRejection(InvalidOffsetOrSize);
                    continue;
                }

                staged.Add(new StoreItemEntry(new EmoticonStoreItemRecord
                {
                    SourceRowId = ReadInt64(reader, 0),
                    PackageId = packageId,
                    Md5 = md5,
                    Type = ReadInt32(reader, 3),
                    SortOrder = sortOrder,
                    EmoticonSize = emoticonSize,
                    EmoticonOffset = emoticonOffset,
                    ThumbnailSize = thumbnailSize,
                    ThumbnailOffset = thumbnailOffset,
                    Caption = captionMatch.Caption,
                    CaptionLanguage = captionMatch.Language
                }));
            }
        }

        // Built after ParsePackages has appended each package's resources, so the lookups find
        // them. ParsePackages rejects duplicate ids, so ToDictionary sees each id once.
        var containersByPackage = result.Packages.ToDictionary(
            package => package.PackageId,
            package => new ResourcePair(
                FindContainerResource(result, package.PackageId, "store-package-decrypted"),
                FindContainerResource(result, package.PackageId, "store-package-panel-decrypted")),
            StringComparer.Ordinal);

        foreach (var package in staged.GroupBy(item => item.StoreItem.PackageId, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var items = package.ToList();
            // Keyed by rowid, which is unique within the table, so each row gets at most one
            // reason.
            var failures = new Dictionary<long, string>();
            // Cannot miss. Every staged item's package passed the packages check, and each
            // accepted package was also added to the result.
            var containers = containersByPackage[package.Key];
            // Order matters. AddFailure keeps the first reason per row, so an emoticon-segment
            // failure wins over a thumbnail-segment failure for the same row.
            ValidateContainerSegments(items, true, containers.EmoticonResource, failures);
            ValidateContainerSegments(items, false, containers.ThumbnailResource, failures);

            // Items are emitted in sortOrder, which is unique within a package because of
            // orderKeys.
            foreach (var stagedItem in items.OrderBy(item => item.StoreItem.SortOrder))
            {
                if (failures.TryGetValue(stagedItem.StoreItem.SourceRowId, out var reason))
                {
                    result.RecordStoreItemRejection(reason);
                }
                else
                {
                    result.AddStoreItem(stagedItem.StoreItem);
                }
            }
        }
    }

    private static void ValidateContainerSegments(
        IReadOnlyList<StoreItemEntry> items,
        bool useEmoticonOffsets,
        EmoticonLocalResourceRecord? container,
        IDictionary<long, string> failures)
    {
        // Walks the segments in offset order and expects them to tile the container from byte 0
        // with no holes. Example: sizes 10 at 0 and 20 at 10 move the expected offset 0 → 10 → 30.
        // A next segment at 25 is an overlap and one at 35 is a gap.
        long expected = 0;
        foreach (var item in items.OrderBy(value =>
                     useEmoticonOffsets ? value.StoreItem.EmoticonOffset : value.StoreItem.ThumbnailOffset))
        {
            var source = item.StoreItem;
            var offset = useEmoticonOffsets ? source.EmoticonOffset : source.ThumbnailOffset;
            var size = useEmoticonOffsets ? source.EmoticonSize : source.ThumbnailSize;
            // Staged rows already passed this at read time. Here it only yields the segment end.
            if (!TryAddPhysical(offset, size, out var end))
            {
                AddFailure(failures, source.SourceRowId, InvalidOffsetOrSize);
                continue;
            }

            if (offset < expected)
            {
                AddFailure(failures, source.SourceRowId, ContainerSegmentOverlap);
            }
            else if (offset > expected)
            {
                AddFailure(failures, source.SourceRowId, ContainerSegmentGap);
            }

            // The bounds check only runs when the container file exists. Gap and overlap checks
            // still run without it.
            if (container?.PhysicalPath != null && File.Exists(container.PhysicalPath) &&
                end > container.PhysicalSize)
            {
                AddFailure(failures, source.SourceRowId, ContainerOutOfBounds);
            }

            // Math.Max keeps a short overlapping segment from pulling the expected offset back.
            // After 0..30, a segment 10..15 is flagged and the expected offset stays 30.
            expected = Math.Max(expected, end);
        }
    }

    private static void ParsePreferences(
        SqliteConnection connection,
        EmoticonImportResult result,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT localId, key, i64Val, f64Val, strVal, blobVal FROM " +
                              PreferencesTable + " ORDER BY localId ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.RawPreferenceRows++;
            var key = ReadText(reader, 1);
            if (string.IsNullOrWhiteSpace(key))
            {
                result.RecordPreferenceRejection(InvalidPreferenceKey);
                continue;
            }

            result.AddPreference(new EmoticonPreferenceRecord
            {
                SourceRowId = ReadInt64(reader, 0),
                Key = key,
                ValueInt64 = reader.IsDBNull(2) ? null : ReadInt64(reader, 2),
                ValueDouble = reader.IsDBNull(3)
                    ? null
                    : Convert.ToDouble(reader.GetValue(3), CultureInfo.InvariantCulture),
                ValueString = ReadText(reader, 4),
                ValueBlob = reader.IsDBNull(5) ? [] : (byte[])reader.GetValue(5)
            });
        }
    }

    private static void AppendResource(
        string accountRoot,
        string ownerKey,
        string kind,
        EmoticonImportResult result,
        params string[] components)
    {
        var relativePath = string.Join("/", components.Select(static value => value.Replace('\\', '/')));
        if (!TryResolveAccountPath(accountRoot, out var physicalPath, components))
        {
            // No physical path is stored when the path cannot be resolved under the root.
            result.AddLocalResource(new EmoticonLocalResourceRecord
            {
                OwnerKey = ownerKey,
                Kind = kind,
                RelativePath = relativePath,
                Status = "unsafe_path",
                FailureReason = "unsafe_path"
            });
            return;
        }

        if (!File.Exists(physicalPath))
        {
            result.AddLocalResource(new EmoticonLocalResourceRecord
            {
                OwnerKey = ownerKey,
                Kind = kind,
                RelativePath = relativePath,
                PhysicalPath = physicalPath,
                Status = "missing",
                FailureReason = "missing"
            });
            return;
        }

        try
        {
            var size = new FileInfo(physicalPath).Length;
            // Decrypted payloads are whole AES blocks. 4096 bytes is aligned, while 4100 or 0
            // bytes is "misaligned".
            var aligned = size > 0 && size % AesBlockSize == 0;
            result.AddLocalResource(new EmoticonLocalResourceRecord
            {
                OwnerKey = ownerKey,
                Kind = kind,
                RelativePath = relativePath,
                PhysicalPath = physicalPath,
                PhysicalSize = size,
                IsBlockAligned = aligned,
                Status = aligned ? "available" : "misaligned",
                FailureReason = aligned ? null : "misaligned"
            });
        }
        catch (Exception)
        {
            result.AddLocalResource(new EmoticonLocalResourceRecord
            {
                OwnerKey = ownerKey,
                Kind = kind,
                RelativePath = relativePath,
                PhysicalPath = physicalPath,
                Status = "unreadable",
                FailureReason = "unreadable"
            });
        }
    }

    private static EmoticonLocalResourceRecord? FindContainerResource(
        EmoticonImportResult result,
        string ownerKey,
        string kind)
    {
        return result.Resources.FirstOrDefault(resource =>
            string.Equals(resource.OwnerKey, ownerKey, StringComparison.Ordinal) &&
            string.Equals(resource.Kind, kind, StringComparison.Ordinal));
    }

    private static void AddFailure(IDictionary<long, string> failures, long source, string reason)
    {
        // The first reason recorded for a row is kept. Later reasons for that row are dropped.
        if (!failures.ContainsKey(source))
        {
            failures[source] = reason;
        }
    }

    private static bool TryAddPhysical(long offset, long size, out long end)
    {
        try
        {
            // checked turns overflow into OverflowException. Example: offset long.MaxValue with
            // size 1 returns false instead of wrapping negative.
            end = checked(offset + size);
            return end >= 0;
        }
        catch (OverflowException)
        {
            end = 0;
            return false;
        }
    }

    private static string Md5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static bool IsSingleRelativeSegment(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." &&
               !Path.IsPathRooted(value) &&
               value.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               value.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    private static bool IsHex(string value, int length)
    {
        return value.Length == length && value.All(Uri.IsHexDigit);
    }

    private static string NormalizeHex(string value)
    {
        // Both check and storage use this form, so case-insensitive comparers see the same key.
        return value.Trim().ToLowerInvariant();
    }

    private static string ReadText(SqliteDataReader reader, int ordinal)
    {
        // NULL reads as an empty string, so NULL and "" cannot be told apart afterwards.
        return reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static long ReadInt64(SqliteDataReader reader, int ordinal)
    {
        // NULL reads as 0.
        return reader.IsDBNull(ordinal) ? 0L : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static int ReadInt32(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private sealed record PersonalEntry(EmoticonPersonalRecord PersonalRecord);

    private sealed record StoreItemEntry(EmoticonStoreItemRecord StoreItem);

    private sealed record StoreSortKey(string PackageId, int SortOrder);

    private sealed record StoreItemKey(string PackageId, string Md5);

    private sealed record CaptionKey(string PackageId, string Md5, string Language);

    private sealed record ResourcePair(
        EmoticonLocalResourceRecord? EmoticonResource,
        EmoticonLocalResourceRecord? ThumbnailResource);
}
