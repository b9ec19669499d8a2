using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The unified search documents built from the account's messages, contacts and favourites, stored and searched.</summary>
public sealed class SearchIndexTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-search-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task Rebuild_StoresBuiltDocumentsOfEachDomain_AndSearchFindsThem()
    {
        var messages = new[]
        {
            new MessageInfo { Username = "wxid_peer", Content = "hello harbour", SourceDatabasePath = "message/message_0.db", SourceTable = "Msg_1", SourceLocalId = 7, CreateTime = 1 },
            new MessageInfo { Username = "wxid_peer", Content = "hello harbour", SourceDatabasePath = "message/message_0.db", SourceTable = "Msg_1", SourceLocalId = 7, CreateTime = 1 },
            new MessageInfo { Username = "wxid_peer", Content = "no source" },
        };
        var contacts = new[] { new ContactInfo { Username = "wxid_peer", NickName = "Peer Lighthouse 张三" }, new ContactInfo { Username = "" } };
        var favorites = new FavoriteImportResult { RawFavoriteRows = 1 };
        favorites.AddFavorite(new FavoriteRecord { LocalId = 3, Title = "saved recipe", SourceDatabasePath = "favorite/favorite.db", SourceTable = "FavItemTab", SourceRowId = 3 });

        var built = CanonicalSearchDocumentBuilder.Build(messages, contacts, favorites);

        Assert.Contains(built.Rejections, rejection => rejection.Reason == CanonicalSearchDocumentBuilder.MessageSourceIdentityMissing && rejection.InputKind == "parse_failed");
        Assert.Contains(built.Rejections, rejection => rejection.Reason == CanonicalSearchDocumentBuilder.ContactUsernameMissing);
        var store = new UnifiedSearchStore(Path.Combine(root, "unified-search.db"));
        var rebuilt = await store.RebuildAsync("wxid_me", built.Documents);
        Assert.Equal((3, 3L), (rebuilt.AddedCount, rebuilt.DocumentCount));

        var message = Assert.Single(await store.SearchAsync("wxid_me", "harbour"));
        Assert.Equal((UnifiedSearchDomain.Message, "message:message/message_0.db:Msg_1:7"), (message.Domain, message.CanonicalKey));
        Assert.Equal(UnifiedSearchDomain.Contact, Assert.Single(await store.SearchAsync("wxid_me", "lighthouse", UnifiedSearchDomain.Contact)).Domain);
        // A two-character CJK name is indexed as its own fragment and found by it.
        Assert.Equal(UnifiedSearchDomain.Contact, Assert.Single(await store.SearchAsync("wxid_me", "张三")).Domain);
        Assert.Equal(3L, Assert.Single(await store.SearchAsync("wxid_me", "recipe")).FavoriteLocalId);
    }
}
