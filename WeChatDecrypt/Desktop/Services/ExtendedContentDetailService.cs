/*
 * Turns an extended content record's JSON payload into an ordered list of labeled display fields
 * for a detail view. It handles favorite records and social timeline or interaction records.
 * BuildPresentation checks HasDetailOverview, parses the payload once and passes the root element
 * to the favorite or social builder. Those builders read every property through the Nullable* and
 * Nested* helpers, which return null for a missing or mistyped property, so bad data drops a field
 * instead of failing. The record's failure-reason text becomes display rows, plainly through
 * FormatFailureReason or, for favorites, with item details through BuildPayloadHeaderMetadata. The
 * class keeps no state, and each builder ends with a field naming the source database, table and
 * row.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using WeChatDecrypt.Desktop.Models;
using UiStrings = global::Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

public static class ExtendedContentDetailService
{
    /// <summary>
    /// BuildPresentation uses this as its gate, so it must stay in step with the builders. Because
    /// &amp;&amp; binds tighter than ||, any favorite record qualifies, but a social record
    /// qualifies only when its source table is a timeline or interaction table. A null record or
    /// any other domain returns false.
    /// </summary>
    public static bool HasDetailOverview(ExtendedContentRecord? record)
    {
        return record is not null
               && (record.Domain == ExtendedContentDomain.Favorite
                   || record.Domain == ExtendedContentDomain.Sns
                   && (SnsTables.IsTimeline(record.SourceTable) || SnsTables.IsInteraction(record.SourceTable)));
    }

    /// <summary>
    /// Returns null when the record has no overview or when its payload is not valid JSON.
    /// Otherwise it returns the fields from the builder for the record's domain.
    /// </summary>
    public static ExtendedContentDetailPresentation? BuildPresentation(
        ExtendedContentRecord? record,
        IReadOnlyDictionary<string, string> displayNames)
    {
        if (!HasDetailOverview(record))
        {
            return null;
        }

        try
        {
            // The record is known to be non-null here because HasDetailOverview returned true. The
            // JsonDocument is disposed when this block ends, and its elements become unusable
            // then. Every builder must therefore copy what it needs into strings before returning,
            // as they all do.
            using var document = JsonDocument.Parse(record!.PayloadJson);
            var fields = record.Domain == ExtendedContentDomain.Favorite
                ? BuildFavoriteFields(record, document.RootElement, displayNames)
                : BuildSnsFields(record, document.RootElement, displayNames);
            return new ExtendedContentDetailPresentation { Fields = fields };
        }
        catch (JsonException)
        {
            // Only parse errors are turned into a null presentation. Other exceptions pass through
            // to the caller.
            return null;
        }
    }

    /// <summary>
    /// Splits on both ';' and ':' and trims each piece. It drops empty pieces and keeps only the
    /// first of any duplicates, compared ordinally, then maps each token and joins the results with
    /// UiStrings.my(). For example, "a; b:a" yields tokens a and b, so two mapped entries are
    /// joined. Null or whitespace-only input yields an empty string, and callers use that to skip
    /// the field.
    /// </summary>
    internal static string FormatFailureReason(string? failureReason)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return string.Empty;
        }

        var tokens = failureReason.Split([';', ':'], StringSplitOptions.RemoveEmptyEntries)
                       .Select(token => token.Trim())
                       .Where(token => token.Length > 0)
                       .Distinct(StringComparer.Ordinal);
        return string.Join(UiStrings.my(), tokens.Select(MapFailureToken));
    }

    /// <summary>
    /// Compares the token ordinally, so case matters. Both nW() and nv() map to the same label. A
    /// token that matches none of the known values is returned unchanged, so new reasons still show
    /// as raw text.
    /// </summary>
    private static string MapFailureToken(string token)
    {
        if (token == UiStrings.nW() || token == UiStrings.nv())
        {
            return UiStrings.BIL();
        }

        if (token == UiStrings.nw())
        {
            return UiStrings.OA();
        }

        if (token == UiStrings.ps())
        {
            return UiStrings.BIl();
        }

        if (token == UiStrings.nX())
        {
            return UiStrings.OB();
        }

        if (token == UiStrings.pj())
        {
            return UiStrings.BIM();
        }

        if (token == UiStrings.pp())
        {
            return UiStrings.BIm();
        }

        if (token == UiStrings.QD())
        {
            return UiStrings.BIN();
        }

        if (token == UiStrings.QE())
        {
            return UiStrings.BIn();
        }

        if (token == UiStrings.Qe())
        {
            return UiStrings.BIO();
        }

        if (token == UiStrings.QJ())
        {
            return UiStrings.BIo();
        }

        if (token == UiStrings.Mo())
        {
            return UiStrings.BIP();
        }

        if (token == UiStrings.aaT())
        {
            return UiStrings.BIp();
        }

        if (token == UiStrings.aQi())
        {
            return UiStrings.BIQ();
        }

        if (token == UiStrings.aBp())
        {
            return UiStrings.BIq();
        }

        return token;
    }

    /// <summary>
    /// Builds the fields in this order: type, title, source name, time, item summary, overview,
    /// diagnostic metadata and source summary. The type and source summary are always present; the
    /// others appear only when they have content.
    /// </summary>
    private static List<ExtendedContentPaymentField> BuildFavoriteFields(
        ExtendedContentRecord record,
        JsonElement payload,
        IReadOnlyDictionary<string, string> displayNames)
    {
        // When a property is missing or has the wrong kind, the default JsonElement (ValueKind
        // Undefined) is used. Every helper then treats it as absent and returns null or empty, so
        // no further null checks are needed.
        var signals = payload.TryGetProperty(UiStrings.Jh(), out var signalElement)
                      && signalElement.ValueKind == JsonValueKind.Object
            ? signalElement
            : default;
        var items = payload.TryGetProperty(UiStrings.mZ(), out var itemElement)
                    && itemElement.ValueKind == JsonValueKind.Array
            ? itemElement
            : default;
        var sources = payload.TryGetProperty(UiStrings.mz(), out var sourceElement)
                      && sourceElement.ValueKind == JsonValueKind.Array
            ? sourceElement
            : default;
        var favoriteType = NullableInt32(signals, UiStrings.NA());
        // A missing or non-integer type becomes 0. That 0 is passed both to GetTypeLabel and to
        // the metadata rows.
        var favoriteTypeValue = favoriteType ?? 0;
        var typeLabel = ExtendedContentDisplayFormatter.GetTypeLabel(favoriteTypeValue);
        var fields = new List<ExtendedContentPaymentField>
        {
            new(
                UiStrings.Na(),
                typeLabel.Length == 0 ? UiStrings.Nb() : typeLabel + UiStrings.NB(),
                UiStrings.FU())
        };
        // Tries the two title properties on the signals object first. It then falls back to the
        // first item in the items array that has either property. Each candidate is normalized
        // from HTML and cut to its first line.
        var title = FirstNonEmpty(
            FirstLine(ExtendedContentDisplayFormatter.NormalizeHtmlText(NullableString(signals, UiStrings.NC()))),
            FirstLine(ExtendedContentDisplayFormatter.NormalizeHtmlText(NullableString(signals, UiStrings.Nc()))),
            FirstLineFromArray(items, UiStrings.NC()),
            FirstLineFromArray(items, UiStrings.Nc()));
        if (title is not null)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.ND(), title, UiStrings.FU()));
        }

        // Prefers the Nd() value placed directly on signals and falls back to the same name inside
        // the OE() child object. Only then is the chosen value resolved through displayNames.
        var sourceName = ExtendedContentDisplayFormatter.ResolveDisplayName(
            FirstNonEmpty(
                NullableString(signals, UiStrings.Nd()),
                NestedString(signals, UiStrings.Nd())),
            displayNames);
        AddIfPresent(fields, UiStrings.NE(), sourceName);
        // The time works the same way: the direct NF() number is used first and the nested Nf()
        // number second. If both are missing, the resulting text is passed to AddIfPresent, which
        // adds the field only when that text is non-empty.
        AddIfPresent(
            fields,
            UiStrings.Ne(),
            ExtendedContentDisplayFormatter.FormatUnixTime(NullableInt64(signals, UiStrings.NF())
                                                           ?? NestedInt64(signals, UiStrings.Nf())));
        var itemSummary = BuildFavoriteItemSummary(items, sources);
        if (itemSummary.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.NG(), itemSummary, UiStrings.FU()));
        }

        AddIfPresent(fields, UiStrings.Ng(), BuildFavoriteOverview(payload));
        // Favorite records show their failure reasons through this enriched metadata rather than
        // through FormatFailureReason. The field uses the Nh() value as its third argument, as the
        // social builders do for their failure field.
        var metadata = BuildPayloadHeaderMetadata(record, favoriteTypeValue, items);
        if (metadata.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.NH(), metadata, UiStrings.Nh()));
        }

        fields.Add(new ExtendedContentPaymentField(
            UiStrings.NI(),
            BuildSourceSummary(record),
            UiStrings.FU()));
        return fields;
    }

    /// <summary>
    /// HasDetailOverview has already limited social records to interaction or timeline tables, so
    /// any record that is not an interaction is handled as timeline.
    /// </summary>
    private static List<ExtendedContentPaymentField> BuildSnsFields(
        ExtendedContentRecord record,
        JsonElement payload,
        IReadOnlyDictionary<string, string> displayNames)
    {
        if (SnsTables.IsInteraction(record.SourceTable))
        {
            return BuildSnsInteractionFields(record, payload, displayNames);
        }

        return BuildTimelineFields(record, payload, displayNames);
    }

    private static List<ExtendedContentPaymentField> BuildTimelineFields(
        ExtendedContentRecord record,
        JsonElement payload,
        IReadOnlyDictionary<string, string> displayNames)
    {
        var fields = new List<ExtendedContentPaymentField>();
        // An explicit Ni() name wins. Otherwise the NJ() identifier is resolved through
        // displayNames. Both values are trimmed, and the author field is left out when neither
        // gives text.
        var author = FirstNonEmpty(
            NullableString(payload, UiStrings.Ni()),
            TrimToNull(ExtendedContentDisplayFormatter.ResolveDisplayName(
                NullableString(payload, UiStrings.NJ()),
                displayNames))) ?? string.Empty;
        AddIfPresent(fields, UiStrings.Nj(), author);
        AddIfPresent(
            fields,
            UiStrings.NK(),
            ExtendedContentDisplayFormatter.FormatUnixTime(NullableInt64(payload, UiStrings.Nk())));
        // Records from the NL() table take their text from record.Summary instead of the payload's
        // Nl() property.
        var text = record.SourceTable == UiStrings.NL()
            ? record.Summary
            : NullableString(payload, UiStrings.Nl()) ?? string.Empty;
        // Only when the NM() number is exactly 15 is a trailing marker removed from the text. A
        // missing or non-integer value leaves the text unchanged.
        if (NullableInt32(payload, UiStrings.NM()) == 15)
        {
            text = ExtendedContentDisplayFormatter.StripTrailingMarker(text);
        }

        AddIfPresent(fields, UiStrings.Nm(), text.Trim());
        // Called twice with different array, count and label names. The NO() and Np() labels here
        // are the same ones the interaction builder picks for its media type.
        AddMediaListSummary(
            fields,
            payload,
            UiStrings.NN(),
            UiStrings.Nn(),
            UiStrings.NO(),
            displayNames);
        AddMediaListSummary(
            fields,
            payload,
            UiStrings.No(),
            UiStrings.NP(),
            UiStrings.Np(),
            displayNames);
        var linkSummary = BuildLinkSummary(payload);
        if (linkSummary.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.EP(), linkSummary, UiStrings.FU()));
        }

        var parseDetail = FormatFailureReason(record.FailureReason);
        if (parseDetail.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.NH(), parseDetail, UiStrings.Nh()));
        }

        fields.Add(new ExtendedContentPaymentField(
            UiStrings.NI(),
            BuildSourceSummary(record),
            UiStrings.FU()));
        return fields;
    }

    private static List<ExtendedContentPaymentField> BuildSnsInteractionFields(
        ExtendedContentRecord record,
        JsonElement payload,
        IReadOnlyDictionary<string, string> displayNames)
    {
        // NV() and Nv() map to the same media labels the timeline lists use. Any other non-empty
        // value is shown as it is, and a missing value falls back to NW().
        var mediaType = NullableString(payload, UiStrings.Nu()) ?? string.Empty;
        string mediaLabel;
        if (mediaType == UiStrings.NV())
        {
            mediaLabel = UiStrings.NO();
        }
        else if (mediaType == UiStrings.Nv())
        {
            mediaLabel = UiStrings.Np();
        }
        else
        {
            mediaLabel = mediaType.Length > 0 ? mediaType : UiStrings.NW();
        }

        var fields = new List<ExtendedContentPaymentField>
        {
            new(UiStrings.Na(), mediaLabel, UiStrings.FU())
        };
        var uploader = FirstNonEmpty(
            NullableString(payload, UiStrings.Nw()),
            TrimToNull(ExtendedContentDisplayFormatter.ResolveDisplayName(
                NullableString(payload, UiStrings.NX()),
                displayNames))) ?? string.Empty;
        // The uploader's label is built from the media label, so it changes with the media type
        // chosen above.
        AddIfPresent(fields, mediaLabel + UiStrings.Nx(), uploader);

        var user = FirstNonEmpty(
            NullableString(payload, UiStrings.NY()),
            TrimToNull(ExtendedContentDisplayFormatter.ResolveDisplayName(
                NullableString(payload, UiStrings.Ny()),
                displayNames))) ?? string.Empty;
        AddIfPresent(fields, UiStrings.NZ(), user);
        AddIfPresent(fields, UiStrings.Nz(), (NullableString(payload, UiStrings.Nt()) ?? string.Empty).Trim());
        AddIfPresent(
            fields,
            UiStrings.nA(),
            ExtendedContentDisplayFormatter.FormatUnixTime(NullableInt64(payload, UiStrings.na())));
        var failure = FormatFailureReason(record.FailureReason);
        if (failure.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(UiStrings.NH(), failure, UiStrings.Nh()));
        }

        fields.Add(new ExtendedContentPaymentField(UiStrings.NI(), BuildSourceSummary(record), UiStrings.FU()));
        return fields;
    }

    /// <summary>
    /// Adds one multi-line field under mediaLabel. The first line is a header, followed by one line
    /// for each array entry. Nothing is added when the array is missing or empty and no declared
    /// count exists. A declared count of 0 or a negative count still produces a header.
    /// </summary>
    private static void AddMediaListSummary(
        ICollection<ExtendedContentPaymentField> fields,
        JsonElement payload,
        string arrayName,
        string countName,
        string mediaLabel,
        IReadOnlyDictionary<string, string> displayNames)
    {
        var declaredCount = NullableInt32(payload, countName);
        var hasArray = payload.TryGetProperty(arrayName, out var media) && media.ValueKind == JsonValueKind.Array;
        var actualCount = hasArray ? media.GetArrayLength() : 0;
        if (actualCount == 0 && declaredCount is null)
        {
            return;
        }

        // The header shows the real array length, then a suffix chosen by comparing mediaLabel
        // with NO(). For example, an array of 3 with a declared count of 4 shows 3 followed by
        // NS() and 4. A negative or missing declared count shows Nr() instead.
        var lines = new List<string>
        {
            UiStrings.NQ() + actualCount.ToString(CultureInfo.InvariantCulture)
                           + (mediaLabel == UiStrings.NO() ? UiStrings.NR() : UiStrings.Nq())
                           + (declaredCount is { } declaredValue && declaredValue >= 0
                               ? UiStrings.NS() + declaredValue.ToString(CultureInfo.InvariantCulture)
                               : UiStrings.Nr())
        };
        if (hasArray)
        {
            foreach (var item in media.EnumerateArray())
            {
                // The name may end up empty when neither a name nor an identifier is present. The
                // line is still added, so the number of rows matches the array length.
                var name = FirstNonEmpty(
                    NullableString(item, UiStrings.Ni()),
                    ExtendedContentDisplayFormatter.ResolveDisplayName(
                        NullableString(item, UiStrings.NJ()),
                        displayNames)) ?? string.Empty;
                var originalUrl = NullableString(item, UiStrings.Ns()) ?? string.Empty;
                // When an Ns() value exists, it is resolved through displayNames and appended
                // after NT(). This holds even when the name part is empty.
                if (originalUrl.Length > 0)
                {
                    name = name + UiStrings.NT() + ExtendedContentDisplayFormatter.ResolveDisplayName(originalUrl, displayNames);
                }

                var size = NullableString(item, UiStrings.Nt()) ?? string.Empty;
                lines.Add(
                    UiStrings.NU() + name + (size.Length > 0 ? UiStrings.eX() + size : string.Empty));
            }
        }

        fields.Add(new ExtendedContentPaymentField(
            mediaLabel,
            string.Join('\n', lines),
            UiStrings.FU()));
    }

    /// <summary>
    /// Returns one row per favorite item that has a positive nB() size or a non-empty title. Other
    /// items are skipped, and an empty string results when no row qualifies or the items are not an
    /// array.
    /// </summary>
    private static string BuildFavoriteItemSummary(JsonElement items, JsonElement sources)
    {
        if (items.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var rows = new List<string>();
        foreach (var item in items.EnumerateArray())
        {
            var dataSize = NullableInt64(item, UiStrings.nB());
            var title = ExtendedContentDisplayFormatter.NormalizeHtmlText(NullableString(item, UiStrings.NC()));
            if (dataSize is > 0 || title.Length != 0)
            {
                // A titled item shows the first line of its title. An untitled item, which is
                // included only because it has a size, is described by its extension or numeric
                // source type.
                var itemLabel = title.Length > 0
                    ? FirstLine(title) ?? title
                    : DescribeFavoriteSourceType(item);
                var sizeLabel = dataSize is > 0 ? FormatByteSize(dataSize) : UiStrings.nb();
                // Matches the item against the sources array by its nC() and nc() numbers. When no
                // named match is found, nd() is shown in place of a source name.
                var matched = FindMatchingFavoriteItem(
                    sources,
                    NullableInt64(item, UiStrings.nC()),
                    NullableInt32(item, UiStrings.nc()));
                rows.Add(itemLabel + UiStrings.FI() + sizeLabel + UiStrings.nD() + (matched ?? UiStrings.nd()));
            }
        }

        return string.Join('\n', rows);
    }

    /// <summary>
    /// The extension is checked first, with every leading '.' removed and letters made upper case:
    /// ".pdf" becomes "PDF" followed by ne(). Only when there is no extension is the nF() number
    /// mapped. Values other than 2, 3, 4, 5 and 8, or a missing value, give nI().
    /// </summary>
    private static string DescribeFavoriteSourceType(JsonElement item)
    {
        var extension = (NullableString(item, UiStrings.nE()) ?? string.Empty).TrimStart('.');
        if (extension.Length > 0)
        {
            return extension.ToUpperInvariant() + UiStrings.ne();
        }

        return NullableInt32(item, UiStrings.nF()) switch
        {
            2 => UiStrings.nf(),
            3 => UiStrings.nG(),
            4 => UiStrings.ng(),
            5 => UiStrings.nH(),
            8 => UiStrings.nh(),
            _ => UiStrings.nI()
        };
    }

    /// <summary>
    /// Returns null at once when the sources are not an array or when either key is missing. The
    /// search runs through each source's ni() entries in order.
    /// </summary>
    private static string? FindMatchingFavoriteItem(
        JsonElement sources,
        long? localId,
        int? dataType)
    {
        if (sources.ValueKind != JsonValueKind.Array || localId is null || dataType is null)
        {
            return null;
        }

        foreach (var source in sources.EnumerateArray())
        {
            if (!source.TryGetProperty(UiStrings.ni(), out var entries) || entries.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var entry in entries.EnumerateArray())
            {
                if (NullableInt64(entry, UiStrings.nC()) == localId
                    && NullableInt32(entry, UiStrings.nJ()) == dataType)
                {
                    // The first entry whose nC() and nc() values both match ends the search. If
                    // that source has no usable nj() name, the result is null even when a later
                    // source might match.
                    var name = TrimToNull(NullableString(source, UiStrings.nj()));
                    return name is null ? null : UiStrings.nK() + name;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only entries that pass IsLinkCard are counted or listed. The first row holds the counts by
    /// BIR() type, and each card then gets its own row.
    /// </summary>
    private static string BuildLinkSummary(JsonElement payload)
    {
        if (!payload.TryGetProperty(UiStrings.nk(), out var linkList)
            || linkList.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var cards = linkList.EnumerateArray().Where(IsLinkCard).ToList();
        if (cards.Count == 0)
        {
            return string.Empty;
        }

        // Cards are grouped as type 2, type 6 or other. For example, three cards where two have
        // type 2 and one has no type give a first row of "2" with nL() and "1" with nM(), joined
        // by bT(). Counts of zero are left out, and because at least one card exists the row is
        // never empty.
        var typeTwoCount = cards.Count(card => NullableInt32(card, UiStrings.BIR()) == 2);
        var typeSixCount = cards.Count(card => NullableInt32(card, UiStrings.BIR()) == 6);
        var otherCount = cards.Count - typeTwoCount - typeSixCount;
        var counts = new List<string>();
        if (typeTwoCount > 0)
        {
            counts.Add(FormatCount(typeTwoCount, UiStrings.nL()));
        }

        if (typeSixCount > 0)
        {
            counts.Add(FormatCount(typeSixCount, UiStrings.nl()));
        }

        if (otherCount > 0)
        {
            counts.Add(FormatCount(otherCount, UiStrings.nM()));
        }

        var rows = new List<string> { string.Join(UiStrings.bT(), counts) };
        foreach (var card in cards)
        {
            var parts = new List<string>();
            // Each card row joins its rounded dimensions, then its positive byte size, then its
            // description. Parts that are missing are skipped, but the description is always
            // present.
            var mediaSize = DescribeMediaSize(
                NullableDouble(card, UiStrings.nm()),
                NullableDouble(card, UiStrings.nN()));
            if (mediaSize.Length > 0)
            {
                parts.Add(mediaSize);
            }

            var byteSize = NullableInt64(card, UiStrings.nn());
            if (byteSize is > 0)
            {
                parts.Add(FormatByteSize(byteSize));
            }

            parts.Add(DescribeLinkItem(card));
            rows.Add(UiStrings.NU() + string.Join(UiStrings.bT(), parts));
        }

        return string.Join('\n', rows);
    }

    private static bool IsLinkCard(JsonElement card)
    {
        var type = NullableString(card, UiStrings.Nu());
        return type == UiStrings.gV() || type == UiStrings.aBT() || type == UiStrings.aBt();
    }

    /// <summary>
    /// A card with an nO() kind is described by its URL, then its title, then a fixed label for
    /// that kind. A card without a kind falls back to its ns() link type. The Ho() link type always
    /// gives nu(), even when a link exists.
    /// </summary>
    private static string DescribeLinkItem(JsonElement card)
    {
        var kind = NullableString(card, UiStrings.nO()) ?? string.Empty;
        var title = TrimToNull(NullableString(card, UiStrings.no()));
        if (kind.Length > 0)
        {
            var url = TrimToNull(NullableString(card, UiStrings.nP()));
            if (url is not null)
            {
                // The prefix depends on whether the kind equals HF(); the URL follows the prefix
                // in both cases.
                return kind == UiStrings.HF() ? UiStrings.nQ() + url : UiStrings.np() + url;
            }

            if (title is not null)
            {
                return UiStrings.nq() + title;
            }

            if (kind == UiStrings.HG())
            {
                return UiStrings.nR();
            }

            if (kind == UiStrings.Hg())
            {
                return UiStrings.nr();
            }

            return UiStrings.nS();
        }

        var linkType = NullableString(card, UiStrings.ns()) ?? string.Empty;
        var link = TrimToNull(NullableString(card, UiStrings.nP()));
        if (linkType == UiStrings.HN())
        {
            return link ?? UiStrings.nt();
        }

        if (linkType == UiStrings.nT())
        {
            return link ?? UiStrings.nU();
        }

        if (linkType == UiStrings.Ho())
        {
            return UiStrings.nu();
        }

        return link ?? UiStrings.nV();
    }

    /// <summary>
    /// Uses the same tokenizing as FormatFailureReason, but gives three kinds of token more detail.
    /// For nv() and nW(), the favorite type number is shown. For nw() and nX(), the value is read
    /// from the item that lists that token as a warning. When that lookup fails, the result is the
    /// same text MapFailureToken would give. Every other token is mapped alone, and empty rows are
    /// dropped before joining.
    /// </summary>
    private static string BuildPayloadHeaderMetadata(
        ExtendedContentRecord record,
        int favoriteType,
        JsonElement items)
    {
        if (string.IsNullOrWhiteSpace(record.FailureReason))
        {
            return string.Empty;
        }

        var tokens = record.FailureReason
                       .Split([';', ':'], StringSplitOptions.RemoveEmptyEntries)
                       .Select(token => token.Trim())
                       .Where(token => token.Length > 0)
                       .Distinct(StringComparer.Ordinal);

        var rows = new List<string>();
        foreach (var token in tokens)
        {
            if (token == UiStrings.nv() || token == UiStrings.nW())
            {
                rows.Add(UiStrings.nx() + favoriteType.ToString(CultureInfo.InvariantCulture) + UiStrings.nY());
                continue;
            }

            if (token == UiStrings.nw())
            {
                var value = FindMatchingFavoriteSourceValue(items, token, UiStrings.ny());
                rows.Add(value is null ? UiStrings.OA() : UiStrings.nZ() + value + UiStrings.nz());
                continue;
            }

            if (token == UiStrings.nX())
            {
                var extension = FindMatchingFavoriteSourceValue(items, token, UiStrings.nE());
                // Leading dots are removed so that ".jpg" and "jpg" both display as "jpg" inside
                // the row.
                extension = extension?.TrimStart('.');
                rows.Add(string.IsNullOrWhiteSpace(extension)
                    ? UiStrings.OB()
                    : UiStrings.Oa() + extension + UiStrings.nz());
                continue;
            }

            rows.Add(FormatFailureReason(token));
        }

        return string.Join(UiStrings.my(), rows.Where(item => item.Length > 0));
    }

    /// <summary>
    /// Returns the trimmed property from the first item whose Ob() array contains the token,
    /// compared ordinally. Each value in that array must be a string or null, because
    /// JsonElement.GetString throws for any other kind.
    /// </summary>
    private static string? FindMatchingFavoriteSourceValue(JsonElement items, string token, string propertyName)
    {
        if (items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (item.TryGetProperty(UiStrings.Ob(), out var warnings)
                && warnings.ValueKind == JsonValueKind.Array
                && warnings.EnumerateArray().Any(value => string.Equals(value.GetString(), token, StringComparison.Ordinal)))
            {
                return TrimToNull(NullableString(item, propertyName));
            }
        }

        return null;
    }

    /// <summary>
    /// The row id is formatted with the invariant culture, so the summary does not change with the
    /// machine's locale.
    /// </summary>
    private static string BuildSourceSummary(ExtendedContentRecord record)
    {
        return record.SourceDatabasePath + UiStrings.bT() + record.SourceTable + UiStrings.OC()
               + record.SourceRowId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Collects the trimmed OD() value of each entry under Oc() and keeps only the first of any
    /// duplicates, compared ordinally, in the order first seen. A payload root that is not an
    /// object yields an empty string.
    /// </summary>
    private static string BuildFavoriteOverview(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(UiStrings.Oc(), out var entries)
            || entries.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var rows = new List<string>();
        foreach (var entry in entries.EnumerateArray())
        {
            var value = TrimToNull(NullableString(entry, UiStrings.OD()));
            if (value is not null && !rows.Contains(value, StringComparer.Ordinal))
            {
                rows.Add(value);
            }
        }

        return string.Join(UiStrings.Od(), rows);
    }

    /// <summary>
    /// Reads a property from the OE() child object. It returns null when either the parent or the
    /// child is not an object.
    /// </summary>
    private static string? NestedString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(UiStrings.OE(), out var nested)
            || nested.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return NullableString(nested, propertyName);
    }

    private static long? NestedInt64(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(UiStrings.OE(), out var nested)
            || nested.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return NullableInt64(nested, propertyName);
    }

    private static string FormatCount(int count, string label)
    {
        return count.ToString(CultureInfo.InvariantCulture) + UiStrings.eY() + label;
    }

    /// <summary>
    /// Values of 1023 or less keep their integer text plus FC(). Values under 1048576 are divided
    /// by 1024, so 1536 gives 1.5 before formatting with the em() pattern and suffix Fb(). Larger
    /// values are divided twice, so 5242880 gives 5 with FB(). Null, zero and negative values give
    /// nb().
    /// </summary>
    internal static string FormatByteSize(long? value)
    {
        if (value is null or <= 0)
        {
            return UiStrings.nb();
        }

        var bytes = (double)value.Value;
        if (bytes < 1024)
        {
            return value.Value.ToString(CultureInfo.InvariantCulture) + UiStrings.FC();
        }

        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024d).ToString(UiStrings.em(), CultureInfo.InvariantCulture) + UiStrings.Fb();
        }

        return (bytes / 1024d / 1024d).ToString(UiStrings.em(), CultureInfo.InvariantCulture) + UiStrings.FB();
    }

    /// <summary>
    /// Both sides must be positive. Math.Round rounds half to even, so 1279.6 by 640.5 becomes 1280
    /// and 640, joined with Oe().
    /// </summary>
    private static string DescribeMediaSize(double? width, double? height)
    {
        if (width is null or <= 0 || height is null or <= 0)
        {
            return string.Empty;
        }

        return ((long)Math.Round(width.Value)).ToString(CultureInfo.InvariantCulture)
               + UiStrings.Oe()
               + ((long)Math.Round(height.Value)).ToString(CultureInfo.InvariantCulture);
    }

    private static void AddIfPresent(
        ICollection<ExtendedContentPaymentField> fields,
        string label,
        string? value)
    {
        // Null and empty values are skipped, but whitespace-only text would be added, so callers
        // trim before calling.
        if (value is { Length: > 0 })
        {
            fields.Add(new ExtendedContentPaymentField(label, value, UiStrings.FU()));
        }
    }

    /// <summary>
    /// Trims the text first, so the cut before the first CR or LF can never be empty. For example,
    /// "  Hello\r\nWorld " returns "Hello". Null or blank text returns null.
    /// </summary>
    private static string? FirstLine(string? text)
    {
        var normalized = TrimToNull(text);
        if (normalized is null)
        {
            return null;
        }

        var lineBreak = normalized.IndexOfAny(['\r', '\n']);
        return lineBreak < 0 ? normalized : normalized[..lineBreak].Trim();
    }

    private static string? FirstLineFromArray(JsonElement elements, string propertyName)
    {
        if (elements.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var element in elements.EnumerateArray())
        {
            // Returns the first element whose property gives a non-blank first line. Later
            // elements are not read.
            var line = FirstLine(ExtendedContentDisplayFormatter.NormalizeHtmlText(NullableString(element, propertyName)));
            if (line is not null)
            {
                return line;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null unless the element is an object that holds the property as a JSON string. A
    /// number such as 5 therefore gives null, not "5".
    /// </summary>
    private static string? NullableString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }

    private static long? NullableInt64(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // A fractional number such as 3.5, or one outside the long range, gives null rather than
        // throwing.
        return property.TryGetInt64(out var value) ? value : null;
    }

    private static int? NullableInt32(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Numbers that fit in a long but not in an int, such as 3000000000, give null here. That
        // makes type comparisons like == 15 fail instead of wrapping around.
        return property.TryGetInt32(out var value) ? value : null;
    }

    private static double? NullableDouble(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return property.TryGetDouble(out var value) ? value : null;
    }

    /// <summary>
    /// Trims each candidate and returns the first that is not blank, or null when all are blank.
    /// Because the arguments are params, every candidate is computed before the call, so
    /// display-name lookups run even when an earlier value wins.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values
            .Select(TrimToNull)
            .FirstOrDefault(value => value is not null);
    }

    private static string? TrimToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
