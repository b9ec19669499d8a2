using System.Net.Http;

namespace Acceptance;

/// <summary>
/// One parameter of a QZone request: a literal value (kind Zero), or a kind whose value the
/// sender fills in from the session.
/// </summary>
internal sealed record QzoneCommandParameter(string Name, BatchKind Kind, string? Value);

/// <summary>
/// One QZone request as planned: what it does, method, address, query and body parameters, the
/// origin and referer it is sent with, the body's media type and the channel it goes through.
/// </summary>
internal sealed record QzoneCommandPlan(
    InvocationKind Action,
    HttpMethod Method,
    Uri Url,
    IReadOnlyList<QzoneCommandParameter> Query,
    IReadOnlyList<QzoneCommandParameter> Body,
    string Origin,
    string Referer,
    string? MediaType,
    ChannelKind Channel);

/// <summary>
/// An album of the signed-in account.
/// </summary>
internal sealed class Album
{
    private readonly string id;

    internal Album(string id, string name)
    {
        this.id = id;
        Name = name;
    }

    internal string Name { get; }

    internal string GetId() => id;
}

/// <summary>
/// An entry of the recycle bin listing: the item and the group (album) it was in.
/// </summary>
internal sealed class AlbumItem
{
    private readonly string itemId;
    private readonly string groupId;

    internal AlbumItem(string itemId, string groupId)
    {
        this.itemId = itemId;
        this.groupId = groupId;
    }

    internal string ItemId() => itemId;

    internal string GroupId() => groupId;
}

/// <summary>
/// A recycled photo: its id, its album, and where its image can be loaded from.
/// </summary>
internal sealed class AlbumTrack
{
    private readonly string itemId;
    private readonly string groupId;
    private readonly IReadOnlyList<App.Records.MediaAssetContract> sources;

    internal AlbumTrack(string itemId, string groupId, IReadOnlyList<App.Records.MediaAssetContract> sources)
    {
        this.itemId = itemId;
        this.groupId = groupId;
        this.sources = sources;
    }

    internal string ItemId() => itemId;

    internal string GroupId() => groupId;

    internal IReadOnlyList<App.Records.MediaAssetContract> Sources() => sources;
}

/// <summary>
/// The answer to an album recovery request: the id of the album it restored into, when the
/// service named one.
/// </summary>
internal sealed class ResolutionRequest
{
    private readonly string? albumId;

    internal ResolutionRequest(string? albumId) => this.albumId = albumId;

    internal string? GetAlbumId() => albumId;
}
