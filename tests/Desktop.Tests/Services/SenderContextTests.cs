using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

// The PC 4.x import decides each message's direction from the sender rows of Name2Id.
public sealed class SenderContextTests
{
    private static readonly DirectImportService.Name2IdRow[] Rows =
    [
        new(1, "wxid_friend", 1),
        new(2, "wxid_me", 0),
        new(3, "wxid_other", 1),
    ];

    [Fact]
    public void SelfNameMatch_GivesOwnRow_AndSentDirection()
    {
        var resolution = DirectImportService.ResolveSenderContext(Rows, ["WXID_ME"]);

        Assert.Equal(2, resolution.SelfRowId);
        Assert.Null(resolution.WarningReason);
        Assert.Equal(3, resolution.SenderNames.Count);
        Assert.True(DirectImportService.DetermineIsSender(2, resolution.SelfRowId, 0, out var unknown));
        Assert.False(unknown);
        Assert.False(DirectImportService.DetermineIsSender(3, resolution.SelfRowId, 1, out _));
    }

    [Fact]
    public void UnresolvedSelf_IsFlagged()
    {
        var ambiguous = DirectImportService.ResolveSenderContext(Rows.Append(new(4, "wxid_me", 0)), ["wxid_me"]);
        Assert.Equal(-1, ambiguous.SelfRowId);
        Assert.Equal(ReplayEvidenceWarnings.SenderContextAmbiguous, ambiguous.WarningReason);

        var missing = DirectImportService.ResolveSenderContext(Rows, ["wxid_nobody"]);
        Assert.Equal(ReplayEvidenceWarnings.SenderContextSelfNameMissing, missing.WarningReason);

        var guessed = DirectImportService.ResolveSenderContext(Rows, []);
        Assert.Equal(1, guessed.SelfRowId);
        Assert.Equal(ReplayEvidenceWarnings.SenderContextWeakHeuristic, guessed.WarningReason);

        Assert.False(DirectImportService.DetermineIsSender(1, -1, 1, out var unknown));
        Assert.True(unknown);
        Assert.True(DirectImportService.DetermineIsSender(null, -1, 1, out _));
    }
}
