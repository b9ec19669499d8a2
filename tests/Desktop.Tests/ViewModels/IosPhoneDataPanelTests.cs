using WeChatDecrypt.Desktop.ViewModels;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The iPhone phone-data panels: MainViewModel's refresh reads the raw-JSON exports through
/// IosPhoneDataExportService, the newest file of each domain, with every card traced to its record.
/// </summary>
public sealed class IosPhoneDataPanelTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "p6-ios-" + Guid.NewGuid().ToString("N"));
    private readonly string previousDirectory = IosPhoneDataExportService.ExportDirectory;

    public IosPhoneDataPanelTests()
    {
        Directory.CreateDirectory(root);
        IosPhoneDataExportService.ExportDirectory = root;
    }

    public void Dispose()
    {
        IosPhoneDataExportService.ExportDirectory = previousDirectory;
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void NewestExportOfADomainIsShown_WithItsRecordsProvenance()
    {
        Write("old.json", "com.apple.AddressBook", """{"id":"c1","sourceTable":"ABPerson","serialNumber":1}""", "\"contacts\":[{\"id\":\"c1\",\"name\":\"旧\"}]", DateTime.UtcNow.AddHours(-1));
        Write("new.json", "com.apple.AddressBook", """{"id":"c2","sourceTable":"ABPerson","sourceField":"First","sourceValue":"张三","serialNumber":7}""", "\"contacts\":[{\"id\":\"c2\",\"name\":\"张三\"}]", DateTime.UtcNow);
        Write("calls.json", "com.apple.CallHistory", """{"id":"k1","sourceTable":"ZCALLRECORD"}""", "\"recentCalls\":[]", DateTime.UtcNow);

        var loaded = IosPhoneDataExportService.LoadIfPresent();
        var contacts = loaded.LatestByDomain["com.apple.AddressBook"];

        Assert.NotNull(contacts);
        Assert.EndsWith("new.json", contacts.Value.FilePath);
        var record = contacts.Value.RecordById["c2"];
        Assert.Equal(("ABPerson", "First", "张三", 7L), (record.SourceTable, record.SourceField, record.SourceValueText, record.SerialNumber));
        Assert.Equal("张三", contacts.Value.Root.GetProperty("contacts")[0].GetProperty("name").GetString());
        // Every default domain is listed, a domain without an export as null.
        Assert.Null(loaded.LatestByDomain["com.apple.reminders"]);
        Assert.Equal(IosPhoneDataExportService.DefaultExports.Length, loaded.LatestByDomain.Count);
        // The merged view counts every file and every traced record.
        var merged = IosPhoneDataExportService.LoadMerged();
        Assert.Equal(3, merged.Sources.Count);
        Assert.Equal(3, merged.Envelopes.Sum(envelope => envelope.Records.Count));
    }

    [Fact]
    public void BrokenOrDomainlessFilesAreSkipped_AndAMissingFolderShowsNothing()
    {
        File.WriteAllText(Path.Combine(root, "broken.json"), "{ not json");
        File.WriteAllText(Path.Combine(root, "nodomain.json"), """{"records":[]}""");

        Assert.Empty(IosPhoneDataExportService.LoadMerged().Envelopes);

        IosPhoneDataExportService.ExportDirectory = Path.Combine(root, "missing");
        Assert.All(IosPhoneDataExportService.LoadIfPresent().LatestByDomain.Values, Assert.Null);
    }

    [Fact]
    public void VideoCardOfAnHourOrMoreShowsItsHours()
    {
        var video = new WeChatDecrypt.Desktop.Models.IosPhotoRecord { MediaType = "video", DurationSeconds = 3725.4 };

        Assert.Equal("1:02:05", new WeChatDecrypt.Desktop.Models.IosPhotoCard(video, string.Empty).DurationText);
    }

    [Fact]
    public void LiveNoteMarkedForDeletionIsBadgedAsPending_NotAsARecoveredDeletion()
    {
        var note = new WeChatDecrypt.Desktop.Models.IosNoteRecord { MarkedForDeletion = true, BodyDecoded = true };

        Assert.Equal("待删除", new WeChatDecrypt.Desktop.Models.IosNoteCard(note).StatusBadge);
    }

    private void Write(string name, string domain, string record, string payload, DateTime writtenUtc)
    {
        var path = Path.Combine(root, name);
        File.WriteAllText(path, $$"""{"domain":"{{domain}}","records":[{{record}}],{{payload}}}""");
        File.SetLastWriteTimeUtc(path, writtenUtc);
    }
}
