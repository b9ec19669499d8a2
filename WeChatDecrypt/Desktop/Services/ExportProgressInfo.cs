namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Progress of one export stage: completed of total units.
/// </summary>
public sealed record ExportProgressInfo(string Stage, long Completed, long Total)
{
    /// <summary>Whole percent, 0 to 100; an empty stage counts as done.</summary>
    public int Percent => Total <= 0 ? 100 : (int)Math.Clamp(Completed * 100 / Total, 0, 100);

    public string Display => $"{Stage} {Completed}/{Total} ({Percent}%)";
}
