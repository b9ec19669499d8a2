using WeChatDecrypt.Recovery.Core.Export;
using WeChatDecrypt.Recovery.Core.Stability;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// The forensic evidence package and its checksum chain, and the scrcpy launch
/// plan. The manifest's own cross-check reads field names that are hidden text, so only the
/// checksum list is verified here.
/// </summary>
public sealed class EvidenceAndMirrorTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p3-evidence-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void EvidencePackageVerifiesUntilTheReportIsAltered()
    {
        var request = new ForensicEvidencePackageRequest
        {
            Metadata = new ForensicCaseMetadata { CaseId = "case-7", CaseTitle = "seized phone" },
            LiveRecords = [new ForensicLiveRecord { SessionId = "friend", Sender = "friend", Content = "hello", TimestampUtc = DateTime.UtcNow }],
        };

        var result = ForensicEvidencePackageExporter.Export(request, Path.Combine(root, "package"));
        var intact = ForensicEvidencePackageExporter.VerifyPackageIntegrity(result.OutputDirectory);
        File.AppendAllText(result.ReportHtmlPath, "<!-- altered -->");
        var altered = ForensicEvidencePackageExporter.VerifyPackageIntegrity(result.OutputDirectory);

        Assert.Equal(1, result.LiveCount);
        Assert.Contains("case-7", File.ReadAllText(result.ManifestJsonPath));
        Assert.True(intact.IsValid, intact.Summary);
        Assert.False(altered.IsValid);
        Assert.Equal([ForensicEvidencePackageExporter.ReportFileName], altered.MismatchedFiles);
    }

    private sealed class RecordingRunner : IScrcpyProcessRunner
    {
        public List<string> Arguments { get; } = [];

        public IDisposable Start(string executablePath, IReadOnlyList<string> arguments)
        {
            Arguments.AddRange(arguments);
            return new MemoryStream();
        }
    }

    [Fact]
    public void ScrcpyStartsTheBundledToolWithThePlannedArgumentsAndRefusesBadInput()
    {
        File.WriteAllText(Path.Combine(root, OperatingSystem.IsWindows() ? "scrcpy.exe" : "scrcpy"), "");
        var runner = new RecordingRunner();
        var launcher = new ScrcpyMirrorLauncher(root, runner);

        var started = launcher.Start(new ScrcpyMirrorOptions("R58M123", "Guide", 1024));
        using (started.Session) { }

        Assert.Equal("scrcpy-started", started.ReasonCode);
        Assert.Equal(["-s", "R58M123", "--window-title", "Guide", "--max-size", "1024", "--no-audio", "--no-control"], runner.Arguments);
        Assert.Equal("scrcpy-device-serial-invalid", launcher.Start(new ScrcpyMirrorOptions("a b;rm")).ReasonCode);
        Assert.Equal("scrcpy-tool-unavailable", new ScrcpyMirrorLauncher(Path.Combine(root, "none"), runner).Start(new ScrcpyMirrorOptions("R58M123")).ReasonCode);
    }
}
