// Stand-in for the QZone web sign-in: the QQ login page shown in an embedded WebView2 browser, whose
// cookies become the session that the photo requests are sent with. The sign-in service and its
// page addresses (hidden text in the program) are not rebuilt here, so every sign-in is refused with
// the login-required code, and the QZone window stays at its empty, signed-out state.

using System.Windows.Controls;
using Acceptance;
using App.Records;

namespace Acceptance;

internal sealed class QzoneSignInClient : App.DiskPhotos.LoaderBase
{
    internal QzoneSignInClient(ContentControl host, IDeviceReader profiles, Caching.IContentRenderer renderer, Caching.ITransferChecker browserExit, TimeProvider timeProvider)
    {
    }

    public override Task<FlaggedRecord> ConnectAsync(string credential, Guid attemptId, CancellationToken cancellationToken) =>
        Task.FromResult(new FlaggedRecord(false, null, OutcomeCodes.LoginRequired));

    public override Task<NullableFlaggedRecord> OpenAsync(TokenSession session, CancellationToken cancellationToken) =>
        Task.FromResult(new NullableFlaggedRecord(false, null, OutcomeCodes.LoginRequired));

    public override ValueTask DisconnectAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
