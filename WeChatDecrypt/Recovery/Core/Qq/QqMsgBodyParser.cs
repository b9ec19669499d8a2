/*
 * Parses a message blob into protobuf-style fields through QqProtobuf. It reads only the 40800
 * segments and, inside each, the sub-fields named by the Tag constants. Each segment fills
 * per-segment locals, then sets body-wide flags and keeps the first title, card JSON or media
 * reference any segment offers. After the loop the card JSON is summarised, which can turn a card
 * into a forward or a red packet, and the flags, text and summaries are joined into one content
 * string. The number of flags set decides the kind: none gives text, grey tip or unknown, one with
 * no text keeps that kind, and anything else is Mixed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// Decodes the <c>40800</c> segments of a message body into structured content: visible
/// text, media references (md5, file name, size, directory hint), replies, app-json cards,
/// multi-message forwards, red packets and grey tips. A body made of a single non-text
/// element keeps that element's kind; anything combined is reported as mixed.
/// </summary>
public static class QqMsgBodyParser
{
    /// <summary>
    /// Only 40800 is matched at the top level; the other numbers are matched only among the
    /// sub-fields of one segment, so a number matters only at the level where it is checked.
    /// </summary>
    private const int TagSegmentType = 40800;
    private const int TagElementType = 45002;
    private const int TagText = 45101;
    private const int TagTextAlt = 47713;
    private const int TagFileName = 45402;
    private const int TagFilePath = 45403;
    private const int TagFileSize = 45405;      // declared byte size, varint
    private const int TagMediaMd5 = 45406;
    private const int TagMediaMd5Repeat = 45407;
    private const int TagFileMarker = 45954;
    private const int TagArkJson = 47901;
    private const int TagMediaDirHint = 45812;
    private const int TagDuration = 45901;
    private const int TagDurationAlt = 45902;
    private const int TagDurationExtra = 45410;
    private const int TagReplyText = 47413;
    private const int TagReplySender = 47421;
    private const int TagReplySenderAlt = 47703;
    private const int TagForwardXml = 48602;
    private const int TagWalletTitle = 48443;
    private const int TagSystemTip = 48902;
    /// <summary>
    /// Cap in characters for reply quotes, red packet titles, card summaries and forward titles.
    /// Truncate adds a suffix past it, so a capped string ends up slightly longer than 200.
    /// </summary>
    private const int MaxSnippetLength = 200;

    /// <summary>
    /// Never returns null. A null or empty blob gets an Unknown result with a fixed literal and no
    /// segment types; every other path returns the collected types and the first media reference.
    /// </summary>
    public static QqParsedContent Parse(byte[] blob)
    {
        if (blob is null || blob.Length == 0)
        {
            return new QqParsedContent(QqMessageKind.Unknown, "[QQ消息:空]", Array.Empty<int>());
        }

        // Body-wide state. Each flag counts once toward kindCount however many segments set it,
        // and the ??= assignments below keep the first value any segment offers.
        var types = new List<int>();
        var visibleParts = new List<string>();
        var hasImage = false;
        var hasVideo = false;
        var hasFile = false;
        var hasFace = false;
        var hasReply = false;
        var hasAppJson = false;
        var hasSticker = false;
        var hasVoice = false;
        var hasForward = false;
        var hasRedPacket = false;
        // Set only by a type 16 segment and kept apart from hasForward, so the card step after the
        // loop still treats any card JSON as a forward even when its summary names none.
        var sawForwardSegment = false;
        QqMediaInfo? media = null;
        string? replySender = null;
        string? replyText = null;
        string? fwdXmlTitle = null;
        string? redPacketTitle = null;
        string? appJson = null;
        string? forwardText = null;
        string? fallbackText = null;
        // Read only when no content flag and no text are set; it then turns what would be an
        // Unknown result into GrayTip.
        var hasGrayTipHint = false;
        var voiceDuration = 0;

        // Fields other than 40800, or ones without a byte payload, are skipped and leave no trace
        // in the result.
        foreach (var field in QqProtobuf.Parse(blob))
        {
            if (field.Number != TagSegmentType || field.Bytes is null)
            {
                continue;
            }

            // Per-segment values reset for every segment. A segmentType of -1 means no element
            // type was seen, so nothing is added to types and the segment falls through to plain
            // text handling.
            var segmentType = -1;
            string? text = null;
            string? altText = null;
            string? fileName = null;
            long fileSize = 0;
            string? mediaMd5 = null;
            string? dirHint = null;
            string? filePath = null;
            var isFileMarked = false;
            var durationSecs = 0;
            string? arkJson = null;
            string? sender = null;
            string? quotedText = null;
            string? forwardXml = null;
            string? walletTitle = null;

            // Within one segment a repeated tag overwrites the earlier value, so the last one
            // wins. The duration tags and the alternate reply sender are the exceptions and keep
            // the first usable value.
            foreach (var sub in QqProtobuf.Parse(field.Bytes))
            {
                switch (sub.Number)
                {
                    case TagElementType:
                        segmentType = (int)sub.Varint;
                        break;
                    case TagText:
                        text = sub.AsUtf8();
                        break;
                    case TagTextAlt:
                        altText = sub.AsUtf8();
                        break;
                    case TagFileName:
                        fileName = sub.AsUtf8();
                        break;
                    case TagFilePath:
                        filePath = sub.AsUtf8();
                        break;
                    case TagFileSize:
                        fileSize = sub.Varint;
                        break;
                    case TagMediaMd5:
                    case TagMediaMd5Repeat:
                        // A value that is neither 16 raw bytes nor 32 hex characters yields null,
                        // which replaces any md5 an earlier tag in the same segment set.
                        mediaMd5 = TryGetHex(sub.Bytes);
                        break;
                    case TagMediaDirHint:
                        var candidate = sub.AsUtf8();
                        // The hint is kept only when it contains the Resources.Messages.wr()
                        // string, ignoring case. Otherwise dirHint stays null and the normalised
                        // file path is used when the media record is built.
                        if (!string.IsNullOrEmpty(candidate) && candidate.Contains(Resources.Messages.wr(), StringComparison.OrdinalIgnoreCase))
                        {
                            dirHint = candidate;
                        }
                        break;
                    case TagFileMarker:
                        var marker = sub.AsUtf8();
                        // This decides whether a type 3 segment counts as a file rather than a
                        // video. The match is ordinal and case-sensitive, and a later marker tag
                        // in the same segment can clear it again.
                        isFileMarked = marker is not null && marker.Contains(Resources.Messages.wS(), StringComparison.Ordinal);
                        break;
                    case TagArkJson:
                        arkJson = sub.AsUtf8();
                        break;
                    case TagDurationExtra:
                    case TagDuration:
                    case TagDurationAlt:
                        // The three duration tags share one slot: the first positive value wins,
                        // and a value above int.MaxValue is clamped rather than cast.
                        if (durationSecs <= 0 && sub.Varint > 0)
                        {
                            durationSecs = sub.Varint > int.MaxValue ? int.MaxValue : (int)sub.Varint;
                        }
                        break;
                    case TagReplyText:
                        quotedText = Normalize(sub.AsUtf8());
                        break;
                    case TagReplySender:
                        sender = Normalize(sub.AsUtf8());
                        break;
                    case TagReplySenderAlt:
                        // The alternate sender fills in only while the primary sender tag has not
                        // appeared and the text is 1 to 128 characters. A later primary tag still
                        // overwrites it.
                        if (sender is null)
                        {
                            var senderCandidate = Normalize(sub.AsUtf8());
                            if (senderCandidate is not null && IsShortPlainText(senderCandidate))
                            {
                                sender = senderCandidate;
                            }
                        }
                        break;
                    case TagForwardXml:
                        forwardXml = sub.AsUtf8();
                        break;
                    case TagWalletTitle:
                        walletTitle = Normalize(sub.AsUtf8());
                        break;

                    case TagSystemTip:
                        // A system tip either raises the grey tip hint or, if it does not look
                        // like one, becomes the fallback text. Only the first non-tip candidate is
                        // kept, and it is shown only when nothing else is visible.
                        var tipCandidate = Normalize(sub.AsUtf8());
                        if (!string.IsNullOrEmpty(tipCandidate))
                        {
                            if (LooksLikeGrayTip(tipCandidate))
                            {
                                hasGrayTipHint = true;
                            }
                            else if (fallbackText is null)
                            {
                                fallbackText = tipCandidate;
                            }
                        }
                        break;
                }
            }

            // Media comes only from the first segment carrying an md5 or a file name, whatever its
            // element type. Its directory falls back to the normalised file path, and its duration
            // travels with it.
            if ((mediaMd5 is not null || fileName is not null) && media is null)
            {
                media = new QqMediaInfo(mediaMd5, fileName, fileSize, dirHint ?? Normalize(filePath)) { DurationSeconds = durationSecs };
            }

            if (segmentType >= 0)
            {
                types.Add(segmentType);
            }

            // The primary text wins unless it is null or empty, so either tag yields the segment's
            // text.
            var segmentText = !string.IsNullOrEmpty(text) ? text : altText;
            // The grey tip test runs on every segment's text before the type switch, so tip
            // wording inside ordinary text also sets the hint. It only changes the result when no
            // other content remains.
            if (!hasGrayTipHint && LooksLikeGrayTip(segmentText))
            {
                hasGrayTipHint = true;
            }

            // Recognised types end with continue and skip the text append at the bottom. An
            // unlisted type, including -1, falls through and its text is shown as plain text.
            switch (segmentType)
            {
                case 1:
                    if (!string.IsNullOrEmpty(segmentText))
                    {
                        visibleParts.Add(segmentText);
                    }
                    continue;
                case 2:
                    hasImage = true;
                    continue;
                case 3:
                    // Type 3 is shared: the file marker in the same segment makes it a file,
                    // otherwise it is a video. Two type 3 segments can therefore set both flags.
                    if (isFileMarked)
                    {
                        hasFile = true;
                        continue;
                    }
                    hasVideo = true;
                    continue;
                case 4:
                    hasVoice = true;
                    // Only the first voice segment with a positive duration sets the label length;
                    // durations 0 and then 7 give a 7-second label.
                    if (durationSecs > 0 && voiceDuration == 0)
                    {
                        voiceDuration = durationSecs;
                    }
                    continue;
                case 5:
                    hasVideo = true;
                    continue;
                case 6:
                    hasFace = true;
                    continue;
                case 7:
                    hasReply = true;
                    // Reply details come from the first reply segment that has them. The quote
                    // prefers the quote tag and falls back to the normalised alternate text, while
                    // the primary text joins the visible text like a text segment.
                    replySender ??= sender;
                    replyText ??= quotedText ?? Normalize(altText);
                    if (!string.IsNullOrEmpty(text))
                    {
                        visibleParts.Add(text);
                    }
                    continue;
                case 9:
                    hasRedPacket = true;
                    // The wallet title is preferred over the segment text, and ??= keeps the first
                    // non-null title across segments.
                    redPacketTitle ??= walletTitle ?? Normalize(segmentText);
                    continue;
                case 10:
                    hasAppJson = true;
                    appJson ??= arkJson;
                    continue;
                case 11:
                    hasSticker = true;
                    continue;
                case 16:
                    hasForward = true;
                    sawForwardSegment = true;
                    // appJson is shared with type 10, so whichever card segment appears first
                    // supplies the JSON summarised later. The XML and text are likewise kept only
                    // if no earlier forward segment set them.
                    appJson ??= arkJson;
                    fwdXmlTitle ??= forwardXml;
                    forwardText ??= Normalize(segmentText);
                    continue;
            }

            if (!string.IsNullOrEmpty(segmentText))
            {
                visibleParts.Add(segmentText);
            }
        }

        var isTransfer = false;
        string? appSummary = null;
        if (appJson is not null)
        {
            // The card is summarised once, after all segments. A forward card or any forward
            // segment makes it a forward, otherwise a wallet card makes it a red packet. Both
            // branches clear hasAppJson so the card is not counted twice in kindCount.
            var summary = SummarizeArkJson(appJson, out var isWallet, out var transfer, out var isForwardCard);
            isTransfer = transfer;
            if (isForwardCard || sawForwardSegment)
            {
                hasForward = true;
                hasAppJson = false;
                sawForwardSegment = true;
            }
            else if (isWallet)
            {
                hasRedPacket = true;
                hasAppJson = false;
                redPacketTitle ??= summary;
                // The empty string leaves the title non-null, and the output step then prints the
                // label alone because it tests for null or empty.
                redPacketTitle ??= string.Empty;
            }
            else if (summary is not null)
            {
                // A null summary leaves appSummary null, which later gives the card the bare app
                // placeholder instead of a summary line.
                appSummary = summary;
            }
        }

        string? forwardTitle = null;
        if (hasForward)
        {
            // The title tries the card summary first, then the title and description tags in the
            // forward XML, then the segment text.
            forwardTitle = ResolveForwardTitle(appJson, fwdXmlTitle, forwardText);
        }

        // Parts are joined with no separator, so adjacent text segments read as one string.
        var plainText = string.Join(string.Empty, visibleParts);
        // Fallback system text is used only when there is no other text and no content flag, so it
        // never joins a mixed message.
        if (plainText.Length == 0 && fallbackText is not null
            && !hasImage && !hasVideo && !hasFile && !hasFace && !hasReply
            && !hasAppJson && !hasSticker && !hasVoice && !hasForward && !hasRedPacket)
        {
            plainText = fallbackText;
        }

        // Parts run in a fixed order: reply, voice, forward, red packet, card summary, plain text
        // and one placeholder. They are joined with the bZ() string and trimmed.
        var parts = new List<string>(6);
        if (hasReply)
        {
            parts.Add(FormatReply(replySender, replyText));
        }

        if (hasVoice)
        {
            parts.Add(voiceDuration > 0
                ? "[语音:" + voiceDuration.ToString(CultureInfo.InvariantCulture) + "秒]"
                : Resources.Messages.ws());
        }

        if (hasForward)
        {
            parts.Add(forwardTitle is null ? Resources.Messages.wu() : Resources.Messages.wU() + forwardTitle);
        }

        if (hasRedPacket)
        {
            // The wW() label is chosen when the card JSON matched wV() or the title contains it;
            // otherwise the wv() label is used.
            var label = isTransfer || (redPacketTitle is not null && redPacketTitle.Contains(Resources.Messages.wV(), StringComparison.Ordinal))
                ? Resources.Messages.wW()
                : Resources.Messages.wv();
            parts.Add(string.IsNullOrEmpty(redPacketTitle) ? label : label + Resources.Messages.bZ() + Truncate(redPacketTitle, MaxSnippetLength));
        }

        if (hasAppJson && appSummary is not null)
        {
            parts.Add(appSummary);
        }

        if (plainText.Length > 0)
        {
            parts.Add(plainText);
        }

        // The bare app placeholder applies only to a card that stayed an app card but produced no
        // summary.
        var placeholder = DescribePlaceholder(hasImage, hasVideo, hasFile, hasFace, hasAppJson && appSummary is null, hasSticker);
        if (placeholder.Length > 0)
        {
            parts.Add(placeholder);
        }

        var content = string.Join(Resources.Messages.bZ(), parts).Trim();
        // Counts distinct content kinds, not segments, so two image segments still count as one.
        var kindCount = (hasImage ? 1 : 0) + (hasVideo ? 1 : 0) + (hasFile ? 1 : 0) + (hasFace ? 1 : 0)
            + (hasReply ? 1 : 0) + (hasAppJson ? 1 : 0) + (hasSticker ? 1 : 0) + (hasVoice ? 1 : 0)
            + (hasForward ? 1 : 0) + (hasRedPacket ? 1 : 0);

        QqMessageKind resultKind;
        string resultText;
        // With no content kind, text beats a grey tip. Only when neither exists is the result
        // Unknown, listing the collected element types when there are any.
        if (kindCount == 0)
        {
            if (plainText.Length > 0)
            {
                resultKind = QqMessageKind.Text;
                resultText = plainText;
            }
            else if (hasGrayTipHint)
            {
                resultKind = QqMessageKind.GrayTip;
                resultText = Resources.Messages.ww();
            }
            else
            {
                resultKind = QqMessageKind.Unknown;
                resultText = types.Count > 0
                    ? Resources.Messages.wx() + string.Join(Resources.Messages.wY(), types) + Resources.Messages.wy()
                    : Resources.Messages.wX();
            }
        }
        else if (kindCount == 1 && plainText.Length == 0)
        {
            // Exactly one flag is true here, so the chain finds it and RedPacket needs no test of
            // its own. An empty content falls back to the wZ() string.
            resultKind = hasImage ? QqMessageKind.Image
                : hasVideo ? QqMessageKind.Video
                : hasFile ? QqMessageKind.File
                : hasFace ? QqMessageKind.Face
                : hasReply ? QqMessageKind.Reply
                : hasAppJson ? QqMessageKind.AppJson
                : hasSticker ? QqMessageKind.Sticker
                : hasVoice ? QqMessageKind.Voice
                : hasForward ? QqMessageKind.Forward
                : QqMessageKind.RedPacket;
            resultText = content.Length > 0 ? content : Resources.Messages.wZ();
        }
        else
        {
            // Any kind together with text, or two or more kinds, is Mixed and shows the full
            // joined content; an image plus a caption gives Mixed.
            resultKind = QqMessageKind.Mixed;
            resultText = content;
        }

        return new QqParsedContent(resultKind, resultText, types, media);
    }

    /// <summary>
    /// A 16-byte value is rendered as lowercase hex; a 32-byte value made only of hex digits is
    /// returned as lowercase text; anything else yields <c>null</c>.
    /// </summary>
    private static string? TryGetHex(byte[]? m)
    {
        if (m is null)
        {
            return null;
        }

        // Sixteen raw bytes become 32 lowercase hex digits, the same shape as the text form below.
        if (m.Length == 16)
        {
            return System.Convert.ToHexString(m).ToLowerInvariant();
        }

        // Hex text in either case is lowercased, so the raw and text forms of one digest give the
        // same 32-character string.
        if (m.Length == 32 && m.All(b => (b >= (byte)'0' && b <= (byte)'9') || (b >= (byte)'a' && b <= (byte)'f') || (b >= (byte)'A' && b <= (byte)'F')))
        {
            return Encoding.ASCII.GetString(m).ToLowerInvariant();
        }

        return null;
    }

    /// <summary>
    /// Returns only the first match in this priority, so a body with both an image and a file shows
    /// only the image placeholder. Voice, reply, forward and red packet get their own parts
    /// instead.
    /// </summary>
    private static string DescribePlaceholder(bool hasImage, bool hasVideo, bool hasFile, bool hasFace, bool hasBareApp, bool hasSticker)
    {
        if (hasImage)
        {
            return Resources.Messages.wz();
        }

        if (hasVideo)
        {
            return Resources.Messages.XA();
        }

        if (hasFile)
        {
            return Resources.Messages.Xa();
        }

        if (hasFace)
        {
            return Resources.Messages.XB();
        }

        if (hasBareApp)
        {
            return Resources.Messages.Xb();
        }

        if (hasSticker)
        {
            return Resources.Messages.XC();
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the reply line from sender and quote, from either alone, or from a fixed string when
    /// neither survives normalising. The quote is capped at MaxSnippetLength.
    /// </summary>
    private static string FormatReply(string? sender, string? text)
    {
        var name = Normalize(sender);
        var quote = text is null ? null : Truncate(Normalize(text) ?? string.Empty, MaxSnippetLength);
        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(quote))
        {
            return Resources.Messages.Xc() + name + Resources.Messages.kl() + quote + Resources.Messages.wy();
        }

        if (!string.IsNullOrEmpty(name))
        {
            return Resources.Messages.Xc() + name + Resources.Messages.wy();
        }

        if (!string.IsNullOrEmpty(quote))
        {
            return Resources.Messages.XD() + quote + Resources.Messages.wy();
        }

        return Resources.Messages.Xd();
    }

    /// <summary>
    /// Called only when hasForward is set. It returns null when no source yields text, and the
    /// caller then prints the untitled forward label.
    /// </summary>
    private static string? ResolveForwardTitle(string? appJson, string? xmlTitle, string? fallback)
    {
        var summary = SummarizeArkJson(appJson, out _, out _, out _);
        if (summary is not null)
        {
            return summary;
        }

        var title = ExtractXmlTag(xmlTitle, Resources.Messages.XE());
        // The description comes from the NT() tag, or from the Xe() tag when that one is absent.
        var description = ExtractXmlTag(xmlTitle, Resources.Messages.NT()) ?? ExtractXmlTag(xmlTitle, Resources.Messages.Xe());
        if (title is not null && description is not null)
        {
            // When both tags are present they are joined with the XF() separator and the result is
            // capped as a whole.
            return Truncate(title + Resources.Messages.XF() + description, MaxSnippetLength);
        }

        var single = Normalize(title ?? description ?? fallback);
        if (single is not null)
        {
            return Truncate(single, MaxSnippetLength);
        }

        return null;
    }

    /// <summary>
    /// The out flags first come from substring checks on the raw JSON, so they stay set even when
    /// parsing fails and null is returned. Parsing can only turn isWallet and isForward on, never
    /// off.
    /// </summary>
    private static string? SummarizeArkJson(string? json, out bool isWallet, out bool isTransfer, out bool isForward)
    {
        isWallet = false;
        isTransfer = false;
        isForward = false;
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        isForward = ContainsAny(json, Resources.Messages.Xf(), Resources.Messages.XG(), Resources.Messages.Xg(), Resources.Messages.Wp());
        isTransfer = json.Contains(Resources.Messages.wV(), StringComparison.Ordinal);
        isWallet = isTransfer || ContainsAny(json, Resources.Messages.XH(), Resources.Messages.Xh(), Resources.Messages.XI(), Resources.Messages.Xi(), Resources.Messages.XJ());

        string? rootTitle = null;
        string? rootPrompt = null;
        string? rootDescription = null;
        string? metaTitle = null;
        string? metaDescription = null;
        try
        {
            // Malformed JSON throws JsonException, caught below, so bad card text yields a null
            // summary rather than an error.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var root = document.RootElement;
            rootTitle = GetStringProperty(root, Resources.Messages.XE());
            rootPrompt = GetStringProperty(root, Resources.Messages.Xj());
            rootDescription = GetStringProperty(root, Resources.Messages.Xe());
            var app = GetStringProperty(root, Resources.Messages.XK());
            var view = GetStringProperty(root, Resources.Messages.Xk());
            // Every object under the meta property is scanned, but ??= keeps the first title and
            // the first description found, each from a primary key with one alternate.
            if (root.TryGetProperty(Resources.Messages.XL(), out var meta) && meta.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in meta.EnumerateObject())
                {
                    if (entry.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    metaTitle ??= GetStringProperty(entry.Value, Resources.Messages.XE()) ?? GetStringProperty(entry.Value, Resources.Messages.HA());
                    metaDescription ??= GetStringProperty(entry.Value, Resources.Messages.Xe()) ?? GetStringProperty(entry.Value, Resources.Messages.NT());
                }
            }

            if (ContainsAny(app ?? string.Empty, Resources.Messages.Xl(), Resources.Messages.XH()))
            {
                isWallet = true;
            }

            // App, view and prompt are joined into one string so that one ContainsAny call checks
            // all three.
            if (ContainsAny((app ?? string.Empty) + Resources.Messages.bZ() + (view ?? string.Empty) + Resources.Messages.bZ() + (rootPrompt ?? string.Empty),
                    Resources.Messages.Xf(), Resources.Messages.XM(), Resources.Messages.Wp()))
            {
                isForward = true;
            }
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }

        // The headline is the first non-blank candidate in this order. The detail skips any
        // candidate equal to the headline, so a card whose meta title and description match shows
        // the text only once.
        var headline = FirstNonBlank(metaTitle, rootTitle, rootPrompt, rootDescription, metaDescription);
        var detail = FirstNonBlank(DistinctFrom(metaDescription, headline), DistinctFrom(rootDescription, headline), DistinctFrom(rootPrompt, headline));
        if (headline is null && detail is null)
        {
            return null;
        }

        // Headline and detail are joined with XF(); if only one exists it stands alone. The whole
        // string is capped at MaxSnippetLength.
        return Truncate(headline is null ? detail! : detail is null ? headline : headline + Resources.Messages.XF() + detail, MaxSnippetLength);
    }

    private static string? GetStringProperty(JsonElement element, string name)
    {
        // Missing properties and non-string values such as numbers or objects are both treated as
        // absent.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return Normalize(value.GetString());
    }

    private static string? DistinctFrom(string? value, string? other)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        return string.Equals(value, other, StringComparison.Ordinal) ? null : value;
    }

    /// <summary>
    /// Whitespace-only strings are skipped as well as nulls.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the first open tag and the next close tag after it, ignoring case, then HTML-decodes
    /// and normalises the text between them.
    /// </summary>
    private static string? ExtractXmlTag(string? xml, string tag)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        var open = Resources.Messages.Xm() + tag + Resources.Messages.XN();
        var close = Resources.Messages.Xn() + tag + Resources.Messages.XN();
        var start = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += open.Length;
        var end = xml.IndexOf(close, start, StringComparison.OrdinalIgnoreCase);
        // The end <= start test covers both a missing close tag, where IndexOf gives -1, and an
        // empty element.
        if (end <= start)
        {
            return null;
        }

        return Normalize(WebUtility.HtmlDecode(xml.Substring(start, end - start)));
    }

    /// <summary>
    /// Collapses every run of whitespace/control characters into a single space and drops
    /// leading and trailing ones; <c>null</c> when nothing visible remains.
    /// </summary>
    private static string? Normalize(string? value)
    {
        // Input that is null or all whitespace yields null; for example, two spaces, "a", a
        // newline, a tab and "b" become "a b".
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        var lastWasSpace = false;
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                // The Length > 0 test drops leading whitespace. Only one trailing space can
                // remain, and it is removed below.
                if (!lastWasSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                builder.Append(ch);
                lastWasSpace = false;
            }
        }

        if (builder.Length > 0 && builder[builder.Length - 1] == ' ')
        {
            builder.Length--;
        }

        return builder.Length != 0 ? builder.ToString() : null;
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        // The uz() suffix is added after maxLength characters, so a truncated result is longer
        // than maxLength.
        return value.Substring(0, maxLength) + Resources.Messages.uz();
    }

    /// <summary>
    /// The match ignores case, and an empty needle matches any value.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null or empty value is never a tip; otherwise either of two resource strings, ignoring
    /// case, marks one.
    /// </summary>
    private static bool LooksLikeGrayTip(string? value)
    {
        return !string.IsNullOrEmpty(value)
            && (value.Contains(Resources.Messages.XO(), StringComparison.OrdinalIgnoreCase)
                || value.Contains(Resources.Messages.Xo(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts 1 to 128 characters with no control characters.
    /// </summary>
    private static bool IsShortPlainText(string value)
    {
        if (value.Length == 0 || value.Length > 128)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (char.IsControl(ch))
            {
                return false;
            }
        }

        return true;
    }
}
