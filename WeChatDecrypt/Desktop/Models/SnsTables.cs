/*
 * Names the social-feed tables the importer recognises, and classifies a table name as a timeline
 * source or an interaction source, ignoring case.
 */
namespace WeChatDecrypt.Desktop.Models;

public static class SnsTables
{
    /// <summary>
    /// IsTimeline accepts this name, HarmonyTimeline and AdvertisementTimeline. Timeline
    /// ("SnsTimeLine") is not one of them.
    /// </summary>
    public const string AndroidTimeline = "SnsInfo";
    public const string AndroidInteraction = "SnsComment";
    public const string AdvertisementTimeline = "SnsAdTimeLine";
    public const string Draft = "SnsDraft";
    public const string ErrorMessage = "SnsErrorMessage";
    public const string IgnoredDataItem = "SnsIgnoredDataItem";
    public const string MainTimelineBreakFlag = "SnsMainTimeLineBreakFlag";
    public const string Interaction = "SnsMessage_tmp3";
    public const string NoteVoice = "SnsNoteVoice";
    public const string PendingDraftDeletion = "SnsPendingDraftDeletionTable";
    public const string PublishTask = "SnsPublishTask";
    public const string Timeline = "SnsTimeLine";
    public const string TopItem = "SnsTopItem_1";
    public const string UserTimelineBreakFlag = "SnsUserTimeLineBreakFlagV2";
    public const string HarmonyTimeline = "sns_info";
    public const string Archive = "SnsArchive";

    /// <summary>
    /// Case is ignored, so "SNS_INFO" matches HarmonyTimeline. Draft, Archive and every other name
    /// return false.
    /// </summary>
    public static bool IsTimeline(string table) =>
        string.Equals(table, AndroidTimeline, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(table, HarmonyTimeline, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(table, AdvertisementTimeline, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two names count as interaction tables. For example, "snscomment" matches AndroidInteraction.
    /// </summary>
    public static bool IsInteraction(string table) =>
        string.Equals(table, AndroidInteraction, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(table, Interaction, StringComparison.OrdinalIgnoreCase);
}
