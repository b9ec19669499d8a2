using System.Net.Http;
using Acceptance;
using Caching;

namespace App.Records;

internal enum AccountKind
{
    /// <summary>
    /// Unknown is 0, so an unset AccountKind reads as Unknown.
    /// </summary>
    Unknown = 0,
    Personal = 1,
    Business = 2,
    Guest = 3,
    Service = 4,
    Succeeded = 5,
    Failed = 6,
    NotOwned = 7,
    Limited = 8,
    Cancelled = 9,
    Released = Succeeded
}

internal interface IAccountSource
{
    /// <summary>
    /// GetAccountsFor takes the DeliveryLease2 type that GetAccounts returns.
    /// </summary>
    Task<ResolutionResult<DeliveryLease2>> GetAccounts();
    Task<ResolutionResult<LoginState>> GetAccountsFor(DeliveryLease2 lease);
}

/// <summary>
/// This is IAsyncDisposable; clients made by IProviderFactory.CreateProvider are disposed by
/// whoever calls it.
/// </summary>
internal interface IFeedClient : IAsyncDisposable
{
    Task<ResolutionResult<ContentSnapshot>> FetchFeedAsync(Uri address, CancellationToken cancellationToken);
}

internal interface IRequestFactory
{
    CookieState SendRequest(HttpMessageHandler handler, HttpRequestMessage request);
}

internal enum ProbeStatus
{
    Unknown = 0,
    Available = 1,
    Unavailable = 2,
    Verified = 3
}

internal enum SearchScope
{
    All = 0,
    Messages = 1,
    Contacts = 2,
    Groups = 3,
    Favorites = 4,
    Moments = 5,
    Files = 6,
    Complete = 7,
    Partial = 8,
    Limited = 9,
    Empty = 10,
    Denied = 11,
    Unavailable = 12,
    Failed = 13,
    Rejected = 14,
    Verified = 15
}

internal enum SyncMode
{
    None = 0,
    Full = 1,
    Incremental = 2,
    MetadataOnly = 3,
    MediaOnly = 4,
    Resume = 5,
    Verify = 6
}

internal interface IDeviceReader
{
    ValueTask<ResolutionResult<FileIdentity>> ReadDeviceAsync(string path, CancellationToken cancellationToken);
    ValueTask<FetchResult> ReadStatusAsync(FileIdentity identity, CancellationToken cancellationToken);
    ValueTask<RecoverySnapshot> ReadTimeoutAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

internal interface IRecordStore
{
    void Remove(Guid id);
    Task<ResolutionResult<MediaPayload>> LoadRecordAsync(Guid id, MediaAssetContract options, CancellationToken cancellationToken);
}

internal interface IStateReader
{
    bool IsReady();
    int GetState();
}

internal interface IProviderFactory
{
    IFeedClient CreateProvider();
}

internal enum ProviderKind
{
    /// <summary>
    /// Default is the only member and is 0.
    /// </summary>
    Default = 0
}
