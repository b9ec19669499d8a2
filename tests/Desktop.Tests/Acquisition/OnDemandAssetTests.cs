using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Packaging;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class OnDemandAssetTests
{
    /// <summary>Serves one byte array at every address on this machine until disposed.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public LocalServer(byte[] body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = await listener.GetContextAsync();
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                        context.Response.Close();
                    }
                    catch (Exception) when (!listener.IsListening) { return; }
                }
            });
        }

        public string Url { get; }

        public void Dispose() => listener.Close();
    }

    private static OnDemandAssetDescriptor Asset(string url, string sha256) =>
        new("whisper-base", "Whisper base", OnDemandAssetCategory.Model, "models", "ggml-base.bin", url + "ggml-base.bin", sha256, 1024, 1024 * 1024, "MIT", "P2_TEST_UNSET_OVERRIDE");

    [Fact]
    public async Task Manager_DownloadsVerifiesAndThenReusesTheAsset()
    {
        using var folder = new TestFolder();
        var body = RandomNumberGenerator.GetBytes(4096);
        using var server = new LocalServer(body);
        using var fetcher = new HttpAssetStreamFetcher();
        var manager = new OnDemandAssetManager(allowLoopbackHttp: true);
        var asset = Asset(server.Url, Convert.ToHexString(SHA256.HashData(body)));

        var first = await manager.EnsureDownloadedAsync(asset, folder.Root, fetcher);
        var second = await manager.EnsureDownloadedAsync(asset, folder.Root, fetcher);

        Assert.Equal(AssetDownloadStatus.Downloaded, first.Status);
        Assert.Equal(body, File.ReadAllBytes(first.LocalPath!));
        Assert.Equal(AssetDownloadStatus.AlreadyValid, second.Status);
    }

    [Fact]
    public async Task Manager_RejectsAChecksumMismatchAndAnInsecureAddress()
    {
        using var folder = new TestFolder();
        using var server = new LocalServer(new byte[100]);
        using var fetcher = new HttpAssetStreamFetcher();
        var asset = Asset(server.Url, new string('0', 64));

        var mismatch = await new OnDemandAssetManager(allowLoopbackHttp: true).EnsureDownloadedAsync(asset, folder.Root, fetcher);
        var insecure = await new OnDemandAssetManager().EnsureDownloadedAsync(asset, folder.Root, fetcher);

        Assert.Equal(AssetDownloadStatus.ChecksumMismatch, mismatch.Status);
        Assert.Empty(Directory.GetFiles(folder.Root, "*", SearchOption.AllDirectories));
        Assert.Equal(AssetDownloadStatus.InvalidDescriptor, insecure.Status);
    }

    [Fact]
    public async Task ToolBundleInstaller_FlattensTheBundleAndRefusesEscapingEntries()
    {
        using var folder = new TestFolder();
        var tool = new BundledToolDescriptor("zstd", "decompress", "zstd.exe", false, "ZSTD_PATH", []);
        var good = folder.PathOf("good.zip");
        var bad = folder.PathOf("bad.zip");
        using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("zstd-1.5/zstd.exe").Open()))
            writer.Write("MZ");
        using (var zip = ZipFile.Open(bad, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../zstd.exe").Open()))
            writer.Write("MZ");

        var installer = new ToolBundleInstaller();
        var installed = await installer.InstallFromZipAsync(good, tool, folder.PathOf("tools"));
        var refused = await installer.InstallFromZipAsync(bad, tool with { Id = "zstd2" }, folder.PathOf("tools"));

        Assert.True(installed.Succeeded, installed.Message);
        Assert.True(File.Exists(folder.PathOf("tools/zstd/zstd.exe")));
        Assert.False(refused.Succeeded);
        Assert.False(Directory.Exists(folder.PathOf("tools/zstd2")));
    }
}
