using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.P5;

/// <summary>Job 53: the unified search documents built from the account's messages and contacts.</summary>
public sealed class SearchIndexTests
{
    [Fact]
    public void Build_KeysMessagesBySource_AndRejectsRowsWithoutOne()
    {
        var messages = new[]
        {
            new MessageInfo { Username = "wxid_peer", Content = "hello", SourceDatabasePath = "message/message_0.db", SourceTable = "Msg_1", SourceLocalId = 7, CreateTime = 1 },
            new MessageInfo { Username = "wxid_peer", Content = "hello", SourceDatabasePath = "message/message_0.db", SourceTable = "Msg_1", SourceLocalId = 7, CreateTime = 1 },
            new MessageInfo { Username = "wxid_peer", Content = "no source" },
        };
        var contacts = new[] { new ContactInfo { Username = "wxid_peer", NickName = "Peer" }, new ContactInfo { Username = "" } };

        var built = CanonicalSearchDocumentBuilder.Build(messages, contacts);

        var message = Assert.Single(built.Documents, document => document.Domain == UnifiedSearchDomain.Message);
        Assert.Equal("message:message/message_0.db:Msg_1:7", message.CanonicalKey);
        Assert.Single(built.Documents, document => document.Domain == UnifiedSearchDomain.Contact);
        Assert.Contains(built.Rejections, rejection => rejection.Reason == CanonicalSearchDocumentBuilder.MessageSourceIdentityMissing && rejection.InputKind == "parse_failed");
        Assert.Contains(built.Rejections, rejection => rejection.Reason == CanonicalSearchDocumentBuilder.ContactUsernameMissing);
    }
}
