using WeChatDecrypt.Desktop.ViewModels;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The chat export's confirm dialog (MainViewModel.ExportDialogFilter hands it to MainWindow): what
/// the user picks there is what BuildResult hands back to the export.
/// </summary>
public sealed class ExportChatDialogTests
{
    [Fact]
    public void ChosenFormatAndTitleReachTheExport()
    {
        var dialog = new ExportChatDialogViewModel("  张三  ", 2, 1500, 3, "案件");
        dialog.IsHtmlSelected = true;
        dialog.IncludeMedia = false;
        dialog.CaseTitle = "  证据A  ";

        var result = dialog.BuildResult();

        Assert.Equal(new ExportChatDialogResult(ExportChatFormat.Html, false, true, "证据A"), result);
        Assert.Equal("张三", dialog.FirstSessionName);
    }

    [Fact]
    public void SummaryCountsTheSessionsBesidesTheFirst()
    {
        var dialog = new ExportChatDialogViewModel("张三", 3, 15, 0);

        Assert.Contains("“张三”及另外 2 个会话，共 15 条消息", dialog.SummaryText);
    }

    [Fact]
    public void BlankTitleAndMissingEvidenceFallBack()
    {
        var dialog = new ExportChatDialogViewModel(" ", -4, -1, 0, "默认标题");
        // Asking for evidence that does not exist still exports none.
        dialog.IncludeRecoveredEvidence = true;
        dialog.CaseTitle = "   ";

        var result = dialog.BuildResult();

        Assert.False(result.IncludeRecoveredEvidence);
        Assert.Equal("默认标题", result.CaseTitle);
        Assert.Equal(ExportChatFormat.EvidencePackage, result.Format);
        Assert.Equal(0, dialog.SelectedSessionCount);
        Assert.Equal("未命名会话", dialog.FirstSessionName);
    }
}
