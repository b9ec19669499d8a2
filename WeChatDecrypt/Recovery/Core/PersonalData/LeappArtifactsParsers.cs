/*
 * Reads a backup file that begins with text header lines, checks its magic and contact-type lines,
 * then decodes the rest as nested protobuf into contacts, calls and SMS entries. ParseAsync drives
 * the flow. ParseProtobuf strictly decodes each level, and the Text, Varint and ProtoFields
 * helpers pull values out for the three fragment parsers, which all append to one shared
 * ReportBuilder. An unsupported type or malformed data returns a report with an error reason
 * instead of throwing.
 */
using System.Text;
using Carving;
using WeChatDecrypt.Recovery.Core.Qq;
using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// The list properties replace the positional ones with read-only copies made at construction, so
/// later changes to the caller's lists do not show through.
/// </summary>
public sealed record AndroidLeappArtifactsReport(
    string Root,
    IReadOnlyList<string> DiscoveredFiles,
    AndroidCalendarReport Calendar,
    AndroidDownloadsReport Downloads,
    IReadOnlyList<AndroidBrowserHistoryReport> BrowserHistories,
    IReadOnlyList<AndroidGalleryTrashReport> GalleryTrash,
    IReadOnlyList<string> Diagnostics)
{
    public IReadOnlyList<string> DiscoveredFiles { get; } = Array.AsReadOnly(DiscoveredFiles.ToArray());
    public IReadOnlyList<AndroidBrowserHistoryReport> BrowserHistories { get; } = Array.AsReadOnly(BrowserHistories.ToArray());
    public IReadOnlyList<AndroidGalleryTrashReport> GalleryTrash { get; } = Array.AsReadOnly(GalleryTrash.ToArray());
    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public static class MiuiPersonalDataProtobufParser
{
    /// <summary>
    /// Strict UTF-8 throws DecoderFallbackException on invalid bytes, and ParseAsync treats that as
    /// malformed input.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static async Task<PersonalDataRecoveryReport> ParseAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ReportBuilder report = new();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using FileStream stream = File.OpenRead(path);
            if (ReadLine(stream) != Messages.MiuiProtobufMagic()) throw new InvalidDataException();
            // Skips the three header lines between the magic line and the contact-type line.
            for (int index = 0; index < 3; index++) ReadLine(stream);
            if (ReadLine(stream) != Messages.MiuiProtobufContactType())
            {
                // Other container types get marked as needing a password and are not parsed.
                report.SetNeedsPassword(true);
                report.ErrorReason = Messages.MiuiUnsupportedContactTypeMessage();
                return report.BuildReport(Messages.MiuiContactsContainerAvailableMessage());
            }
            long remaining = stream.Length - stream.Position;
            // Guards the int cast below.
            if (remaining > Array.MaxLength) throw new InvalidDataException();
            byte[] payload = new byte[(int)remaining];
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            // Results go to a separate builder, so the catch reports from the empty one and drops
            // anything parsed before a failure.
            ReportBuilder microbuilds = new();
            foreach (var field in ParseProtobuf(payload))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (field.Bytes is null || field.Number is not (1 or 2 or 4)) continue;
                // Top-level field 1 holds records in inner field 2, while fields 2 and 4 use inner
                // field 1. For example, each inner field 1 entry of a field 2 becomes one call
                // record.
                int inner = field.Number == 1 ? 2 : 1;
                foreach (byte[] bytes in ProtoFields(ParseProtobuf(field.Bytes), inner))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var innerFields = ParseProtobuf(bytes);
                    switch (field.Number)
                    {
                        case 1: ParseMicroBuild(innerFields, microbuilds); break;
                        case 2: ParsePhonecallFragment(innerFields, microbuilds); break;
                        case 4: ParseSmsFragment(innerFields, microbuilds); break;
                    }
                }
            }
            return microbuilds.BuildReport(Messages.MiuiContactsContainerAvailableMessage());
        }
        catch (Exception exception) when (exception is DecoderFallbackException || RecoveryUtilities.IsRecoverableError(exception))
        {
            report.ErrorReason = Messages.MiuiMalformedMessage();
            return report.BuildReport(Messages.MiuiContactsContainerAvailableMessage());
        }
    }

    /// <summary>
    /// Reads one newline-terminated line of at most 4096 bytes and drops a trailing carriage
    /// return. End of stream or an over-long line throws.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        List<byte> bytes = [];
        while (bytes.Count < 4096)
        {
            int read = stream.ReadByte();
            if (read == '\n') return Utf8.GetString(bytes.ToArray()).TrimEnd('\r');
            if (read < 0) break;
            bytes.Add((byte)read);
        }
        throw new InvalidDataException();
    }

    /// <summary>
    /// Any decode error becomes InvalidDataException, so the whole backup is reported as malformed.
    /// </summary>
    private static List<QqProtobuf.Field> ParseProtobuf(ReadOnlySpan<byte> span) =>
        QqProtobuf.TryParseStrict(span, out List<QqProtobuf.Field> fields)
            ? fields
            : throw new InvalidDataException();

    private static IEnumerable<byte[]> ProtoFields(
        IEnumerable<QqProtobuf.Field> fields,
        int number) => fields.Where(f => f.Number == number).Select(f => f.Bytes).OfType<byte[]>();

    /// <summary>
    /// Uses the first length-delimited field with that number, or an empty string when there is
    /// none.
    /// </summary>
    private static string Text(
        IEnumerable<QqProtobuf.Field> fields,
        int number) => ProtoFields(fields, number).FirstOrDefault() is { } bytes ? Utf8.GetString(bytes) : string.Empty;

    /// <summary>
    /// Uses the first field with that number whose wire type is 0 (varint).
    /// </summary>
    private static long Varint(IEnumerable<QqProtobuf.Field> fields, int number) =>
        fields.FirstOrDefault(f => f.Number == number && f.WireType == 0).Varint;

    private static void ParseMicroBuild(List<QqProtobuf.Field> fields, ReportBuilder builder)
    {
        var contactFields = ProtoFields(fields, 5).FirstOrDefault() is { } contactBytes
            ? ParseProtobuf(contactBytes)
            : [];
        var contactBuilder = new ContactItemBuilder(Text(contactFields, 1), false, null);
        foreach (byte[] phone in ProtoFields(fields, 6))
            contactBuilder.AddPhone(Text(ParseProtobuf(phone), 1));
        foreach (byte[] email in ProtoFields(fields, 7))
            contactBuilder.AddEmail(Text(ParseProtobuf(email), 1));
        var contact = contactBuilder.Build();
        // Keeps the contact only if it has a non-blank name, a phone or an email.
        if (!string.IsNullOrWhiteSpace(contact.Name) || contact.Phones.Count != 0 || contact.Emails.Count != 0)
            builder.GetContacts().Add(contact);
    }

    private static void ParsePhonecallFragment(List<QqProtobuf.Field> fields, ReportBuilder builder)
    {
        string number = Text(fields, 3).Trim();
        long date = Varint(fields, 4), duration = Varint(fields, 5), type = Varint(fields, 6);
        // A call needs a number, a positive date, a non-negative duration and a type from 1 to 3.
        // Otherwise it is skipped.
        if (number.Length > 0 && date > 0 && duration >= 0 && type is >= 1 and <= 3)
            builder.GetCalls().Add(new PersonalCallItem(number, null, date, duration, (int)type, false, null));
    }

    private static void ParseSmsFragment(List<QqProtobuf.Field> fields, ReportBuilder builder)
    {
        string number = Text(fields, 4).Trim();
        string body = Text(fields, 6);
        long date = Varint(fields, 7), type = Varint(fields, 8);
        // An SMS needs a number, a positive date and a type of 1 or 2. The body may be empty.
        if (number.Length > 0 && date > 0 && type is >= 1 and <= 2)
            builder.GetSms().Add(new PersonalSmsItem(number, body, date, (int)type, false, null));
    }
}
