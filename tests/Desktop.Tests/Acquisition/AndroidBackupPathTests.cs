using AndroidBackupCrypto;
using Backup;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class AndroidBackupPathTests
{
    private static PayloadRecord File(long offset, string path) =>
        new(offset, System.Text.Encoding.UTF8.GetBytes(path), PayloadKind.File, DecodeState.Ustar, 5);

    [Fact]
    public void Extractor_MapsWeChatEntriesEscapesWindowsNamesAndRefusesRepeatsAndEscapes()
    {
        using var folder = new TestFolder();
        var extractor = new BackupEntryExtractor(folder.Root, new BudgetLedger(null));

        var mapped = extractor.Extract(File(0, "apps/com.tencent.mm/r/con.txt"));
        var other = extractor.Extract(File(512, "apps/com.android.phone/f/calls.db"));
        var repeat = Assert.Throws<BudgetException>(() => extractor.Extract(File(1024, "apps/com.tencent.mm/r/con.txt")));
        var escape = Assert.Throws<BudgetException>(() => extractor.Extract(File(1536, "apps/com.tencent.mm/../../evil")));
        var database = extractor.Extract(File(2048, "apps/com.tencent.mm/db/EnMicroMsg.db"));

        Assert.True(mapped.IsMaterialized);
        Assert.Equal("apps/com.tencent.mm/r/%63on.txt", mapped.MaterializedRelativePath);
        Assert.Contains(mapped.Diagnostics, diagnostic => diagnostic.Code == AndroidBackupDiagnosticCode.WindowsNameEscaped);
        Assert.False(other.IsMaterialized);
        Assert.Equal(AndroidBackupIssueCode.UnsafeArchivePath, repeat.Issue.Code);
        Assert.Equal(AndroidBackupIssueCode.UnsafeArchivePath, escape.Issue.Code);
        Assert.Equal("db", database.KnownDomain);
        Assert.DoesNotContain(database.Diagnostics, diagnostic => diagnostic.Code == AndroidBackupDiagnosticCode.UnknownTargetDomain);
    }

    [Fact]
    public void PathSafety_RefusesTargetsOutsideTheRootAndForeignLeafNames()
    {
        using var folder = new TestFolder();

        PathSafety.EnsurePathContained(folder.Root, folder.PathOf("apps/db"));
        PathSafety.EnsureLeafNameMatches(folder.PathOf("data"), "data");

        Assert.Throws<PathEscapeException>(() => PathSafety.EnsurePathContained(folder.Root, Path.Combine(folder.Root, "..", "outside")));
        Assert.Throws<ArgumentException>(() => PathSafety.EnsurePathContained(folder.Root, "relative/path"));
        Assert.Throws<ExtractionException>(() => PathSafety.EnsureLeafNameMatches(folder.PathOf("data"), "other"));
    }
}
