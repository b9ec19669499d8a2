using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>
/// The iPhone panel's CSV exports (behind the delivery gate in the program; the header
/// lines are hidden text): one row a record, every cell quoted, and a cancelled export leaves no file.
/// </summary>
public sealed class IosPhoneCsvExportTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-ioscsv-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task Contacts_AreWrittenOneQuotedRowEach_AndACancelledExportLeavesNothing()
    {
        var contacts = new[]
        {
            new IosContactRecord { FirstName = "San", LastName = "Zhang", Organization = "A \"B\" Co", Phones = ["138", "139"] },
        };
        var path = Path.Combine(folder, "contacts.csv");

        Assert.Equal(1, await IosPhoneDataCsvExport.ExportContactsAsync(path, contacts));

        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"San\",\"\",\"\",\"A \"\"B\"\" Co\",\"\",\"\",\"138;139\",\"\",\"\",\"\",\"\"", lines[1]);

        var cancelled = Path.Combine(folder, "cancelled.csv");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => IosPhoneDataCsvExport.ExportContactsAsync(cancelled, contacts, new CancellationToken(true)));
        Assert.Equal([path], Directory.GetFiles(folder));
    }
}
