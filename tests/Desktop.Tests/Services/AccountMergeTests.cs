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
