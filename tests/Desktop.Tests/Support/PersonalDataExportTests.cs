using Records;
using WeChatDecrypt.Recovery.Core.PersonalData;
using Xunit;

namespace Desktop.Tests.Support;

/// <summary>
/// The wizard's export of recovered personal data writes one CSV a table and a summary
/// into a new folder, and never replaces what an existing folder already holds.
/// </summary>
public sealed class PersonalDataExportTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p4-pim-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task Export_WritesEveryTable_AndRefusesToOverwriteAnEarlierExport()
    {
        var data = new PersonalDataRecoveryReport("harmony",
            [new PersonalContactItem("Zhang, San", "13800000000", ["13800000000", "010-1234"], [], false, "contacts.db")],
            [new PersonalSmsItem("10086", "say \"hi\"", 1700000000000, 1, true, "freeblock")],
            [], false, null, []);
        var harmony = new HarmonyExtendedDataReport(
            [new HarmonyNote(1, null, "t", "body", 1, 2, false)], [], [], [], [], [], [], [], [], []);
        var target = Path.Combine(root, "export");

        await PersonalDataExporter.ExportAsync(target, data, harmony, CancellationToken.None);

        Assert.Equal(12, Directory.GetFiles(target).Length);
        var contacts = File.ReadAllLines(Path.Combine(target, "contacts.csv"));
        Assert.Equal("\"Zhang, San\",\"13800000000\",\"13800000000", contacts[1]);
        Assert.Contains("\"say \"\"hi\"\"\",\"1700000000000\",\"1\",\"True\"", File.ReadAllText(Path.Combine(target, "sms.csv")));
        Assert.Contains("\"NoteCount\": 1", File.ReadAllText(Path.Combine(target, "summary.json")));

        // A second export into the same folder fails on the first name it would replace, and takes back what it moved.
        File.WriteAllText(Path.Combine(target, "contacts.csv"), "mine");
        File.Delete(Path.Combine(target, "call_history.csv"));
        await Assert.ThrowsAsync<IOException>(() => PersonalDataExporter.ExportAsync(target, data, harmony, CancellationToken.None));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "contacts.csv")));
        Assert.False(File.Exists(Path.Combine(target, "call_history.csv")));
        Assert.Single(Directory.GetDirectories(root));
    }
}
