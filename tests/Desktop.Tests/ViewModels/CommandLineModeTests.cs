using System.Net;
using System.Security.Cryptography;
using System.Text;
using Acceptance;
using App.DiskPhotos;
using App.Records;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The command-line verbs that App.OnStartup hands to before any window opens: the
/// report read-back verb and the QZone window verb, each through the classes App builds for it;
/// then the QZone step runner's refusals that the window verb rests on. (The runtime probe
/// stops at its hidden result-file extension before it runs.)
/// </summary>
public sealed class CommandLineModeTests
{
    /// <summary>An installation key held in memory, as the key store derives its tags.</summary>
    private sealed class MemoryKey : IPathResolver
    {
        private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

        public string ComputeTag(string path, string secret, int version) =>
            Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(path + "\n" + secret)).AsSpan(0, version));

        public string ComputeProbeTag(Guid probeId, string path, string secret, int version) => ComputeTag(probeId + path, secret, version);

        public bool VerifyTag(string path, string secret, string tag) => ComputeTag(path, secret, tag.Length / 2) == tag;
    }

    /// <summary>Hands out one loader that answers with the given report, and records its disposal.</summary>
    private sealed class OneLoader(ResolutionResult<RecoveryReport> answer) : IPlanBuilder, IAsyncReportLoader
    {
        internal RecoverySession? Asked;
        internal bool Disposed;

        public IAsyncReportLoader BuildPlan(RecoverySession descriptor) => this;

        public Task<ResolutionResult<RecoveryReport>> FetchReport(RecoverySession descriptor, CancellationToken cancellationToken)
        {
            Asked = descriptor;
            return Task.FromResult(answer);
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>A delivery gate that stays closed, and a report store that counts what it is sent.</summary>
    private sealed class Gate : IAccountSource, IEnvelopeSender
    {
        internal int Asked, Reports;

        public Task<ResolutionResult<DeliveryLease2>> GetAccounts()
        {
            Asked++;
            return Task.FromResult(new ResolutionResult<DeliveryLease2>(false, null!, new ErrorInfo("refused")));
        }

        public Task<ResolutionResult<LoginState>> GetAccountsFor(DeliveryLease2 lease) => throw new InvalidOperationException();

        public Task<ResolutionResult<string>> Send(DocumentVersion version, BatchRequest request, CancellationToken cancellationToken)
        {
            Reports++;
            return Task.FromResult(new ResolutionResult<string>(true, "report.json", null));
        }
    }

    private static BinaryIdentity ThisBinary()
    {
        string path = typeof(CommandLineModeTests).Assembly.Location;
        byte[] bytes = File.ReadAllBytes(path);
        Assert.True(BinaryIdentity.TryParse(path, bytes.Length.ToString(), Convert.ToHexStringLower(SHA256.HashData(bytes)), out BinaryIdentity? identity));
        return identity!;
    }

    [Fact]
    public async Task ReadBackVerb_FindsTheReportPublishedForTheRunOnly()
    {
        MemoryKey key = new();
        string run = Random.Shared.NextInt64(1, long.MaxValue).ToString();
        string runFolder = Path.Combine(MediaResolving.CacheKeyBuilder.DataDirectory(), Auth.Keys.QzonePhotoReportContract.RootDirectoryName, "run-" + key.ComputeTag(Auth.Keys.AliasPurpose.Generation, run, 16));
        try
        {
            var publisher = new Auth.Keys.PhotoReportPublisher(MediaResolving.CacheKeyBuilder.DataDirectory(), key, TimeProvider.System);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var step = new BatchRequest(ExportResultKind.Zero, null, FlushKind.Zero, "album-1", true, StageKind.Zero, Array.Empty<PageLayout>(), StepState.Zero, null);
            Assert.True((await publisher.Send(new DocumentVersion(Guid.NewGuid(), run, now, now), step, CancellationToken.None)).IsSuccess);

            var verb = new QzoneReadBackVerb(key, ThisBinary());
            Assert.Equal(0, await verb.RunAsync(run, CancellationToken.None));
            // Another run, or the same run under another installation's key, has no report.
            Assert.Equal(1, await verb.RunAsync(run + "0", CancellationToken.None));
            Assert.Equal(1, await new QzoneReadBackVerb(new MemoryKey(), ThisBinary()).RunAsync(run, CancellationToken.None));
        }
        finally
        {
            if (Directory.Exists(runFolder)) Directory.Delete(runFolder, true);
            string reports = Path.GetDirectoryName(runFolder)!;
            if (Directory.Exists(reports) && !Directory.EnumerateFileSystemEntries(reports).Any()) Directory.Delete(reports);
        }
    }

    [Fact]
    public async Task WindowVerb_AnswersWithTheWindowsReportAndRefusesABadRequest()
    {
        var verb = new Sources.QzoneWindowVerb(new MemoryKey(), ThisBinary());
        Guid request = Guid.NewGuid();
        var window = new OneLoader(new ResolutionResult<RecoveryReport>(true, new RecoveryReport("report.json"), null));
        Assert.Equal(0, await verb.RunAsync(request.ToString(), new LauncherReportFetcher(window), CancellationToken.None));
        Assert.Equal(request, window.Asked!.RequestId);
        Assert.True(window.Disposed);

        var closed = new OneLoader(new ResolutionResult<RecoveryReport>(false, null!, new ErrorInfo("closed")));
        Assert.Equal(1, await verb.RunAsync(request.ToString(), new LauncherReportFetcher(closed), CancellationToken.None));
        Assert.True(closed.Disposed);

        var untouched = new OneLoader(new ResolutionResult<RecoveryReport>(true, new RecoveryReport("x"), null));
        Assert.Equal(2, await verb.RunAsync("not-a-request", new LauncherReportFetcher(untouched), CancellationToken.None));
        Assert.Null(untouched.Asked);
    }

    [Fact]
    public async Task StepRunner_RefusesUnlistedPhotosAndAClosedGateBeforeAnyRequest()
    {
        var account = new Priority("10001", Guid.NewGuid());
        using TokenSession session = TokenSession.Create(new CookieLease(account.ServerAccountId, new CookieHolder("t", new CookieContainer(), "h")), account.SiteAccountId, TimeProvider.System);
        await using var client = new PhotoRequestClient(session, new HttpWriterFactory(), new RetryExecutor(TimeProvider.System, null), TimeProvider.System);
        var state = new ListedPhotos();
        var gate = new Gate();
        var runner = new PhotoRestoreStepRunner(session, client, state, gate, gate, TimeProvider.System);
        var section = new Section(account, [new LabelPair("p1", "a1")], new PageLink(FlushKind.Zero, "a2", null!));

        // A photo the album query never listed is refused without asking the gate.
        BatchRequest unlisted = await runner.RunStep(section, CancellationToken.None);
        Assert.Equal(ExportResultKind.Two, unlisted.GetConnection());
        Assert.Equal(Auth.Keys.QzonePhotoRecoveryReasonCode.InvalidInput, unlisted.GetName());
        Assert.Equal(0, gate.Asked);

        // Once listed, the closed delivery gate stops the step: nothing restored, no report.
        state.Remember([new AlbumTrack("p1", "a1", [])]);
        BatchRequest refused = await runner.RunStep(section, CancellationToken.None);
        Assert.Equal(ExportResultKind.Two, refused.GetConnection());
        Assert.False(refused.GetIsEnabled());
        Assert.Equal(1, gate.Asked);
        Assert.Equal(0, gate.Reports);
    }
}
