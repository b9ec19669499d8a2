using System.IO.Compression;
using System.Text;
using WeChatDecrypt.Recovery.Core.Repair;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class FileRepairTests
{
    [Fact]
    public async Task RepairBatch_RebuildsZipWhoseCentralDirectoryIsCutOff()
    {
        using var folder = new TestFolder();
        var damaged = folder.PathOf("photos.zip");
        using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { ("a.txt", "first entry"), ("b/c.txt", "second entry") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(text);
            }
        }

        var bytes = File.ReadAllBytes(damaged);
        var central = bytes.AsSpan().IndexOf("PK\u0001\u0002"u8);
        File.WriteAllBytes(damaged, bytes[..central]);

        var reports = await FileRepairOrchestrator.RepairBatchAsync([damaged], folder.PathOf("out"), new FileRepairOptions(null, true));

        var report = Assert.Single(reports);
        Assert.Equal(RepairStatus.Repaired, report.Status);
        Assert.Equal(RepairFileKind.Zip, report.Kind);
        using var repaired = ZipFile.OpenRead(report.OutputPath!);
        using var reader = new StreamReader(repaired.GetEntry("b/c.txt")!.Open());
        Assert.Equal("second entry", reader.ReadToEnd());
        Assert.Equal(2, repaired.Entries.Count);
        Assert.Equal(central, new FileInfo(damaged).Length);
    }

    [Fact]
    public async Task RepairBatch_SkipsUnknownKindsAndReportsCancelledFiles()
    {
        using var folder = new TestFolder();
        var note = folder.PathOf("note.txt");
        File.WriteAllText(note, "plain text");

        var skipped = await FileRepairOrchestrator.RepairBatchAsync([note], folder.Root, new FileRepairOptions(null, true));
        var cancelled = await FileRepairOrchestrator.RepairBatchAsync([note], folder.Root, new FileRepairOptions(null, true), null, new CancellationToken(true));

        Assert.Equal(RepairStatus.Skipped, Assert.Single(skipped).Status);
        Assert.Null(skipped[0].OutputPath);
        Assert.Equal(RepairStatus.Cancelled, Assert.Single(cancelled).Status);
        Assert.Equal("plain text", File.ReadAllText(note));
    }
}
