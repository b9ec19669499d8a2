using Acceptance;
using App.Records;

namespace App.DiskPhotos;

/// <summary>
/// The sign-in side of the QZone screen: connects with a token or password for one attempt, opens
/// the signed-in session's account, and disconnects.
/// </summary>
internal abstract class LoaderBase : IAsyncDisposable
{
    public abstract Task<FlaggedRecord> ConnectAsync(string credential, Guid attemptId, CancellationToken cancellationToken);

    public abstract Task<NullableFlaggedRecord> OpenAsync(TokenSession session, CancellationToken cancellationToken);

    public abstract ValueTask DisconnectAsync(CancellationToken cancellationToken);

    public abstract ValueTask DisposeAsync();
}

/// <summary>
/// A loader that signs in through a local crypto session reports it, and the outcome of its last
/// profile cleanup.
/// </summary>
internal interface ICryptoSessionSource
{
    bool IsCryptoSession();

    FetchResult GetFetchResult();
}

/// <summary>
/// What keeps the QZone window's resources alive; disposing it releases them.
/// </summary>
internal interface IWindowLifetime : IAsyncDisposable
{
}
