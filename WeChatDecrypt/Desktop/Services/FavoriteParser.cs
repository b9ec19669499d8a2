using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Records;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Turns the decrypted favorites database and the resource folders next to it into records. Rows
/// that cannot be used are counted as rejections, and doubtful fields as warnings, instead of
/// stopping the import.
/// </summary>
public sealed class FavoriteParser
{
    public const string DatabaseUnavailable = "favorite_database_unavailable";
    public const string QuickCheckFailed = "quick_check_failed";
    public const string XmlTooLarge = "xml_too_large";
    public const string XmlDtdProhibited = "xml_dtd_prohibited";
    public const string MalformedXml = "malformed_xml";
    public const string RootTypeMismatch = "root_type_mismatch";
    public const string UnknownFavoriteType = "unknown_favorite_type";
    public const string InvalidPartType = "invalid_part_type";
    public const string UnknownPartType = "unknown_part_type";
    public const string UnknownResourceFormat = "unknown_resource_format";
    public const string InvalidNumericField = "invalid_numeric_field";
    public const string DataListCountMismatch = "datalist_count_mismatch";
    public const string EmptyTagName = "empty_tag_name";
    public const string OrphanTagBinding = "orphan_tag_binding";
    public const string UnexpectedTagOperation = "unexpected_tag_operation";
    public const string FavoriteResourceDirectoryMissing = "favorite_resource_directory_missing";
    public const string ResourcePathOutsideAccountRoot = "resource_path_outside_account_root";
    public const string InvalidResourcePath = "invalid_resource_path";
    public const string InvalidResourceWrapper = "invalid_resource_wrapper";
    public const string ResourceCandidateNotFound = "resource_candidate_not_found";

    /// <summary>
    /// Written into each record as its source path; it is not used to open the database.
    /// </summary>
    private const string FavoriteDatabaseRelativePath = "favorite/favorite.db";
    private const int MaximumXmlCharacters = 1_048_576;
    private const int MaximumPartsPerFavorite = 10;
    private const int OdBufHeaderLength = 14;
    private const long OdBufMetadataLength = 0x1f;
    private const long OdBufTrailerLength = 1024;
    private static readonly byte[] WrapperSignature =
    [
        0x07,
        0x08,
        0x56,
        0x32
    ];
    /// <summary>
    /// Compared without regard to case, after leading dots have been stripped from the format.
    /// </summary>
    private static readonly HashSet<string> KnownResourceFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "3gp",
        "aac",
        "ac3",
        "amr",
        "av1",
        "avc",
        "avif",
        "bmp",
        "css",
        "da",
        "dat",
        "db",
        "gif",
        "hevc",
        "heic",
        "html",
        "jpg",
        "jpeg",
        "lrc",
        "mp3",
        "mp4",
        "png",
        "svg",
        "txt",
        "vvc"
    };

    /// <summary>
    /// The parse runs on the thread pool. A token canceled before the work starts cancels the task
    /// without running it.
    /// </summary>
    public static Task<FavoriteImportResult> ParseAsync(
        string decryptedDatabasePath,
        string accountRootDirectory,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Parse(decryptedDatabasePath, accountRootDirectory, cancellationToken), cancellationToken);

    private static FavoriteImportResult Parse(
        string decryptedDatabasePath,
        string accountRootDirectory,
        CancellationToken cancellationToken)
    {
        // A missing database gives Unavailable before any file under the account root is touched.
        if (string.IsNullOrWhiteSpace(decryptedDatabasePath) || !File.Exists(decryptedDatabasePath))
        {
            return FavoriteImportResult.Unavailable(Strings.FavoriteDatabaseMissing);
        }

        if (string.IsNullOrWhiteSpace(accountRootDirectory))
        {
            return FavoriteImportResult.Unavailable(Strings.FavoriteAccountRootInvalid);
        }

        try
        {
            // The root is normalized once, so safe-path checks and stored relative paths all
            // compare against the same string.
            var normalizedAccountRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRootDirectory));
            var result = new FavoriteImportResult();
            ParseDatabaseRows(decryptedDatabasePath, result, cancellationToken);
            ParseResourceFiles(normalizedAccountRoot, result, cancellationToken);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return FavoriteImportResult.Unavailable(exception.Message);
        }
    }

    private static void ParseDatabaseRows(
        string decryptedDatabasePath,
        FavoriteImportResult result,
        CancellationToken cancellationToken)
    {
        using var connection = SqliteConnectionFactory.OpenConnection(decryptedDatabasePath, SqliteCacheMode.Default);
        connection.Open();
        result.QuickCheckResult = RunQuickCheck(connection, cancellationToken);
        // The result is still returned with ErrorReason set. No favorites, tags or bindings are
        // read from a database that fails the check.
        if (!result.QuickCheckPassed)
        {
            result.ErrorReason = Strings.FavoriteDatabaseFailure + result.QuickCheckResult;
            return;
        }

        // The order matters: ReadTagBindings judges orphans against the favorites and tags already
        // accepted. Bindings to favorites rejected here therefore count as orphans.
        ReadFavorites(connection, result, cancellationToken);
        ReadTags(connection, result, cancellationToken);
        ReadTagBindings(connection, result, cancellationToken);
    }

    private static string RunQuickCheck(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var lines = new List<string>();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            lines.Add(Convert.ToString(
                reader.GetValue(0),
                CultureInfo.InvariantCulture) ?? string.Empty);
        }

        // A healthy database returns a single "ok" row. Anything else, including no rows, is
        // joined into one message that lists every row.
        return lines.Count == 1 &&
            string.Equals(lines[0], Strings.Ok, StringComparison.OrdinalIgnoreCase)
                ? Strings.Ok
                : string.Join(Strings.ProxyLineSeparator, lines);
    }

    private static void ReadFavorites(
        SqliteConnection connection,
        FavoriteImportResult result,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT local_id, server_id, type, update_time, local_update_status_val, " +
            "update_seq, localversion, content_xml, source_id, sync_status, upload_status, " +
            "item_upload_error_code, transfer_res_status, transfer_res_err_code, " +
            "from_user, from_user_id, real_chat_name, real_chat_name_id, read_status_content " +
            "FROM FavItemTab ORDER BY local_id ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.RawFavoriteRows++;
            var localId = ReadLong(reader, 0);
            var type = ReadInt(reader, 2);
            var contentXml = ReadText(reader, 7);
            if (!TryParseXmlContent(contentXml, out var document, out var xmlReason) ||
                document == null)
            {
                result.CountRejectedFavorite(xmlReason ?? MalformedXml);
                continue;
            }

            var root = document.Root;
            // The root must be named favitem, compared by local name, or the row is rejected as
            // malformed.
            if (root == null || root.Name.LocalName != "favitem")
            {
                result.CountRejectedFavorite(MalformedXml);
                continue;
            }

            // A missing or non-numeric type attribute, or one that differs from the type column,
            // rejects the whole row. It is counted under UnknownFavoriteType.
            if (!int.TryParse(
                    (string?)root.Attribute("type"),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var xmlType) ||
                xmlType != type)
            {
                result.CountRejectedFavorite(UnknownFavoriteType);
                continue;
            }

            var warnings = new List<string>();
            // A type that agrees with its column but is not in the known list is kept, with a
            // warning only.
            if (!FavoriteItemTypes.IsKnown(type))
            {
                AddWarning(warnings, result, UnknownFavoriteType);
            }

            var dataListElement = FirstElement(root, "datalist");
            var parts = dataListElement?
                .Elements()
                .Where(element => element.Name.LocalName == "dataitem")
                .ToList() ?? [];
            // The count attribute is optional and not checked when absent. A non-numeric value
            // counts as a mismatch, just like a wrong number.
            var countAttribute = dataListElement?.Attribute("count");
            if (countAttribute != null &&
                (!int.TryParse(
                    countAttribute.Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var declaredCount) ||
                declaredCount != parts.Count))
            {
                AddWarning(warnings, result, DataListCountMismatch);
            }

            // The ordinal is the position among dataitem elements only. Other children of datalist
            // do not take up positions.
            for (var ordinal = 0; ordinal < parts.Count; ordinal++)
            {
                result.RawPartRows++;
                var part = ParsePart(localId, ordinal, parts[ordinal], result);
                result.AddPart(part);
                // These counters track exactly the parts for which ToReferences later builds a
                // reference: one per parsed size field.
                if (part.FullSize.HasValue)
                {
                    result.DeclaredDataResources++;
                }

                if (part.ThumbnailFullSize.HasValue)
                {
                    result.DeclaredThumbnailResources++;
                }
            }

            var sourceElement = FirstElement(root, "source");
            // With no source element every field is empty or null, but a source record is still
            // attached.
            var source = new FavoriteSourceRecord
            {
                RawSourceType = ReadAttribute(sourceElement, "sourcetype"),
                RawSourceIdAttribute = ReadAttribute(sourceElement, "sourceid"),
                FromUser = ReadElementText(sourceElement, "fromusr"),
                ToUser = ReadElementText(sourceElement, "tousr"),
                RealChatName = ReadElementText(sourceElement, "realchatname"),
                EditUser = ReadElementText(sourceElement, "editusr"),
                AppId = ReadElementText(sourceElement, "appid"),
                MessageId = ParseNullableLong(
                    ReadElementText(sourceElement, "msgid"),
                    warnings,
                    result),
                CreateTime = ParseNullableLong(
                    ReadElementText(sourceElement, "createtime"),
                    warnings,
                    result),
                SourceIdElement = ReadElementText(sourceElement, "sourceid")
            };

            var tagServerIds = new List<long>();
            var tagIdList = FirstElement(root, "taglist");
            IEnumerable<XElement> tagIdElements = tagIdList?
                .Elements()
                .Where(element => element.Name.LocalName == "tagid") ??
                Enumerable.Empty<XElement>();
            // Tag ids that do not parse raise a warning and are left out of the list.
            foreach (var tagIdElement in tagIdElements)
            {
                if (long.TryParse(
                        tagIdElement.Value.Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var tagServerId))
                {
                    tagServerIds.Add(tagServerId);
                }
                else
                {
                    AddWarning(warnings, result, InvalidNumericField);
                }
            }

            var xmlTagElement = FirstElement(root, "tagname");
            var xmlTagNames = xmlTagElement?
                .Elements()
                .Where(element => element.Name.LocalName == "favtag")
                .Select(element => element.Value.Trim())
                .ToList() ?? [];

            result.AddFavorite(new FavoriteRecord
            {
                LocalId = localId,
                ServerId = ReadLong(reader, 1),
                Type = type,
                UpdateSequence = ReadLong(reader, 5),
                Flag = ReadInt(reader, 4),
                UpdateTime = ReadLong(reader, 3),
                Version = ReadInt(reader, 6),
                RawContentXml = contentXml,
                SourceId = ReadText(reader, 8),
                SyncStatus = ReadInt(reader, 9),
                UploadStatus = ReadInt(reader, 10),
                UploadErrorCode = ReadInt(reader, 11),
                TransferResourceStatus = ReadInt(reader, 12),
                TransferResourceErrorCode = ReadInt(reader, 13),
                FromUser = ReadText(reader, 14),
                FromUserId = ReadLong(reader, 15),
                RealChatName = ReadText(reader, 16),
                RealChatNameId = ReadLong(reader, 17),
                RawExtensionBuffer = ReadText(reader, 18),
                Title = ReadElementTextOrNull(root, "title"),
                Description = ReadElementTextOrNull(root, "desc"),
                Source = source,
                XmlTagServerIds = tagServerIds,
                XmlTagNames = xmlTagNames,
                Warnings = warnings,
                SourceDatabaseRole = FavoriteImportResult.DatabaseRole,
                SourceDatabasePath = FavoriteDatabaseRelativePath,
                SourceTable = "FavItemTab",
                SourceRowId = localId
            });
        }
    }

    private static FavoritePartRecord ParsePart(
        long favoriteLocalId,
        int ordinal,
        XElement element,
        FavoriteImportResult result)
    {
        var warnings = new List<string>();
        var rawType = ReadAttribute(element, "type");
        int? type = null;
        if (!int.TryParse(
                rawType,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsedType))
        {
            AddWarning(warnings, result, InvalidPartType);
        }
        else
        {
            type = parsedType;
            if (!FavoritePartTypes.IsKnown(parsedType))
            {
                AddWarning(warnings, result, UnknownPartType);
            }
        }

        var rawFormat = ReadElementTextOrNull(element, "format");
        // Leading dots are stripped, so ".jpg" and "jpg" are treated alike. An empty or missing
        // format raises no warning.
        var normalizedFormat = (rawFormat ?? string.Empty).TrimStart('.');
        if (normalizedFormat.Length > 0 &&
            !KnownResourceFormats.Contains(normalizedFormat))
        {
            AddWarning(warnings, result, UnknownResourceFormat);
        }

        return new FavoritePartRecord
        {
            FavoriteLocalId = favoriteLocalId,
            Ordinal = ordinal,
            RawDataType = rawType,
            DataType = type,
            DataId = ReadAttribute(element, "dataid"),
            DataSourceId = ReadAttribute(element, "datasourceid"),
            HtmlId = ReadAttribute(element, "htmlid"),
            SubType = ReadAttribute(element, "subtype"),
            DataStatus = ReadAttribute(element, "dataitemstatus"),
            Title = ReadElementTextOrNull(element, "datatitle"),
            Description = ReadElementTextOrNull(element, "datadesc"),
            Format = rawFormat,
            Duration = ParseNullableLong(
                ReadElementText(element, "duration"),
                warnings,
                result),
            FullMd5 = ReadElementText(element, "fullmd5"),
            Head256Md5 = ReadElementText(element, "head256md5"),
            FullSize = ParseNullableLong(
                ReadElementText(element, "fullsize"),
                warnings,
                result),
            CdnDataKey = ReadElementText(element, "cdn_dataurl"),
            CdnDataAddressHex = ReadElementText(element, "cdn_datakey"),
            ThumbnailFullMd5 = ReadElementText(element, "thumbfullmd5"),
            ThumbnailHead256Md5 = ReadElementText(element, "thumbhead256md5"),
            ThumbnailFullSize = ParseNullableLong(
                ReadElementText(element, "thumbfullsize"),
                warnings,
                result),
            CdnThumbnailKey = ReadElementText(element, "cdn_thumburl"),
            CdnThumbnailAddressHex = ReadElementText(element, "cdn_thumbkey"),
            Warnings = warnings
        };
    }

    private static void ReadTags(
        SqliteConnection connection,
        FavoriteImportResult result,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT local_id, server_id, tag_name, tag_seq FROM FavTagTab ORDER BY local_id ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.RawTagRows++;
            var name = ReadText(reader, 2);
            // A tag with a blank name is still added.
            if (string.IsNullOrWhiteSpace(name))
            {
                result.CountWarning(EmptyTagName);
            }

            result.AddTag(new FavoriteTagRecord
            {
                LocalId = ReadLong(reader, 0),
                ServerId = ReadLong(reader, 1),
                Name = name,
                Sequence = ReadLong(reader, 3)
            });
        }
    }

    private static void ReadTagBindings(
        SqliteConnection connection,
        FavoriteImportResult result,
        CancellationToken cancellationToken)
    {
        // The sets hold only rows that were accepted, not every row in the tables.
        var favoriteIds = result.Favorites.Select(favorite => favorite.LocalId).ToHashSet();
        var tagIds = result.Tags.Select(tag => tag.LocalId).ToHashSet();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT tag_local_id, tag_server_id, fav_local_id, fav_server_id, operation_tag " +
            "FROM FavTagIndexTab ORDER BY tag_local_id ASC, fav_local_id ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.RawTagBindingRows++;
            var tagLocalId = ReadLong(reader, 0);
            var favoriteLocalId = ReadLong(reader, 2);
            if (!tagIds.Contains(tagLocalId) || !favoriteIds.Contains(favoriteLocalId))
            {
                result.CountRejectedTagBinding(OrphanTagBinding);
                continue;
            }

            var operation = ReadInt(reader, 4);
            // Bindings with any operation other than 1 are still added, with a warning.
            if (operation != 1)
            {
                result.CountWarning(UnexpectedTagOperation);
            }

            result.AddTagBinding(new FavoriteTagBindingRecord
            {
                TagLocalId = tagLocalId,
                TagServerId = ReadLong(reader, 1),
                FavoriteLocalId = favoriteLocalId,
                FavoriteServerId = ReadLong(reader, 3),
                OperationCode = operation
            });
        }
    }

    private static void ParseResourceFiles(
        string accountRoot,
        FavoriteImportResult result,
        CancellationToken cancellationToken)
    {
        var favoriteRoot = Path.Combine(
            accountRoot,
            "FavoriteConfig",
            FavoriteImportResult.DatabaseRole);
        // A missing favorites directory is a warning only; the rows already read from the database
        // are kept.
        if (!Directory.Exists(favoriteRoot))
        {
            result.CountWarning(FavoriteResourceDirectoryMissing);
            return;
        }

        var references = ToReferences(result.Parts);
        // Each directory name is the same value as its resource kind.
        var directories = new[]
        {
            (FavoriteResourceKinds.Data, FavoriteResourceKinds.Data),
            (FavoriteResourceKinds.Thumbnail, FavoriteResourceKinds.Thumbnail),
            (FavoriteResourceKinds.TemporaryCdnThumbnail, FavoriteResourceKinds.TemporaryCdnThumbnail)
        };

        foreach (var (directoryName, resourceKind) in directories)
        {
            var kindRoot = Path.Combine(favoriteRoot, directoryName);
            if (!Directory.Exists(kindRoot))
            {
                continue;
            }

            var files = Directory.EnumerateFiles(kindRoot, "*", SearchOption.AllDirectories);
            // Sorting by relative path with ordinal comparison keeps the output order independent
            // of the file system's enumeration order.
            foreach (var file in files.OrderBy(
                         path => Path.GetRelativePath(kindRoot, path),
                         StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.RawResourceFiles++;
                // Every enumerated file goes through this check, so a link inside the favorites
                // tree that points outside the account root is counted as rejected instead of
                // being read.
                if (!TryResolveSafePath(accountRoot, file, out var safePath))
                {
                    result.CountRejectedResourceFile(ResourcePathOutsideAccountRoot);
                    continue;
                }

                var relativeParts = Path.GetRelativePath(kindRoot, safePath)
                    .Split(
                        new[]
                        {
                            Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar
                        },
                        StringSplitOptions.RemoveEmptyEntries);
                // The accepted shape is exactly two hex-digit levels. The folder name has 2
                // characters, and the file name has 32 characters and begins with those same 2
                // characters, e.g. "ab/ab" followed by 30 more hex digits. Any other depth or name
                // is rejected.
                if (relativeParts.Length != 2 ||
                    relativeParts[0].Length != 2 ||
                    relativeParts[1].Length != 32 ||
                    !relativeParts[1].StartsWith(
                        relativeParts[0],
                        StringComparison.OrdinalIgnoreCase) ||
                    !relativeParts.All(part => part.All(Uri.IsHexDigit)))
                {
                    result.CountRejectedResourceFile(InvalidResourcePath);
                    continue;
                }

                if (!TryReadWrapper(safePath, out var logicalLength, out var payloadLength))
                {
                    result.CountRejectedResourceFile(InvalidResourceWrapper);
                    continue;
                }

                // Only data and thumbnail files are matched against declared sizes. A match needs
                // both length checks to agree. For a declared size of 5000, the file must be 5031
                // bytes long (5000 + 0x1f) and its header must give a payload length of 3976 (5000
                // - 1024).
                var candidates = resourceKind == FavoriteResourceKinds.TemporaryCdnThumbnail
                    ? new List<FavoriteResourceReference>()
                    : references
                        .Where(reference =>
                            reference.ResourceKind == resourceKind &&
                            logicalLength == reference.DeclaredSize + OdBufMetadataLength &&
                            payloadLength + OdBufTrailerLength == reference.DeclaredSize)
                        .ToList();
                string classification;
                // Temporary CDN thumbnails are never matched to parts and never raise
                // ResourceCandidateNotFound.
                if (resourceKind == FavoriteResourceKinds.TemporaryCdnThumbnail)
                {
                    classification = FavoriteResourceClassifications.TemporaryCdnThumbnail;
                }
                else if (candidates.Count > 0)
                {
                    classification = FavoriteResourceClassifications.SizeCandidate;
                }
                else
                {
                    classification = FavoriteResourceClassifications.Unmatched;
                    result.CountWarning(ResourceCandidateNotFound);
                }

                result.AddResourceFile(new FavoriteResourceFileRecord
                {
                    ResourceKind = resourceKind,
                    RelativePath = Path.GetRelativePath(accountRoot, safePath)
                        .Replace(Path.DirectorySeparatorChar, '/'),
                    PhysicalPath = safePath,
                    PhysicalSize = logicalLength,
                    WrapperPayloadLength = payloadLength,
                    Classification = classification,
                    IdentityStatus = FavoriteResourceIdentityStatuses.WrapperLengthFilenameAndMeasuredMd5Only,
                    CandidateReferences = candidates
                });
            }
        }
    }

    private static List<FavoriteResourceReference> ToReferences(
        IReadOnlyList<FavoritePartRecord> parts)
    {
        var references = new List<FavoriteResourceReference>();
        foreach (var part in parts)
        {
            if (part.FullSize is { } fullSize)
            {
                references.Add(new FavoriteResourceReference
                {
                    FavoriteLocalId = part.FavoriteLocalId,
                    PartOrdinal = part.Ordinal,
                    ResourceKind = FavoriteResourceKinds.Data,
                    DeclaredSize = fullSize,
                    DeclaredMd5 = part.FullMd5
                });
            }

            if (part.ThumbnailFullSize is { } thumbnailSize)
            {
                references.Add(new FavoriteResourceReference
                {
                    FavoriteLocalId = part.FavoriteLocalId,
                    PartOrdinal = part.Ordinal,
                    ResourceKind = FavoriteResourceKinds.Thumbnail,
                    DeclaredSize = thumbnailSize,
                    DeclaredMd5 = part.ThumbnailFullMd5
                });
            }
        }

        // A fixed sort order makes CandidateReferences come out in the same order on every run.
        return references
            .OrderBy(reference => reference.FavoriteLocalId)
            .ThenBy(reference => reference.PartOrdinal)
            .ThenBy(reference => reference.ResourceKind, StringComparer.Ordinal)
            .ThenBy(reference => reference.DeclaredSize)
            .ThenBy(reference => reference.DeclaredMd5, StringComparer.Ordinal)
            .ToList();
    }

    private static bool TryParseXmlContent(
        string content,
        out XDocument? document,
        out string? reason)
    {
        document = null;
        reason = null;
        // Length is measured in UTF-16 characters, the same unit MaxCharactersInDocument uses, so
        // both limits agree.
        if (content.Length > MaximumXmlCharacters)
        {
            reason = XmlTooLarge;
            return false;
        }

        // This plain text search runs before parsing, so a DTD gets its own rejection reason
        // instead of MalformedXml. Any occurrence rejects the row, even inside a comment or CDATA.
        // DtdProcessing.Prohibit below still applies as a second guard.
        if (content.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reason = XmlDtdProhibited;
            return false;
        }

        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumXmlCharacters,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
        try
        {
            using var stringReader = new StringReader(content);
            using var xmlReader = XmlReader.Create(stringReader, settings);
            document = XDocument.Load(xmlReader, LoadOptions.None);
            return true;
        }
        catch (XmlException)
        {
            reason = MalformedXml;
            return false;
        }
    }

    private static bool TryReadWrapper(
        string path,
        out long logicalLength,
        out long payloadLength)
    {
        logicalLength = 0;
        payloadLength = 0;
        try
        {
            // FileShare.ReadWrite lets the file be opened while another process holds it open for
            // writing.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // The length is recorded before the header checks, so a rejected file still reports
            // its size to the caller.
            logicalLength = stream.Length;
            if (stream.Length < OdBufHeaderLength)
            {
                return false;
            }

            Span<byte> header = stackalloc byte[OdBufHeaderLength];
            stream.ReadExactly(header);
            if (!header[..WrapperSignature.Length].SequenceEqual(WrapperSignature))
            {
                return false;
            }

            // Bytes 10 to 13 are read as an unsigned little-endian 32-bit value, so the result
            // lies between 0 and 4294967295. For example, bytes 00 10 00 00 give 4096.
            payloadLength =
                header[10] |
                ((long)header[11] << 8) |
                ((long)header[12] << 16) |
                ((long)header[13] << 24);
            return payloadLength >= 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static bool TryResolveSafePath(
        string accountRoot,
        string candidatePath,
        out string? safePath)
    {
        safePath = null;
        try
        {
            var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRoot));
            var normalizedCandidate = Path.GetFullPath(candidatePath);
            if (!IsSameOrChild(normalizedCandidate, normalizedRoot))
            {
                return false;
            }

            // A path that is not an existing file is treated as a directory, so the walk still has
            // an object to start from.
            FileSystemInfo current = File.Exists(normalizedCandidate)
                ? new FileInfo(normalizedCandidate)
                : new DirectoryInfo(normalizedCandidate);
            // Walks upward from the candidate until it reaches the account root. Any reparse point
            // met on the way must resolve, through its final target, to somewhere inside the root.
            // Reaching the top of the volume without meeting the root returns false.
            while (!string.Equals(
                       Path.TrimEndingDirectorySeparator(current.FullName),
                       normalizedRoot,
                       StringComparison.OrdinalIgnoreCase))
            {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    var target = current.ResolveLinkTarget(returnFinalTarget: true);
                    if (target == null ||
                        !IsSameOrChild(Path.GetFullPath(target.FullName), normalizedRoot))
                    {
                        return false;
                    }
                }

                var parent = current switch
                {
                    FileInfo file => file.Directory,
                    DirectoryInfo directory => directory.Parent,
                    _ => null
                };
                if (parent == null)
                {
                    return false;
                }

                current = parent;
            }

            safePath = normalizedCandidate;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// The separator is appended before the prefix test, so "C:\data2" is not taken as a child of
    /// "C:\data".
    /// </summary>
    private static bool IsSameOrChild(string path, string root) =>
        string.Equals(Path.TrimEndingDirectorySeparator(path), root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static long? ParseNullableLong(
        string value,
        ICollection<string> warnings,
        FavoriteImportResult result)
    {
        // A blank value gives null with no warning. A non-numeric value gives null plus an
        // InvalidNumericField warning.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        AddWarning(warnings, result, InvalidNumericField);
        return null;
    }

    /// <summary>
    /// Each warning is kept on its record and also added to the import-wide totals.
    /// </summary>
    private static void AddWarning(
        ICollection<string> warnings,
        FavoriteImportResult result,
        string code)
    {
        warnings.Add(code);
        result.CountWarning(code);
    }

    private static XElement? FirstElement(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    /// <summary>
    /// Matching is by local name, so namespaces are ignored and the first match wins. A missing
    /// element or attribute gives an empty string, never null.
    /// </summary>
    private static string ReadAttribute(XElement? element, string localName) =>
        element?.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == localName)?.Value.Trim()
            ?? string.Empty;

    private static string ReadElementText(XElement? element, string localName) =>
        FirstElement(element, localName)?.Value.Trim() ?? string.Empty;

    /// <summary>
    /// An element that is absent or contains only whitespace gives null.
    /// </summary>
    private static string? ReadElementTextOrNull(XElement parent, string localName)
    {
        var value = ReadElementText(parent, localName);
        return value.Length == 0 ? null : value;
    }

    private static string ReadText(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        // NULL becomes an empty string, and a blob becomes lowercase hex, e.g. bytes AB 01 give
        // "ab01".
        return reader.GetValue(ordinal) switch
        {
            string value => value,
            byte[] value => Convert.ToHexString(value).ToLowerInvariant(),
            var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// NULL becomes 0. A text value that is not a number throws, and Parse turns that into an
    /// Unavailable result for the whole import.
    /// </summary>
    private static long ReadLong(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? 0
            : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static int ReadInt(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? 0
            : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
}
