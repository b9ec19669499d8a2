/*
 * Classifies a message's stored content by running its parsed JSON through a fixed series of shape
 * checks and returning the first match as a DouyinFormattedMessage. The result holds a kind and
 * display text, and for some kinds an extra description or a duration. FormatContent first screens
 * out blank and non-JSON input, so that Format only ever sees a JSON object. Order decides the
 * result: a root that carries keys for several kinds is labelled by whichever check comes first.
 * Small helpers pick the first usable value from lists of candidate keys, and most display text is
 * cut to MaxContentLength.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>
/// Every member is static, and the key arrays are never written after initialization, so calls
/// share no mutable state.
/// </summary>
public static class DouyinMessageContentFormatter
{
    /// <summary>
    /// Each key array lists candidate property names in priority order. TryProperty takes the first
    /// one present with a usable value, so reordering an array can change which property is read.
    /// </summary>
    private static readonly string[] TextKeys = [Resources.Messages.BEo(), Resources.Messages.BeZ(), Resources.Messages.Bez(), Resources.Messages.BFA(), Resources.Messages.BFa(), Resources.Messages.BFB()];
    private static readonly string[] ReplyKeys = [Resources.Messages.BEn(), Resources.Messages.BEO(), Resources.Messages.BFb(), Resources.Messages.BEp(), Resources.Messages.BFC()];
    private static readonly string[] ImageKeys = [Resources.Messages.BFc(), Resources.Messages.Beu(), Resources.Messages.BEq(), Resources.Messages.BFD(), Resources.Messages.BFd(), Resources.Messages.BeV()];
    private static readonly string[] MediaCardKeys = [Resources.Messages.BEs(), Resources.Messages.BFE(), Resources.Messages.BFe(), Resources.Messages.BFF(), Resources.Messages.BFf()];
    private static readonly string[] UrlCardKeys = [Resources.Messages.BEt(), Resources.Messages.BFG(), Resources.Messages.fU(), Resources.Messages.BFg(), Resources.Messages.BFH(), Resources.Messages.BFh(), Resources.Messages.BFI(), Resources.Messages.BFi(), Resources.Messages.BFJ()];
    private static readonly string[] CallKeys = [Resources.Messages.BFj(), Resources.Messages.BEW(), Resources.Messages.BFK(), Resources.Messages.BFk()];
    private static readonly string[] LocationCardKeys = [Resources.Messages.BeA(), Resources.Messages.BFL(), Resources.Messages.BFl(), Resources.Messages.BFM(), Resources.Messages.BFm(), Resources.Messages.BFN()];
    private static readonly string[] StickerKeys = [Resources.Messages.BFn(), Resources.Messages.Bef(), Resources.Messages.Bz(), Resources.Messages.BeD(), Resources.Messages.BFO(), Resources.Messages.BEQ(), Resources.Messages.Xe(), Resources.Messages.BFo()];
    private static readonly string[] GiftKeys = [Resources.Messages.Bei(), Resources.Messages.Bex(), Resources.Messages.BeY(), Resources.Messages.BFP(), Resources.Messages.BFp(), Resources.Messages.BFQ(), Resources.Messages.Bew()];
    /// <summary>
    /// Only DescribeRelayAttachments reads these keys, and it uses only properties whose values are
    /// arrays.
    /// </summary>
    private static readonly string[] RelayAttachmentKeys = [Resources.Messages.BFq(), Resources.Messages.BFR(), Resources.Messages.BFr()];
    /// <summary>
    /// The limit is counted in UTF-16 chars by Truncate; for example, a 450-char text keeps its
    /// first 400.
    /// </summary>
    private const int MaxContentLength = 400;

    /// <summary>
    /// Parse failures never escape: a JsonException falls back to showing the trimmed input as raw
    /// text.
    /// </summary>
    public static DouyinFormattedMessage FormatContent(int messageType, string? rawContent, bool isDeleted = false)
    {
        // Null, empty or whitespace-only input gets the BEm kind with empty text, and no parsing
        // is attempted.
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return new DouyinFormattedMessage(Resources.Messages.BEm(), string.Empty);
        }

        // Trimming keeps leading whitespace from hiding a bracket. Because whitespace-only input
        // was rejected above, normalized is non-empty and indexing [0] cannot fail.
        var normalized = rawContent.Trim();
        // This is a cheap pre-check: only text starting with '[' or '{' is parsed. For example,
        // "hello" or "42" goes straight to the BEN kind.
        if (normalized[0] is not ('[' or '{'))
        {
            return new DouyinFormattedMessage(Resources.Messages.BEN(), Truncate(normalized));
        }

        try
        {
            // The using disposes the document's pooled memory, so JsonElements taken from root are
            // valid only inside this block. Format returns plain strings, so nothing outlives it.
            using var document = JsonDocument.Parse(normalized);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.String)
            {
                return new DouyinFormattedMessage(Resources.Messages.SU(), Truncate(root.GetString() ?? string.Empty));
            }
            // A top-level array such as "[1,2]" is not interpreted; it is shown as truncated raw
            // text.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new DouyinFormattedMessage(Resources.Messages.BEN(), Truncate(normalized));
            }

            // Only JSON objects reach Format, which its helpers rely on when they call
            // TryGetProperty on root.
            return Format(messageType, root);
        }
        catch (JsonException)
        {
            // Malformed JSON such as "{abc" lands here and is shown as raw text.
            return new DouyinFormattedMessage(Resources.Messages.BEN(), Truncate(normalized));
        }
    }

    /// <summary>
    /// This is an ordered cascade in which each branch returns, so later branches run only when
    /// every earlier one missed. If nothing matches, it falls back to a name chosen by messageType,
    /// and otherwise to empty text.
    /// </summary>
    private static DouyinFormattedMessage Format(int messageType, JsonElement root)
    {
        // This branch wins whenever a text key holds a usable value, even an object with no
        // readable string inside. In that case it returns the BEP placeholder, and no later check
        // runs.
        if (TryProperty(root, out var text, TextKeys))
        {
            var value = PrimitiveString(text);
            if (value.Length == 0)
            {
                // When the text key holds an object rather than a primitive, its nested fields are
                // tried, and then the root's fields.
                value = FirstString(text, Resources.Messages.BEn(), Resources.Messages.SU(), Resources.Messages.BEO(), Resources.Messages.il());
            }
            if (value.Length == 0)
            {
                value = FirstString(root, Resources.Messages.BEn(), Resources.Messages.BEO(), Resources.Messages.SU());
            }

            return new DouyinFormattedMessage(Resources.Messages.BEo(), Truncate(value.Length == 0 ? Resources.Messages.BEP() : value));
        }

        // The quoted property is checked before ReplyKeys, so a root carrying it is labelled a
        // reply even when no ReplyKeys property exists. Any attachment list is appended after the
        // bZ separator.
        var replyTitle = QuotedText(root);
        if (replyTitle.Length != 0)
        {
            var attachments = DescribeRelayAttachments(root);
            if (attachments.Length != 0)
            {
                replyTitle += Resources.Messages.bZ() + attachments;
            }
            return new DouyinFormattedMessage(Resources.Messages.BEp(), Truncate(replyTitle));
        }

        if (TryProperty(root, out var reply, ReplyKeys))
        {
            // A reply value may be a primitive or an object that carries its own quoted property;
            // WO stands in when neither yields text.
            var content = PrimitiveString(reply);
            if (content.Length == 0)
            {
                content = QuotedText(reply);
            }
            if (content.Length == 0)
            {
                content = QuotedText(root);
            }
            return new DouyinFormattedMessage(Resources.Messages.BEp(), Truncate(content.Length == 0 ? Resources.Messages.WO() : content));
        }

        // The title comes from the root's fields and the description from the image value itself.
        // The description is passed as the third argument only when non-empty, and as null
        // otherwise.
        if (TryProperty(root, out var images, ImageKeys))
        {
            var analysis = ImageDescriptionText(images);
            var title = FirstString(root, Resources.Messages.SU(), Resources.Messages.il(), Resources.Messages.BEQ(), Resources.Messages.XE());
            return new DouyinFormattedMessage(Resources.Messages.BEq(), Truncate(title.Length == 0 ? Resources.Messages.BER() : title), analysis.Length == 0 ? null : Truncate(analysis));
        }

        if (TryProperty(root, out var mediaCard, MediaCardKeys))
        {
            // Content is read from the card first and then from the root.
            var content = FirstString(mediaCard, Resources.Messages.XE(), Resources.Messages.HA(), Resources.Messages.Xe());
            if (content.Length == 0)
            {
                content = FirstString(root, Resources.Messages.XE(), Resources.Messages.BEQ());
            }
            // FirstInt accepts only whole numbers; for example, a duration of 15 yields the
            // display wu + bZ + content + jE + "15" + jS.
            var duration = FirstInt(mediaCard, Resources.Messages.BF(), Resources.Messages.BEr(), Resources.Messages.BES(), Resources.Messages.aya());
            var display = Resources.Messages.wu();
            if (content.Length != 0)
            {
                display += Resources.Messages.bZ() + content;
            }
            if (duration.HasValue && duration.Value > 0)
            {
                display += Resources.Messages.jE() + duration.Value.ToString(CultureInfo.InvariantCulture) + Resources.Messages.jS();
            }
            return new DouyinFormattedMessage(Resources.Messages.BEs(), Truncate(display));
        }

        // A found title is prefixed with BEU; when none exists, XB is shown on its own.
        if (TryProperty(root, out var urlCard, UrlCardKeys))
        {
            var title = FirstString(urlCard, Resources.Messages.sP(), Resources.Messages.HA(), Resources.Messages.SU(), Resources.Messages.Xe(), Resources.Messages.BET());
            if (title.Length == 0)
            {
                title = FirstString(root, Resources.Messages.sP(), Resources.Messages.SU(), Resources.Messages.Xe());
            }
            return new DouyinFormattedMessage(Resources.Messages.BEt(), Truncate(title.Length == 0 ? Resources.Messages.XB() : Resources.Messages.BEU() + title));
        }

        // This branch matches a message with a CallKeys property. It also matches a type-3 message
        // that has either of the two duration keys on its root, even when no call property exists.
        var hasCall = TryProperty(root, out var call, CallKeys);
        var isAudio = messageType == 3 && HasAny(root, Resources.Messages.yq(), Resources.Messages.BEu());
        if (hasCall || isAudio)
        {
            // The duration is read from the call object when there is one. A primitive call value
            // falls back to root, and so does a call object whose duration is missing or out of
            // range.
            var duration = DurationSeconds(hasCall && call.ValueKind == JsonValueKind.Object ? call : root);
            if (!duration.HasValue)
            {
                duration = DurationSeconds(root);
            }
            // The seconds appear in the text only when positive, but the raw duration is also
            // passed as the fourth argument and may be null. This display skips Truncate; its
            // length is bounded by the integer.
            var display = duration.HasValue && duration.Value > 0
                ? Resources.Messages.BEV() + duration.Value.ToString(CultureInfo.InvariantCulture) + Resources.Messages.BEv()
                : Resources.Messages.ws();
            return new DouyinFormattedMessage(Resources.Messages.BEW(), display, null, duration);
        }

        // Title and address are each read from the location value first and then from the root.
        // They are joined with bZ and BEz and omitted when empty.
        if (TryProperty(root, out var location, LocationCardKeys))
        {
            var title = FirstString(location, Resources.Messages.XE(), Resources.Messages.HA(), Resources.Messages.Xe(), Resources.Messages.BEw());
            if (title.Length == 0)
            {
                title = FirstString(root, Resources.Messages.XE(), Resources.Messages.BEQ());
            }

            var address = FirstString(location, Resources.Messages.BEX(), Resources.Messages.BEx(), Resources.Messages.BEY(), Resources.Messages.BEy());
            if (address.Length == 0)
            {
                address = FirstString(root, Resources.Messages.BEX(), Resources.Messages.BEx());
            }

            var display = Resources.Messages.BEZ();
            if (title.Length != 0)
            {
                display += Resources.Messages.bZ() + title;
            }
            if (address.Length != 0)
            {
                display += Resources.Messages.BEz() + address;
            }
            return new DouyinFormattedMessage(Resources.Messages.BeA(), Truncate(display));
        }

        // HasAny checks only presence, so keys holding null or empty values still select this
        // branch. Both parts give Bec + prefix + XF + suffix, one part gives Bec + that part, and
        // neither gives BeC.
        if (HasAny(root, Resources.Messages.Bea(), Resources.Messages.BeB(), Resources.Messages.Beb()))
        {
            var prefix = FirstString(root, Resources.Messages.Bea());
            var suffix = FirstString(root, Resources.Messages.BeB());
            var display = prefix.Length != 0 && suffix.Length != 0
                ? Resources.Messages.Bec() + prefix + Resources.Messages.XF() + suffix
                : prefix.Length != 0
                    ? Resources.Messages.Bec() + prefix
                    : suffix.Length != 0
                        ? Resources.Messages.Bec() + suffix
                        : Resources.Messages.BeC();
            return new DouyinFormattedMessage(Resources.Messages.BeD(), Truncate(display));
        }

        // A found display text is prefixed with Bee; otherwise the BeF placeholder is shown.
        if (TryProperty(root, out var unsupported, Resources.Messages.Bed()))
        {
            var display = FirstString(unsupported, Resources.Messages.XE(), Resources.Messages.Xe(), Resources.Messages.BBH(), Resources.Messages.BEQ(), Resources.Messages.BeE(), Resources.Messages.SU());
            if (display.Length == 0)
            {
                display = FirstString(root, Resources.Messages.XE(), Resources.Messages.Xe(), Resources.Messages.BBH(), Resources.Messages.BeE(), Resources.Messages.BEQ());
            }
            return new DouyinFormattedMessage(Resources.Messages.BeD(), Truncate(display.Length == 0 ? Resources.Messages.BeF() : Resources.Messages.Bee() + display));
        }

        if (TryProperty(root, out var sticker, StickerKeys))
        {
            var identifier = string.Empty;
            // Strings and numbers serve directly as the identifier, and numbers keep their raw
            // JSON text. Arrays yield nothing, because FirstString returns empty for non-objects.
            switch (sticker.ValueKind)
            {
                case JsonValueKind.String:
                    identifier = sticker.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                    identifier = sticker.GetRawText();
                    break;
                default:
                    identifier = FirstString(sticker, Resources.Messages.Xe(), Resources.Messages.BBH(), Resources.Messages.XE(), Resources.Messages.BEQ(), Resources.Messages.BeE(), Resources.Messages.Bef(), Resources.Messages.St());
                    break;
            }

            var stickerText = identifier;
            // The description is looked up on the sticker value first and then on the root.
            var description = ReferencedMessageText(sticker);
            if (description.Length == 0)
            {
                description = ReferencedMessageText(root);
            }

            // When the sticker is a primitive, or an object lacking every listed key, only the
            // identifier is returned (or BeG if it is empty). The description is not used in that
            // case.
            if (sticker.ValueKind != JsonValueKind.Object ||
                (!sticker.TryGetProperty(Resources.Messages.Xe(), out _) &&
                    !sticker.TryGetProperty(Resources.Messages.BBH(), out _) &&
                    !sticker.TryGetProperty(Resources.Messages.XE(), out _) &&
                    !sticker.TryGetProperty(Resources.Messages.BeE(), out _) &&
                    !sticker.TryGetProperty(Resources.Messages.uy(), out _) &&
                    !sticker.TryGetProperty(Resources.Messages.Bef(), out _)))
            {
                return new DouyinFormattedMessage(Resources.Messages.BeD(), Truncate(stickerText.Length == 0 ? Resources.Messages.BeG() : stickerText));
            }

            // An object sticker with recognised keys composes BeG, then the identifier between Beg
            // and BeH, then the description between Beh and hg.
            var display = Resources.Messages.BeG();
            if (stickerText.Length != 0)
            {
                display += Resources.Messages.Beg() + stickerText + Resources.Messages.BeH();
            }
            if (description.Length != 0)
            {
                display += Resources.Messages.Beh() + description + Resources.Messages.hg();
            }
            return new DouyinFormattedMessage(Resources.Messages.BeD(), Truncate(display));
        }

        if (TryProperty(root, out var giftList, GiftKeys))
        {
            // For example, a three-element gift array gives BeI + "3" + wy. A count of 0 or 1,
            // including a primitive gift value that counts as 0, gives wz.
            var giftCount = ElementCount(giftList);
            var countText = giftCount > 1 ? Resources.Messages.BeI() + giftCount.ToString(CultureInfo.InvariantCulture) + Resources.Messages.wy() : Resources.Messages.wz();
            return new DouyinFormattedMessage(Resources.Messages.Bei(), countText);
        }

        // The mere presence of BeJ, whatever its value, marks a single gift.
        if (HasAny(root, Resources.Messages.BeJ()))
        {
            return new DouyinFormattedMessage(Resources.Messages.Bei(), Resources.Messages.wz());
        }

        var plainTitle = FirstString(root, Resources.Messages.SU(), Resources.Messages.il());
        if (plainTitle.Length != 0)
        {
            return new DouyinFormattedMessage(Resources.Messages.SU(), Truncate(plainTitle));
        }

        // If the relay value yields no text, control falls through to the next check instead of
        // returning. FirstValue accepts whitespace-only text here, unlike FirstString.
        if (TryProperty(root, out var relaying, Resources.Messages.Bej()))
        {
            var relayText = PrimitiveString(relaying);
            if (relayText.Length == 0)
            {
                relayText = FirstValue(relaying, Resources.Messages.SU(), Resources.Messages.il(), Resources.Messages.Xe());
            }
            if (relayText.Length != 0)
            {
                return new DouyinFormattedMessage(Resources.Messages.BEp(), Truncate(relayText));
            }
        }

        // This mirrors the relay branch but reports the SU kind instead of BEp.
        if (TryProperty(root, out var relayedForwarding, Resources.Messages.BeK()))
        {
            var forwardingText = PrimitiveString(relayedForwarding);
            if (forwardingText.Length == 0)
            {
                forwardingText = FirstValue(relayedForwarding, Resources.Messages.SU(), Resources.Messages.il(), Resources.Messages.Xe());
            }
            if (forwardingText.Length != 0)
            {
                return new DouyinFormattedMessage(Resources.Messages.SU(), Truncate(forwardingText));
            }
        }

        // An attachment list with no other recognised content is still reported as a reply.
        var attachment = DescribeRelayAttachments(root);
        if (attachment.Length != 0)
        {
            return new DouyinFormattedMessage(Resources.Messages.BEp(), Truncate(attachment));
        }

        var contentText = FirstString(root, Resources.Messages.sP());
        if (contentText.Length != 0)
        {
            return new DouyinFormattedMessage(Resources.Messages.SU(), Truncate(contentText));
        }

        var fallbackText = FirstString(root, Resources.Messages.Bek(), Resources.Messages.BeL());
        if (fallbackText.Length != 0)
        {
            return new DouyinFormattedMessage(Resources.Messages.BEN(), Truncate(fallbackText));
        }

        // Fixed type names need no Truncate. Unlisted types reach the final return with empty
        // text.
        var contentType = ContentType(messageType);
        if (contentType.Length != 0)
        {
            return new DouyinFormattedMessage(Resources.Messages.jv(), contentType);
        }

        return new DouyinFormattedMessage(Resources.Messages.jv(), string.Empty);
    }

    /// <summary>
    /// Only types 1, 2, 3, 5, 8 and 9 have names; any other value maps to empty.
    /// </summary>
    private static string ContentType(int messageType) => messageType switch
    {
        1 => Resources.Messages.Bel(),
        2 => Resources.Messages.BeM(),
        3 => Resources.Messages.Bem(),
        5 => Resources.Messages.BeN(),
        8 => Resources.Messages.Ben(),
        9 => Resources.Messages.BeO(),
        _ => string.Empty,
    };

    /// <summary>
    /// Four wrapper properties are tried in order, and each one's first non-empty value among four
    /// keys wins. After that, three keys on the value itself are tried. The object check guards
    /// TryGetProperty, which throws on non-object elements.
    /// </summary>
    private static string ReferencedMessageText(JsonElement root)
    {
        foreach (var key in new[] { Resources.Messages.uy(), Resources.Messages.Beo(), Resources.Messages.si(), Resources.Messages.BeP() })
        {
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var referenced))
            {
                var value = FirstValue(referenced, Resources.Messages.sn(), Resources.Messages.HA(), Resources.Messages.Bep(), Resources.Messages.XE());
                if (value.Length != 0)
                {
                    return value;
                }
            }
        }

        return FirstValue(root, Resources.Messages.sn(), Resources.Messages.BeQ(), Resources.Messages.BBA());
    }

    /// <summary>
    /// Unlike FirstString, this returns any non-empty text, including whitespace such as " ". A
    /// non-object input yields empty.
    /// </summary>
    private static string FirstValue(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            if (value.TryGetProperty(key, out var item))
            {
                var text = PrimitiveString(item);
                if (text.Length != 0)
                {
                    return text;
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// This reads the Beq property and hands it to AnalysisText, which searches it recursively.
    /// </summary>
    private static string QuotedText(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(Resources.Messages.Beq(), out var quoted))
        {
            return string.Empty;
        }

        return AnalysisText(quoted);
    }

    /// <summary>
    /// The search returns strings directly and the first non-empty result for arrays. For objects
    /// it tries title keys, then recurses into Beq, Bes and BeT. Recursion depth is bounded by the
    /// parsed document's nesting. Numbers, booleans and nulls at this level yield empty.
    /// </summary>
    private static string AnalysisText(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString() ?? string.Empty;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                {
                    var text = AnalysisText(item);
                    if (text.Length != 0)
                    {
                        return text;
                    }
                }
                return string.Empty;
            case JsonValueKind.Object:
            {
                var title = FirstString(value, Resources.Messages.SU(), Resources.Messages.BeR(), Resources.Messages.Ber(), Resources.Messages.BeS(), Resources.Messages.il());
                if (title.Length != 0)
                {
                    return title;
                }

                foreach (var nested in new[] { Resources.Messages.Beq(), Resources.Messages.Bes(), Resources.Messages.BeT() })
                {
                    if (value.TryGetProperty(nested, out var nestedValue))
                    {
                        var text = AnalysisText(nestedValue);
                        if (text.Length != 0)
                        {
                            return text;
                        }
                    }
                }

                return string.Empty;
            }
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Distinct non-blank values are collected across every array under RelayAttachmentKeys, in
    /// encounter order. Objects contribute their first non-empty value among four keys, and
    /// primitives contribute their own text. For example, ["a","b","a"] gives Bet + "a" + fm + "b".
    /// Non-array properties are skipped.
    /// </summary>
    private static string DescribeRelayAttachments(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        var values = new List<string>();
        foreach (var key in RelayAttachmentKeys)
        {
            if (!root.TryGetProperty(key, out var attachment) || attachment.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in attachment.EnumerateArray())
            {
                var value = item.ValueKind == JsonValueKind.Object
                    ? FirstValue(item, Resources.Messages.HA(), Resources.Messages.BBD(), Resources.Messages.sP(), Resources.Messages.sn())
                    : PrimitiveString(item);
                if (!string.IsNullOrWhiteSpace(value) && !values.Contains(value))
                {
                    values.Add(value);
                }
            }
        }

        return values.Count == 0 ? string.Empty : Resources.Messages.Bet() + string.Join(Resources.Messages.fm(), values);
    }

    /// <summary>
    /// A string is returned as is. An object tries its own title keys and then four nested
    /// properties, each of which can be a primitive or an object. Anything else yields empty.
    /// </summary>
    private static string ImageDescriptionText(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? string.Empty;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        var title = FirstString(value, Resources.Messages.SU(), Resources.Messages.il(), Resources.Messages.Xe(), Resources.Messages.XE(), Resources.Messages.BeU());
        if (title.Length != 0)
        {
            return title;
        }

        foreach (var key in new[] { Resources.Messages.Beu(), Resources.Messages.fP(), Resources.Messages.BeV(), Resources.Messages.Bg() })
        {
            if (!value.TryGetProperty(key, out var nested))
            {
                continue;
            }

            var text = PrimitiveString(nested);
            if (text.Length == 0)
            {
                text = FirstValue(nested, Resources.Messages.SU(), Resources.Messages.il(), Resources.Messages.Xe(), Resources.Messages.XE());
            }
            if (text.Length != 0)
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Values may be JSON numbers or numeric strings. Under BEu, or whenever above 1000, a value is
    /// divided by 1000. Only results in (0, 86400] are accepted and rounded half away from zero.
    /// For example, 45 gives 45, 45000 gives 45, and BEu 2500 gives 2.5 and then 3. BEu 300 gives
    /// 0.3, which rounds to 0, so callers test &gt; 0. An out-of-range value moves on to the next
    /// key.
    /// </summary>
    private static int? DurationSeconds(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var key in new[] { Resources.Messages.yq(), Resources.Messages.BEu(), Resources.Messages.Bev(), Resources.Messages.Sz(), Resources.Messages.BeW() })
        {
            if (!value.TryGetProperty(key, out var durationElement))
            {
                continue;
            }

            double? duration = durationElement.ValueKind switch
            {
                JsonValueKind.String when double.TryParse(durationElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                JsonValueKind.Number when durationElement.TryGetDouble(out var numeric) => numeric,
                _ => null,
            };

            // The pattern rejects null, zero, negatives and NaN in one test.
            if (duration is not > 0)
            {
                continue;
            }

            var adjustedDuration = key == Resources.Messages.BEu() || duration.Value > 1000
                ? duration.Value / 1000
                : duration.Value;
            if (adjustedDuration is > 0 and <= 86400)
            {
                return (int)Math.Round(adjustedDuration, MidpointRounding.AwayFromZero);
            }
        }

        return null;
    }

    /// <summary>
    /// An array gives its length. An object gives the length of its first nested array among five
    /// keys, or 1 if it has none. Primitives give 0.
    /// </summary>
    private static int ElementCount(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return value.GetArrayLength();
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        foreach (var key in new[] { Resources.Messages.Bew(), Resources.Messages.BeX(), Resources.Messages.Bex(), Resources.Messages.BeY(), Resources.Messages.Bey() })
        {
            if (value.TryGetProperty(key, out var nested) && nested.ValueKind == JsonValueKind.Array)
            {
                return nested.GetArrayLength();
            }
        }

        return 1;
    }

    /// <summary>
    /// The value must be an object, because TryGetProperty throws otherwise. A hit needs an array,
    /// an object or a non-blank primitive, so null, boolean and blank-string values are passed over
    /// for the next key.
    /// </summary>
    private static bool TryProperty(JsonElement value, out JsonElement result, params string[] keys)
    {
        foreach (var key in keys)
        {
            var found = value.TryGetProperty(key, out result) && (result.ValueKind is JsonValueKind.Array or JsonValueKind.Object || !string.IsNullOrWhiteSpace(PrimitiveString(result)));
            if (found)
            {
                return true;
            }
        }

        // On a miss, result is left as default, whose ValueKind is Undefined.
        result = default;
        return false;
    }

    /// <summary>
    /// This tests presence only, so a key whose value is null still counts. The value must be an
    /// object.
    /// </summary>
    private static bool HasAny(JsonElement value, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (value.TryGetProperty(key, out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whitespace-only strings are skipped here, so the next key gets a chance.
    /// </summary>
    private static string FirstString(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var key in keys)
        {
            if (value.TryGetProperty(key, out var item))
            {
                var text = PrimitiveString(item);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Numbers keep their raw JSON spelling (1.50 stays "1.50"); booleans, nulls, arrays and
    /// objects give empty.
    /// </summary>
    private static string PrimitiveString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText(),
        _ => string.Empty,
    };

    /// <summary>
    /// Fractional or out-of-range values such as 15.5 or "15.5" fail both parses, and the next key
    /// is tried.
    /// </summary>
    private static int? FirstInt(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var key in keys)
        {
            if (value.TryGetProperty(key, out var item))
            {
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number))
                {
                    return number;
                }
                if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The cut counts UTF-16 chars, not characters as displayed.
    /// </summary>
    private static string Truncate(string value) => value.Length > MaxContentLength ? value[..MaxContentLength] : value;
}
