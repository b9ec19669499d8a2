/*
 * Wraps an IosCallRecord for display: address, direction and missed state pass straight through,
 * while the call time, duration and source row are turned into text.
 */
using System;

namespace WeChatDecrypt.Desktop.Models;

public sealed partial class IosCallCard
{
    public IosCallCard(IosCallRecord record)
    {
        Record = record;
    }

    public IosCallRecord Record { get; }
    public string Address => Record.Address;
    public string DirectionLabel => Record.DirectionLabel;
    public bool IsMissed => Record.IsMissed;
    public string TimeText => IosContactCard.FormatUnixTime(Record.CallTime);
    public string DurationText
    {
        get
        {
            // A zero or negative duration shows the missed label only for missed calls and is
            // empty otherwise. A positive duration switches to the hour pattern once TotalHours
            // reaches 1, so 3600 seconds takes the hour form and 3599 does not.
            if (Record.DurationSeconds <= 0) return IsMissed ? SharedStrings.Cs("性能页.MonitorControls.aZst", "未接") : string.Empty;
            var duration = TimeSpan.FromSeconds(Record.DurationSeconds);
            return duration.TotalHours >= 1
                ? duration.ToString(SharedStrings.Cs("性能页.App.aZpA", """h\:mm\:ss""", """h\:mm\:ss"""))
                : duration.ToString(SharedStrings.Cs("性能页.App.aZpl", """m\:ss""", """m\:ss"""));
        }
    }

    /// <summary>
    /// Joins the source table and local id around a separator, so each call can be traced to its
    /// source row.
    /// </summary>
    public string SourceText => Record.SourceTable + SharedStrings.Cs("性能页.App.IsjL", "#", "#") + Record.SourceLocalId;
}
