/*
 * Immutable records hold results read from Android calendar, downloads and browser-history
 * databases, and each report freezes its entry and diagnostic lists when it is built.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record AndroidCalendarReport(
    string DatabasePath,
    bool Succeeded,
    string FailureReason,
    int TotalCount,
    int DeletedCount,
    IReadOnlyList<AndroidCalendarEventItem> Events,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// ToArray copies the caller's sequence and AsReadOnly wraps that copy, so later changes to the
    /// passed list never reach the report; a null argument throws ArgumentNullException here.
    /// </summary>
    public IReadOnlyList<AndroidCalendarEventItem> Events { get; } = Array.AsReadOnly(Events.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public sealed record AndroidDownloadItem(
    long DownloadId,
    string Uri,
    string DataPath,
    string Title,
    string Description,
    string MimeType,
    long? TotalBytes,
    long? LastModifiedUnixSeconds,
    long? Status);

public sealed record AndroidDownloadsReport(
    string DatabasePath,
    bool Succeeded,
    string FailureReason,
    int TotalCount,
    IReadOnlyList<AndroidDownloadItem> Downloads,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Same snapshot rule as the calendar report, for downloads and diagnostics.
    /// </summary>
    public IReadOnlyList<AndroidDownloadItem> Downloads { get; } = Array.AsReadOnly(Downloads.ToArray());

    public IReadOnlyList<string> Diagnostics { get; } = Array.AsReadOnly(Diagnostics.ToArray());
}

public sealed record AndroidBrowserHistoryItem(
    long UrlId,
    string Url,
    string Title,
    long VisitCount,
    long? LastVisitUnixSeconds);
