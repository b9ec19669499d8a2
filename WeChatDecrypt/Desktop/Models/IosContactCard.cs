using System;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>Presentation wrapper around an <see cref="IosContactRecord"/>. Builds
/// the joined phone/email display lines lazily; precomputes the date string
/// so the contact list and detail pane template both inherit a parsed value.</summary>
public sealed partial class IosContactCard
{
    public IosContactCard(IosContactRecord record) => Record = record;

    public IosContactRecord Record { get; }

    public string DisplayName { get => displayName ?? Record.DisplayName; set => displayName = value; }

    /// <summary>
    /// The first stored phone counts as primary; the list order decides which one.
    /// </summary>
    public string PrimaryPhone => Record.Phones.Count > 0 ? Record.Phones[0] : string.Empty;

    public string Organization => Record.Organization;

    public string Department => Record.Department;

    public string JobTitle => Record.JobTitle;

    public string Nickname => Record.Nickname;

    public string Note => Record.Note;

    /// <summary>
    /// Two spaces on each side of the dot keep several numbers readable on one line.
    /// </summary>
    public string PhonesText => string.Join("  ·  ", Record.Phones);

    public string EmailsText => string.Join("  ·  ", Record.Emails);

    public bool HasPhones => Record.Phones.Count > 0;

    public bool HasEmails => Record.Emails.Count > 0;

    public bool HasOrganization => Record.Organization.Length > 0
                                    || Record.Department.Length > 0
                                    || Record.JobTitle.Length > 0;

    public bool HasNote => Record.Note.Length > 0;

    public string NameComponentsText
    {
        get
        {
            // Empty parts are dropped before joining, so LastName "A" with FirstName "B" gives
            // "姓:A · 名:B" with no stray separators.
            var components = new[]
            {
                Record.LastName.Length > 0 ? "姓:" + Record.LastName : string.Empty,
                Record.FirstName.Length > 0 ? "名:" + Record.FirstName : string.Empty,
                Record.MiddleName.Length > 0 ? "中:" + Record.MiddleName : string.Empty,
                Record.Nickname.Length > 0 ? "昵称:" + Record.Nickname : string.Empty,
            }.Where(static value => value.Length > 0);

            return string.Join(" · ", components);
        }
    }

    public bool HasNameComponents => NameComponentsText.Length > 0;

    public string CreationText => FormatUnixTime(Record.CreationTime);

    public string ModificationText => FormatUnixTime(Record.ModificationTime);

    /// <summary>
    /// Table name and local row id together identify the source row.
    /// </summary>
    public string SourceText => Record.SourceTable + "  #" + Record.SourceLocalId;

    internal static string FormatUnixTime(long epochSeconds)
    {
        // Zero or negative means unknown and shows blank. Note, voice memo and reminder cards
        // share this rule.
        if (epochSeconds <= 0) return string.Empty;
        // Unix epoch seconds (UTC), so unix-seconds → DateTimeOffset is one
        // safe call. We just resolve to local time for the display.
        var dt = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        dt = dt.ToLocalTime();
        // Date only, in the local zone, so a time near midnight UTC can show a different day than
        // its UTC date.
        return dt.ToString("yyyy-MM-dd");
    }
}
