/*
 * Turns stored extended-content records from the appmsg and appmsgTemplate tables into payment
 * presentations made of a title line, a summary and labelled fields. Each record's JSON payload
 * lists referenced messages under raw_content_xml.refers. BuildPresentation matches those keys
 * against caller-supplied snapshots, orders the matches by creation time and parses each
 * snapshot's XML for a wcpayinfo block. Template records go through a transfer-style builder and
 * the rest through a receipt-style builder, both falling back across payload JSON values and
 * parsed XML. CollectReferences lets a caller learn which message keys to load before calling
 * BuildPresentation with the loaded snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using WeChatDecrypt.Desktop.Models;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

public static class ExtendedContentPaymentService
{
    /// <summary>
    /// Takes the first currency sign followed by digits. If the digits are followed by a dot,
    /// exactly two decimals are needed to take the fraction, so "￥8.00" yields 8.00 while "￥8.5"
    /// yields only 8.
    /// </summary>
    private static readonly Regex FeedescAmountRegex = new(@"(?<currency>[¥￥$€£])\s*(?<amount>\d+(?:\.\d{2})?)", RegexOptions.Compiled);

    /// <summary>
    /// Pairs a referenced key with its loaded snapshot so the two stay together through sorting.
    /// </summary>
    private sealed record MessageEntry(MessageSourceKey SourceKey, AssociatedMessageSnapshot Snapshot);

    /// <summary>
    /// Holds values read from one message's XML. Every property stays null unless its element is
    /// present and non-blank.
    /// </summary>
    private sealed class PaymentInfo
    {
        /// <summary>
        /// Set only when a wcpayinfo element was found. Without that element, only AmountText can
        /// carry a value.
        /// </summary>
        public bool IsComplete { get; set; }
        public int? StatusCode { get; set; }
        public string? Amount { get; set; }
        public string? AmountText { get; set; }
        public string? Title { get; set; }
        public string? Payer { get; set; }
        public long? ExpireTime { get; set; }
        public long? PayTime { get; set; }
        public string? Note { get; set; }
        public string? Sender { get; set; }
        public string? Remark { get; set; }
        public string? Channel { get; set; }
        public string? Bank { get; set; }
        public string? Reference { get; set; }
    }

    /// <summary>
    /// Both the general domain and one of the two message tables are required. All other records
    /// yield no references and no presentation.
    /// </summary>
    public static bool IsPaymentRecord(ExtendedContentRecord record)
    {
        return record is { Domain: ExtendedContentDomain.General }
            && record.SourceTable is "appmsg" or "appmsgTemplate";
    }

    /// <summary>
    /// Merges the references of many records, keeping the first-seen order and dropping repeats by
    /// the key's own equality. For example, records giving [A, B] and [B, C] produce [A, B, C].
    /// </summary>
    public static List<MessageSourceKey> CollectReferences(IEnumerable<ExtendedContentRecord> records)
    {
        var ordered = new List<MessageSourceKey>();
        var seen = new HashSet<MessageSourceKey>();
        foreach (var record in records)
        {
            foreach (var reference in CollectReferences(record))
            {
                if (seen.Add(reference))
                {
                    ordered.Add(reference);
                }
            }
        }

        return ordered;
    }

    /// <summary>
    /// Malformed JSON and non-payment records both give an empty list rather than an exception.
    /// Repeats inside one record are not removed here.
    /// </summary>
    public static IReadOnlyList<MessageSourceKey> CollectReferences(ExtendedContentRecord record)
    {
        if (!IsPaymentRecord(record))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(record.PayloadJson);
            return ParseReferences(document.RootElement);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns null when the record is not a payment record, no snapshots were given, the JSON is
    /// malformed or none of its references has a loaded snapshot.
    /// </summary>
    public static ExtendedContentPaymentPresentation? BuildPresentation(
        ExtendedContentRecord record,
        IReadOnlyDictionary<string, string> displayNames,
        IReadOnlyDictionary<MessageSourceKey, AssociatedMessageSnapshot>? snapshots)
    {
        if (!IsPaymentRecord(record) || snapshots == null || snapshots.Count == 0)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(record.PayloadJson);
            var root = document.RootElement;
            // When the property is missing or not an object, default(JsonElement) is used. The Get
            // helpers check ValueKind, so that default reads as empty or null instead of throwing.
            var sender = root.TryGetProperty("sender", out var senderElement) && senderElement.ValueKind == JsonValueKind.Object
                ? senderElement
                : default;
            var receiver = root.TryGetProperty("receiver", out var receiverElement) && receiverElement.ValueKind == JsonValueKind.Object
                ? receiverElement
                : default;
            // References without a snapshot are dropped. Sorting by creation time and then local
            // id makes index 0 the earliest message, which both builders rely on.
            var references = ParseReferences(root)
                .Where(snapshots.ContainsKey)
                .Select(reference => new MessageEntry(reference, snapshots[reference]))
                .OrderBy(reference => reference.Snapshot.CreateTime)
                .ThenBy(reference => reference.SourceKey.SourceLocalId)
                .ToList();
            // Presentations are built only from loaded messages, so a payload whose references are
            // all unloaded shows nothing.
            if (references.Count == 0)
            {
                return null;
            }

            // The table decides the builder. Template records read status from paysubtype, and app
            // messages read it from the receiver JSON.
            return record.SourceTable == "appmsgTemplate"
                ? BuildTemplatePresentation(sender, receiver, references, displayNames)
                : BuildAppMessagePresentation(sender, receiver, references, displayNames);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a transfer view. Each value is taken first from the payload JSON or the newest
    /// complete message, then from an older parsed message, then from a fixed fallback.
    /// </summary>
    private static ExtendedContentPaymentPresentation? BuildTemplatePresentation(
        JsonElement sender,
        JsonElement receiver,
        IReadOnlyList<MessageEntry> references,
        IReadOnlyDictionary<string, string> displayNames)
    {
        PaymentInfo? latest = null;
        // Walks from the newest reference backwards, so the most recent message that has a
        // wcpayinfo block decides the status.
        for (var index = references.Count - 1; index >= 0; index--)
        {
            var candidate = ParsePayMessage(references[index].Snapshot.Content);
            if (candidate is { IsComplete: true })
            {
                latest = candidate;
                break;
            }
        }

        // Scans forward for the first complete message only when the backward search found none.
        var parsed = latest ?? references
            .Select(reference => ParsePayMessage(reference.Snapshot.Content))
            .FirstOrDefault(candidate => candidate is { IsComplete: true });

        // NormalizeCurrency returns an empty string rather than null, which lets the Length checks
        // chain the fallbacks.
        var amount = NormalizeCurrency(latest?.Amount);
        if (amount.Length == 0 && parsed != null)
        {
            amount = NormalizeCurrency(parsed.Amount);
        }

        // As a last attempt, the amount is pulled from free text by the regex and always shown
        // with the ¥ sign, even when the text used $ or €.
        if (amount.Length == 0 && parsed?.AmountText is not null)
        {
            var match = FeedescAmountRegex.Match(parsed.AmountText);
            if (match.Success)
            {
                amount = "¥" + match.Groups["amount"].Value;
            }
        }

        // The fixed literal keeps the amount row non-empty, because that row is added without the
        // empty check used in AddField.
        if (amount.Length == 0)
        {
            amount = "微信支付";
        }

        var expireTime = latest?.ExpireTime ?? parsed?.ExpireTime;
        string status;
        string channel;
        // Without a status code from the newest complete message, the fixed pair is used and the
        // expiry time is ignored.
        if (latest?.StatusCode is not { } statusCode)
        {
            status = UiStrings.PJ();
            channel = UiStrings.Pj();
        }
        else
        {
            (status, channel) = ResolveStatus(statusCode, expireTime);
        }

        var senderName = ExtendedContentDisplayFormatter.ResolveDisplayName(
            XmlText(GetTrimmedString(sender, "wording"), latest?.Sender, parsed?.Sender),
            displayNames);
        var receiverName = ExtendedContentDisplayFormatter.ResolveDisplayName(
            XmlText(GetTrimmedString(sender, UiStrings.OO()), latest?.Remark, parsed?.Remark),
            displayNames);
        var participants = senderName.Length > 0 || receiverName.Length > 0
            ? senderName + " → " + receiverName
            : string.Empty;
        // A creation time of zero or less is treated as missing, so it cannot be formatted as the
        // epoch.
        long? firstCreateTime = references[0].Snapshot.CreateTime <= 0
            ? null
            : references[0].Snapshot.CreateTime;
        // The receiver's number comes first, then the pay times, then the earliest message. For
        // example, with no receiver value and PayTime 1700000000, the pay time is used.
        var timestamp = GetNumber(receiver, UiStrings.OP())
            ?? latest?.PayTime
            ?? parsed?.PayTime
            ?? firstCreateTime;
        var display = CompactJoin(["转账", participants, amount, status, ExtendedContentDisplayFormatter.FormatUnixTime(timestamp)]);
        var summary = XmlText(GetTrimmedString(sender, "paycell"), latest?.Payer, parsed?.Payer) ?? string.Empty;
        var titleText = XmlText(latest?.Title, parsed?.Title) ?? string.Empty;
        var noteText = XmlText(latest?.Note, parsed?.Note) ?? string.Empty;
        var displayName = ExtendedContentDisplayFormatter.ResolveDisplayName(GetTrimmedString(sender, "displayname"), displayNames);
        // Prefixes are attached only to non-empty parts. CompactJoin then drops the nulls and
        // joins the rest with " · ".
        var outerSummary = CompactJoin([
            displayName.Length > 0 ? "收款方：" + displayName : null,
            summary.Length > 0 ? UiStrings.OR() + summary : null,
            noteText.Length > 0 ? UiStrings.PK() + noteText : null]);

        // The amount and status rows are always present. Every other row except the references row
        // appears only when it has text.
        var fields = new List<ExtendedContentPaymentField>
        {
            new("金额", amount, UiStrings.FU()),
            new("状态", status, channel)
        };
        AddField(fields, "发送方", senderName);
        AddField(fields, "接收方", receiverName);
        AddField(fields, "说明", summary);
        AddField(fields, "备注", titleText);
        AddField(fields, UiStrings.Pn(), noteText);
        AddField(fields, "时间", ExtendedContentDisplayFormatter.FormatUnixTime(timestamp));
        AddField(fields, UiStrings.Po(), ExtendedContentDisplayFormatter.FormatUnixTime(expireTime));
        fields.Add(new ExtendedContentPaymentField(UiStrings.PP(), RenderReferences(references), UiStrings.FU()));

        return new ExtendedContentPaymentPresentation
        {
            Title = display,
            Summary = outerSummary,
            Fields = fields
        };
    }

    /// <summary>
    /// Builds a receipt view from the earliest message that has a wcpayinfo block. The status comes
    /// from a numeric state in the receiver JSON rather than from the XML.
    /// </summary>
    private static ExtendedContentPaymentPresentation? BuildAppMessagePresentation(
        JsonElement sender,
        JsonElement receiver,
        IReadOnlyList<MessageEntry> references,
        IReadOnlyDictionary<string, string> displayNames)
    {
        // Null parses are filtered out before the cast, and FirstOrDefault then picks the earliest
        // complete message in chronological order.
        var parsed = references
            .Select(reference => ParsePayMessage(reference.Snapshot.Content))
            .Where(candidate => candidate != null)
            .Cast<PaymentInfo>()
            .ToList()
            .FirstOrDefault(candidate => candidate.IsComplete);

        var amount = NormalizeCurrency(parsed?.Amount);
        if (amount.Length == 0)
        {
            amount = "微信支付";
        }

        var expireTime = parsed?.ExpireTime;
        // A missing or non-integer state becomes null and falls into the default arm, which checks
        // only expiry.
        var (status, channel) = ResolveReceiptStatus(GetNumber(receiver, UiStrings.PQ()), expireTime);
        var scene = ExtendedContentDisplayFormatter.ResolveDisplayName(GetTrimmedString(sender, "appTitle"), displayNames);
        var payChannel = XmlText(parsed?.Channel, parsed?.Bank) ?? string.Empty;
        var description = XmlText(GetTrimmedString(sender, UiStrings.Pq()), parsed?.Reference) ?? string.Empty;
        // The cast to long? makes an empty sequence give null rather than 0, so no time row is
        // shown. For example, times [0, 1700, 1800] give 1700.
        var timestamp = references
            .Select(reference => reference.Snapshot.CreateTime)
            .Where(createTime => createTime > 0)
            .Cast<long?>()
            .FirstOrDefault();
        var display = CompactJoin(["权益收款", scene.Length > 0 ? "来自" + scene : null, amount, status, ExtendedContentDisplayFormatter.FormatUnixTime(timestamp)]);
        var name = ExtendedContentDisplayFormatter.ResolveDisplayName(GetTrimmedString(sender, "displayname"), displayNames);
        var outerSummary = CompactJoin([name.Length > 0 ? "收款方：" + name : null, payChannel.Length > 0 ? payChannel : null]);

        var fields = new List<ExtendedContentPaymentField>
        {
            new("金额", amount, UiStrings.FU()),
            new("状态", status, channel)
        };
        AddField(fields, "来源", scene);
        AddField(fields, UiStrings.Pr(), payChannel);
        AddField(fields, "说明", description);
        AddField(fields, "时间", ExtendedContentDisplayFormatter.FormatUnixTime(timestamp));
        AddField(fields, UiStrings.Po(), ExtendedContentDisplayFormatter.FormatUnixTime(expireTime));
        fields.Add(new ExtendedContentPaymentField(UiStrings.PP(), RenderReferences(references), UiStrings.FU()));

        return new ExtendedContentPaymentPresentation
        {
            Title = display,
            Summary = outerSummary,
            Fields = fields
        };
    }

    /// <summary>
    /// Codes 3, 4, 5 and 6 map to fixed pairs regardless of time. Code 1 and unknown codes depend
    /// on whether the expiry time has passed.
    /// </summary>
    private static (string Status, string Channel) ResolveStatus(int paySubType, long? timestamp)
    {
        return paySubType switch
        {
            1 => IsExpired(timestamp)
                ? (UiStrings.Ps(), UiStrings.Pj())
                : (UiStrings.PS(), UiStrings.Nh()),
            3 => (UiStrings.PT(), UiStrings.Pt()),
            4 => (UiStrings.PU(), UiStrings.Pj()),
            5 or 6 => (UiStrings.Ps(), UiStrings.Pj()),
            _ => IsExpired(timestamp) ? (UiStrings.Ps(), UiStrings.Pj()) : (UiStrings.PJ(), UiStrings.Pj())
        };
    }

    /// <summary>
    /// A state of 1 maps to a fixed pair, 0 depends on expiry, and any other value including null
    /// uses the expiry check with the default pair.
    /// </summary>
    private static (string Status, string Channel) ResolveReceiptStatus(long? state, long? timestamp)
    {
        return state switch
        {
            1 => (UiStrings.Pu(), UiStrings.Pt()),
            0 => IsExpired(timestamp)
                ? (UiStrings.Ps(), UiStrings.Pj())
                : (UiStrings.PV(), UiStrings.Nh()),
            _ => IsExpired(timestamp) ? (UiStrings.Ps(), UiStrings.Pj()) : (UiStrings.PJ(), UiStrings.Pj())
        };
    }

    /// <summary>
    /// A null or non-positive time never counts as expired. Otherwise it is compared with the
    /// current UTC time in Unix seconds.
    /// </summary>
    private static bool IsExpired(long? timestamp)
    {
        return timestamp is > 0 && timestamp.Value < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Returns null for blank input, malformed XML or a missing appmsg element. When wcpayinfo is
    /// absent, an incomplete result is returned that holds only AmountText.
    /// </summary>
    private static PaymentInfo? ParsePayMessage(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            var root = XElement.Parse(xml);
            // Accepts appmsg either as the root or as a direct child of the root. Deeper nesting
            // is not searched.
            var message = root.Name.LocalName == "appmsg"
                ? root
                : root.Element("appmsg");
            if (message == null)
            {
                return null;
            }

            var result = new PaymentInfo
            {
                AmountText = XmlText(InvariantXmlText(message, UiStrings.PW()))
            };

            // Without this block the message is not a payment, so IsComplete stays false and
            // callers skip it.
            var pay = message.Element("wcpayinfo");
            if (pay == null)
            {
                return result;
            }

            // Numeric fields that are missing or unparsable become null rather than zero, because
            // TryParse failures map to null.
            result.IsComplete = true;
            result.StatusCode = ParseInt(InvariantXmlText(pay, "paysubtype"));
            result.Amount = XmlText(InvariantXmlText(pay, "feedesc"));
            result.Title = XmlText(InvariantXmlText(pay, UiStrings.PY()));
            result.Payer = XmlText(InvariantXmlText(pay, UiStrings.Py()));
            result.ExpireTime = ParseLong(InvariantXmlText(pay, UiStrings.PZ()));
            result.PayTime = ParseLong(InvariantXmlText(pay, UiStrings.Pz()));
            result.Note = XmlText(InvariantXmlText(pay, UiStrings.pA()));
            result.Sender = XmlText(InvariantXmlText(pay, UiStrings.pa()));
            result.Remark = XmlText(InvariantXmlText(pay, UiStrings.pB()));
            result.Channel = XmlText(InvariantXmlText(pay, UiStrings.pb()));
            result.Bank = XmlText(InvariantXmlText(pay, UiStrings.pC()));
            result.Reference = XmlText(InvariantXmlText(pay, UiStrings.pc()));
            return result;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only the nested raw_content_xml.refers array. Any other shape gives an empty list
    /// rather than an error.
    /// </summary>
    private static List<MessageSourceKey> ParseReferences(JsonElement root)
    {
        var results = new List<MessageSourceKey>();
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("raw_content_xml", out var raw)
            || raw.ValueKind != JsonValueKind.Object
            || !raw.TryGetProperty("refers", out var refers)
            || refers.ValueKind != JsonValueKind.Array)
        {
            return results;
        }

        foreach (var refer in refers.EnumerateArray())
        {
            var sourceTable = GetString(refer, "query") ?? string.Empty;
            var localId = GetLong(refer, "local_id");
            // Entries without a table name or with a non-positive local id are skipped. A missing
            // user_name becomes an empty string instead.
            if (sourceTable.Length == 0 || localId is not > 0)
            {
                continue;
            }

            results.Add(new MessageSourceKey(
                GetString(refer, "user_name") ?? string.Empty,
                sourceTable,
                localId.Value));
        }

        return results;
    }

    /// <summary>
    /// Turns a full-width yen sign into the half-width one and adds ¥ when the text starts with a
    /// digit. For example, "￥12.50" and "12.50" both become "¥12.50", while "$3" stays as it is.
    /// </summary>
    private static string NormalizeCurrency(string? feedesc)
    {
        var value = XmlText(feedesc);
        if (value is null)
        {
            return string.Empty;
        }

        value = value.Replace('￥', '¥').Trim();
        // The first-character check also leaves text that starts with a word, not a sign or digit,
        // unchanged.
        return value.Length > 0 && char.IsDigit(value[0]) ? "¥" + value : value;
    }

    /// <summary>
    /// Writes each reference as its table, a separator and its invariant-culture local id, with a
    /// blank line between entries.
    /// </summary>
    private static string RenderReferences(IReadOnlyList<MessageEntry> references)
    {
        return string.Join(Environment.NewLine + Environment.NewLine, references.Select(reference =>
            reference.SourceKey.SourceTable + UiStrings.DZ() + reference.SourceKey.SourceLocalId.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Rows with empty values are skipped. This is why callers pass string.Empty rather than null
    /// for absent text.
    /// </summary>
    private static void AddField(List<ExtendedContentPaymentField> fields, string label, string value)
    {
        if (value.Length > 0)
        {
            fields.Add(new ExtendedContentPaymentField(label, value, UiStrings.FU()));
        }
    }

    /// <summary>
    /// Only a direct child with the exact name is read. A missing child gives null rather than an
    /// empty string.
    /// </summary>
    private static string InvariantXmlText(XElement parent, string name)
    {
        return parent.Element(name)?.Value.Trim();
    }

    /// <summary>
    /// Integer style with the invariant culture accepts an optional sign and surrounding
    /// whitespace, but no thousands separators or decimals.
    /// </summary>
    private static int? ParseInt(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    private static long? ParseLong(string? value)
    {
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    /// <summary>
    /// Non-objects, missing properties and non-string values all give an empty string. The value
    /// found is trimmed.
    /// </summary>
    private static string GetTrimmedString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Numbers with a fraction or outside the long range fail TryGetInt64 and give null.
    /// </summary>
    private static long? GetNumber(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var result)
            ? result
            : null;
    }

    private static string? GetString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static long? GetLong(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Returns the first argument that has visible text, trimmed, or null when none does. This is
    /// the fallback chain used throughout the builders.
    /// </summary>
    private static string XmlText(params string?[] values)
    {
        return values.Select(XmlText).FirstOrDefault(value => value != null);
    }

    /// <summary>
    /// Treats whitespace-only text the same as null, so a blank XML element cannot hide a later
    /// fallback.
    /// </summary>
    private static string XmlText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// For example, ["转账", "", " ¥5 ", null] becomes "转账 · ¥5", with blanks dropped and the other
    /// parts trimmed.
    /// </summary>
    private static string CompactJoin(params string?[] segments)
    {
        return string.Join(" · ", segments.Select(XmlText).Where(value => value != null));
    }
}
