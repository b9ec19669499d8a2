using System.Text;
using System.Text.Json;
using App.Records;

namespace Acceptance;

/// <summary>
/// How many of the photos sent for recovery the service restored.
/// </summary>
internal sealed record PhotoRecoveryResult(int Requested, int Recovered);

/// <summary>
/// Reads the photo service's answers. An answer is JSON, possibly wrapped in a callback call; it
/// succeeds when its "code" is 0, and its "data" object holds a "list" of entries with "id",
/// "albumId", "name" and "url". Entries without a valid id are counted as scanned but left out.
/// </summary>
internal static class PageParser
{
    internal static ResolutionResult<ResultPage<AlbumItem>> ParseTrackPage(ReadOnlyMemory<byte> body) =>
        ParseList(body, entry => Id(entry, "id") is { } id && Id(entry, "albumId") is { } album
            ? new AlbumItem(id, album) : null);

    internal static ResolutionResult<ResultPage<AlbumTrack>> ParseAlbumPage(ReadOnlyMemory<byte> body, string? sourceAlbumId) =>
        ParseList(body, entry => Id(entry, "id") is { } id && (Id(entry, "albumId") ?? sourceAlbumId) is { } album
            && Uri.TryCreate(Text(entry, "url"), UriKind.Absolute, out var url)
            ? new AlbumTrack(id, album, [new MediaAssetContract(url, album)]) : null);

    internal static ResolutionResult<ResultPage<Album>> ParseArtistPage(ReadOnlyMemory<byte> body) =>
        ParseList(body, entry => Id(entry, "id") is { } id ? new Album(id, Text(entry, "name") ?? string.Empty) : null);

    internal static ResolutionResult<ResolutionRequest> ParseGenrePage(ReadOnlyMemory<byte> body) =>
        Parse(body, data => new ResolutionResult<ResolutionRequest>(true, new ResolutionRequest(Id(data, "id")), null));

    internal static ResolutionResult<PhotoRecoveryResult> ParseRangePage(ReadOnlyMemory<byte> body, int requested) =>
        Parse(body, data => data.TryGetProperty("recovered", out var value) && value.TryGetInt32(out var recovered)
            && recovered >= 0 && recovered <= requested
                ? new ResolutionResult<PhotoRecoveryResult>(true, new PhotoRecoveryResult(requested, recovered), null)
                : Failed<PhotoRecoveryResult>());

    private static ResolutionResult<ResultPage<T>> ParseList<T>(ReadOnlyMemory<byte> body, Func<JsonElement, T?> map) where T : class =>
        Parse(body, data =>
        {
            if (!data.TryGetProperty("list", out var list) || list.ValueKind != JsonValueKind.Array) return Failed<ResultPage<T>>();
            var items = list.EnumerateArray().Select(map).OfType<T>().ToArray();
            return new ResolutionResult<ResultPage<T>>(true, new ResultPage<T>(items, list.GetArrayLength(), Text(data, "next")), null);
        });

    private static ResolutionResult<T> Parse<T>(ReadOnlyMemory<byte> body, Func<JsonElement, ResolutionResult<T>> read)
    {
        // A callback wrapper is dropped by keeping the outermost braces.
        var text = Encoding.UTF8.GetString(body.Span);
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        if (start < 0 || end < start) return Failed<T>();
        try
        {
            using var document = JsonDocument.Parse(text.AsMemory(start, end - start + 1));
            var root = document.RootElement;
            if (!root.TryGetProperty("code", out var code) || !code.TryGetInt32(out var value) || value != 0
                || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return Failed<T>();
            return read(data);
        }
        catch (JsonException) { return Failed<T>(); }
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            && value.ToString() is { Length: > 0 } text ? text : null;

    private static string? Id(JsonElement element, string name) =>
        Text(element, name) is { } text && AlbumRequestBuilder.IsValidId(text) ? text : null;

    private static ResolutionResult<T> Failed<T>() => new(false, default!, new ErrorInfo(Localization.UiStrings.aij()));
}
