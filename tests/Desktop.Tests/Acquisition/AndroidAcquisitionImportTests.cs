using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Acquisition;

/// <summary>An Android acquisition's extraction report gives each pulled file its device mtime.</summary>
public sealed class AndroidAcquisitionImportTests
{
    [Fact]
    public void ReportMtimeLineMapsThroughTheDirectoryTableToTheLocalFile()
    {
        using var folder = new TestFolder();
        string report = folder.PathOf("extraction_report.txt");
        File.WriteAllLines(report,
        [
            "## Directories",
            "| /storage/emulated/0/DCIM/Camera/ | sdcard |",
            "## adb-pull log",
            "/storage/emulated/0/DCIM/Camera/a b.jpg | mtime=2024-01-02 03:04:05 | epoch=1704164645",
        ]);

        var mtimes = AndroidAcquisitionImportService.ParseReportMtimes(report);

        var mtime = Assert.Single(mtimes);
        Assert.Equal((@"sdcard\Camera\a b.jpg", 1704164645L), (mtime.Key, mtime.Value));
    }
}
