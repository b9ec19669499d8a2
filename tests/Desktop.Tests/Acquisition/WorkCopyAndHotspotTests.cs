using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Acquisition;
using WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class WorkCopyAndHotspotTests
{
    [Fact]
    public async Task WorkCopy_CopiesFilesAndSnapshotsDatabasesWithMatchingHashes()
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(folder.PathOf("evidence/db"));
        File.WriteAllText(folder.PathOf("evidence/notes.txt"), "seized phone");
        using (var connection = new SqliteConnection($"Data Source={folder.PathOf("evidence/db/msg.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE message(id INTEGER PRIMARY KEY, body TEXT); INSERT INTO message(body) VALUES ('hello');";
            command.ExecuteNonQuery();
        }

        var manifest = await new WorkCopyImporter().ImportDirectoryAsync(folder.PathOf("evidence"), folder.PathOf("work"));

        Assert.True(manifest.AllVerified);
        Assert.Contains(manifest.Items, item => item.SnapshotKind == "database" && File.Exists(item.WorkCopyPath));
        Assert.Contains(manifest.Items, item => item.SourcePath.EndsWith("notes.txt") && item.SourceSha256 == item.WorkCopySha256);
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new WorkCopyImporter().ImportDirectoryAsync(folder.PathOf("missing"), folder.PathOf("work")));
    }

    /// <summary>Records the host calls; the firewall step can be made to fail.</summary>
    private sealed class RecordingBridge(bool firewallWorks) : IHotspotHostBridge
    {
        public List<string> Calls { get; } = [];

        public string? GatewayIpHint => "192.168.137.1";

        private Task<HotspotBridgeResult> Record(string call, bool ok = true, string? gateway = null)
        {
            Calls.Add(call);
            return Task.FromResult(new HotspotBridgeResult(ok, call, gateway));
        }

        public Task<HotspotBridgeResult> EnsureFirewallRuleAsync(int port, CancellationToken cancellationToken) => Record("firewall+", firewallWorks);

        public Task<HotspotBridgeResult> RemoveFirewallRuleAsync(int port, CancellationToken cancellationToken) => Record("firewall-");

        public Task<HotspotBridgeResult> StartTetheringAsync(HotspotCredentials credentials, CancellationToken cancellationToken) => Record("tether+");

        public Task<HotspotBridgeResult> StopTetheringAsync(CancellationToken cancellationToken) => Record("tether-");

        public Task<HotspotBridgeResult> TryGetHotspotGatewayIpAsync(CancellationToken cancellationToken) => Record("gateway", true, "192.168.137.1");
    }

    [Fact]
    public async Task Hotspot_StartsWithAWifiQrAndRollsBackWhenTheFirewallFails()
    {
        var bridge = new RecordingBridge(firewallWorks: true);
        await using var session = new HotspotSessionManager(bridge);
        var started = await session.StartAsync(HotspotVendorQrMode.StandardWifi);
        var qr = QrCodeMatrixGenerator.Generate(started.QrPayload!);

        var failingBridge = new RecordingBridge(firewallWorks: false);
        await using var failing = new HotspotSessionManager(failingBridge);
        var refused = await failing.StartAsync(HotspotVendorQrMode.StandardWifi);

        Assert.True(started.Succeeded);
        Assert.Equal(HotspotSessionState.Active, session.State);
        Assert.StartsWith("WIFI:T:WPA;S:" + started.Credentials!.Ssid + ";P:", started.QrPayload);
        Assert.True(qr.Size > 0);
        Assert.False(refused.Succeeded);
        Assert.Equal(HotspotSessionState.Failed, failing.State);
        Assert.DoesNotContain("tether+", failingBridge.Calls);
        Assert.Contains("firewall-", failingBridge.Calls);
    }
}
