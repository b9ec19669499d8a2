using System.Net;
using Acceptance;
using Xunit;
using UiStrings = Localization.UiStrings;

namespace Desktop.Tests.Support;

/// <summary>
/// The QZone photo client. Its request addresses are hidden strings, so no request
/// is built here; these are the client's own rules before anything is sent: counts, ids, the
/// photo batch and a disposed client.
/// </summary>
public sealed class PhotoRequestClientTests
{
    private sealed class Writer : IBatchWriter, IWriterFactory
    {
        internal int Writes;
        internal bool Disposed;
        public IBatchWriter CreateWriter(TokenSession session) => this;
        public Task<ResolutionResult<HttpOutcome>> Write(Priority priority, QzoneCommandPlan payload, CancellationToken cancellationToken)
        {
            Writes++;
            throw new InvalidOperationException();
        }
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    [Fact]
    public async Task Client_RefusesBadRequestsWithoutSendingAndStopsOnceDisposed()
    {
        var site = Guid.NewGuid();
        using var session = TokenSession.Create(new CookieLease("10001", new CookieHolder("token", new CookieContainer(), "hash")), site, TimeProvider.System);
        var host = session.Redeem("analysis-key".AsSpan()).Value;
        var writer = new Writer();
        var client = new PhotoRequestClient(session, writer, new RetryExecutor(TimeProvider.System, null), TimeProvider.System);

        Assert.Equal(UiStrings.afG(), (await client.GetPageByNumberAsync(host, -1, default)).Error?.Code);
        Assert.Equal(UiStrings.fp(), (await client.GetPhotoPageAsync(host, 2001, default)).Error?.Code);
        Assert.Equal(UiStrings.afG(), (await client.GetAlbumAsync(host, new string('a', 31), default)).Error?.Code);
        Assert.Equal(UiStrings.afG(), (await client.GetPhotosAsync(host, "album", "source", ["p1", "p1"], default)).Error?.Code);
        Assert.Equal(UiStrings.fp(), (await client.GetPhotosAsync(host, "album", "source", [.. Enumerable.Range(0, 21).Select(i => "p" + i)], default)).Error?.Code);
        Assert.Equal(0, writer.Writes);

        await client.DisposeAsync();
        Assert.True(writer.Disposed);
        var late = await client.GetPageByNumberAsync(host, 1, default);
        Assert.False(late.IsSuccess);
        Assert.Equal(UiStrings.aij(), late.Error?.Code);
    }
}
