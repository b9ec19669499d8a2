using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Models;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>
/// Two cached copies of one owner's chats (PC and iPhone) are compared, linked
/// into one logical account by the user's choice and kept in the registry.
/// </summary>
public sealed class AccountMergeTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p5-merge-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, recursive: true);
    }

    private MergeWorkflowSource Source(string id, MemberChannel channel)
    {
        var cache = Path.Combine(root, id + ".db");
        using var connection = new SqliteConnection($"Data Source={cache};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE messages (Username TEXT, ServerId INTEGER);";
        for (int serverId = 1; serverId <= 30; serverId++)
            command.CommandText += $"INSERT INTO messages VALUES ('wxid_friend', {serverId * 7919});";
        command.ExecuteNonQuery();
        return new MergeWorkflowSource(id, channel, OwnerIdentity.Verified(OwnerNamespace.Username, "wxid_me", "test"), cache);
    }

    [Fact]
    public async Task LinkJoinsTwoSourcesIntoOneLogicalAccount_AndEverySourceMustBeGiven()
    {
        MergeWorkflowSource[] sources = [Source("pc", MemberChannel.Pc4x), Source("ios", MemberChannel.IosBackup)];
        var workflow = new AccountMergeWorkflow(Path.Combine(root, "logical.json"), Path.Combine(root, "accounts"));

        var detected = await workflow.DetectAsync(sources);
        Assert.Single(detected.Proposal.Pairs);

        var linked = await workflow.ResolveAsync(sources, "pc", "ios", MergeUserChoice.Link);
        var account = Assert.Single(linked.Snapshot.LogicalAccounts);
        Assert.Equal(["ios", "pc"], account.Members.Select(member => member.SourceId).Order());

        // The registry now holds both; leaving one out is refused rather than dropping a member.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.DetectAsync([sources[0]]));
        await Assert.ThrowsAsync<ArgumentException>(() => workflow.ResolveAsync(sources, "pc", "pc", MergeUserChoice.Link));
    }

    [Fact]
    public async Task MergedViewReadIsRefusedWhenTheLinkedSourceSetChanged()
    {
        // The merged view reads the logical account with the sources it expects, in the
        // registry's member order; another primary or set fails before any cache is read.
        MergeWorkflowSource[] sources = [Source("pc", MemberChannel.Pc4x), Source("ios", MemberChannel.IosBackup)];
        var workflow = new AccountMergeWorkflow(Path.Combine(root, "logical.json"), Path.Combine(root, "accounts"));
        await workflow.DetectAsync(sources);
        var account = Assert.Single((await workflow.ResolveAsync(sources, "pc", "ios", MergeUserChoice.Link)).Snapshot.LogicalAccounts);
        var members = account.Members.Select(member => member.SourceId).ToArray();

        var otherPrimary = new LogicalAccountReadStore(workflow, sources, account.LogicalId, members[1], members);
        await Assert.ThrowsAsync<InvalidOperationException>(() => otherPrimary.LoadAsync());
        var otherSet = new LogicalAccountReadStore(workflow, sources, account.LogicalId, members[0], [members[0]]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => otherSet.LoadAsync());
    }

    [Fact]
    public async Task MergedContactListKeepsAFriendWhoseProfileHasNoWxid()
    {
        MergeWorkflowSource[] sources = [Source("pc", MemberChannel.Pc4x), Source("ios", MemberChannel.IosBackup)];
        var workflow = new AccountMergeWorkflow(Path.Combine(root, "logical.json"), Path.Combine(root, "accounts"));
        await workflow.DetectAsync(sources);
        var account = Assert.Single((await workflow.ResolveAsync(sources, "pc", "ios", MergeUserChoice.Link)).Snapshot.LogicalAccounts);
        foreach (var source in sources)
        {
            using var connection = new SqliteConnection($"Data Source={source.CachePath};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "DROP TABLE messages;" +
                "CREATE TABLE messages (local_id INTEGER, username TEXT, server_id INTEGER, create_time INTEGER, type INTEGER, is_sender INTEGER, message_content_raw TEXT, message_content TEXT, compress_content BLOB, source_database_role TEXT, source_database_path TEXT, table_name TEXT, source_local_id INTEGER, file_path TEXT, thumb_path TEXT, resource_id TEXT, detail_blob BLOB);" +
                "CREATE TABLE galaxy_friend_profile_v1 (account_wxid TEXT, username TEXT, m_nsUsrName TEXT, m_nsFullPY TEXT, m_nsReMark TEXT, m_nsAliasName TEXT, m_uiType INTEGER, m_uiFriendScene INTEGER, m_uiDelFlagv2 INTEGER, m_uiVerifyFlag INTEGER, m_uiBizFlag INTEGER, m_uiContactSource INTEGER);" +
                "CREATE TABLE galaxy_identity_v1 (account_wxid TEXT, wxid TEXT, username TEXT);" +
                "CREATE TABLE galaxy_chat_header_v1 (account_wxid TEXT, wxid TEXT, entity_id INTEGER, local_last_read_time INTEGER);" +
                "CREATE TABLE galaxy_chat_item_v1 (account_wxid TEXT, wxid TEXT, entity_id INTEGER, local_id INTEGER, created_time INTEGER, item_name TEXT, name TEXT, nickname TEXT, remark TEXT);" +
                "CREATE TABLE Contact (UsrName TEXT, NickName TEXT, Remark TEXT, Alias TEXT, Type INTEGER, ContactFlag INTEGER, DeleteFlag INTEGER, VerifyFlag INTEGER);";
            if (source.SourceId == "pc")
                command.CommandText +=
                    "INSERT INTO galaxy_friend_profile_v1 VALUES ('wxid_me', 'wxid_friend', NULL, '', 'Best friend', NULL, 3, 0, 0, 0, 0, 0);" +
                    "INSERT INTO galaxy_identity_v1 VALUES ('wxid_me', 'wxid_friend_id', 'wxid_friend');" +
                    "INSERT INTO Contact VALUES ('wxid_friend', 'Friend', '', '', 3, 0, 0, 0);";
            command.ExecuteNonQuery();
        }

        // The profile row has no m_nsUsrName, so it is found by its username and still names the contact.
        var snapshot = await new LogicalAccountReadStore(workflow, sources, account.LogicalId).LoadAsync();

        var friend = Assert.Single(snapshot.Sessions);
        Assert.Equal(("wxid_friend", "Best friend"), (friend.Username, friend.DisplayName));
        // A whole session reads every copy under query_only too.
        Assert.Empty((await workflow.ReadSessionAsync(sources, account.LogicalId, "wxid_friend")).Messages);
    }

    [Fact]
    public async Task MergedViewReadsChatroomMemberNamesAndAvatarsFromTheCopiesThatHoldThem()
    {
        MergeWorkflowSource[] sources = [Source("pc", MemberChannel.Pc4x), Source("ios", MemberChannel.IosBackup)];
        var avatar = Path.Combine(root, "friend.jpg");
        File.WriteAllBytes(avatar, [1]);
        using (var connection = new SqliteConnection($"Data Source={sources[1].CachePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE chatroom_members (chatroom_wxid TEXT, member_wxid TEXT, display_name TEXT, nick_name TEXT);" +
                "INSERT INTO chatroom_members VALUES ('room@chatroom', 'wxid_friend', 'Group alias', 'Nick');" +
                "CREATE TABLE avatar_images (username TEXT, path TEXT);" +
                "INSERT INTO avatar_images VALUES ('wxid_friend', $avatar);";
            command.Parameters.AddWithValue("$avatar", avatar);
            command.ExecuteNonQuery();
        }
        var workflow = new AccountMergeWorkflow(Path.Combine(root, "logical.json"), Path.Combine(root, "accounts"));
        await workflow.DetectAsync(sources);
        var account = Assert.Single((await workflow.ResolveAsync(sources, "pc", "ios", MergeUserChoice.Link)).Snapshot.LogicalAccounts);

        // A merged row, as the load gives it, has no source filter and reads every copy.
        var presentation = await new LogicalAccountReadStore(workflow, sources, account.LogicalId)
            .ReadPresentationAsync(new SessionInfo { Username = "room@chatroom", LogicalSourceFilter = null! }, ["wxid_friend"]);

        Assert.Equal(avatar, presentation.Avatars["wxid_friend"]);
        var member = presentation.Members["wxid_friend"];
        Assert.Equal(("Group alias", null, "Nick"), (member.GroupAlias, member.Remark, member.NickName));
    }
}
