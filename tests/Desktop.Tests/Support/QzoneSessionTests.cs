using System.Net;
using Acceptance;
using Xunit;

namespace Desktop.Tests.Support;

public sealed class QzoneSessionTests
{
    private static TokenSession NewSession(Guid site) =>
        TokenSession.Create(new CookieLease("10001", new CookieHolder("token", new CookieContainer(), "hash")), site, TimeProvider.System);

    [Fact]
    public void Session_BindsTheFirstKeyAndHandsOutItsCopyToTheBoundAccount()
    {
        var site = Guid.NewGuid();
        using TokenSession session = NewSession(site);

        ResolutionResult<Priority> redeemed = session.Redeem("analysis-key".AsSpan());
        Assert.True(redeemed.IsSuccess);
        Assert.Equal(new Priority("10001", site), redeemed.Value);

        ResolutionResult<ApiSession> claim = session.Claim(redeemed.Value, keyHitOnly: true);
        Assert.True(claim.IsSuccess);
        Assert.Equal("analysis-key", new string(claim.Value.AnalysisKey));
        claim.Value.Dispose();
        Assert.True(session.Verify(redeemed.Value).IsSuccess);

        // Another site account of the same server is refused.
        Assert.False(session.Claim(new Priority("10001", Guid.NewGuid()), keyHitOnly: false).IsSuccess);
    }

    [Fact]
    public void Session_TornDownByAWrongKey()
    {
        var site = Guid.NewGuid();
        using TokenSession session = NewSession(site);
        Assert.False(session.Redeem("abc".AsSpan()).IsSuccess);
        Assert.True(session.Redeem("first-key".AsSpan()).IsSuccess);

        Assert.False(session.Redeem("other-key".AsSpan()).IsSuccess);
        Assert.False(session.Claim(new Priority("10001", site), keyHitOnly: false).IsSuccess);
    }
}
