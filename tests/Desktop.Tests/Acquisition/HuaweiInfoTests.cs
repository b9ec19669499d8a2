using WeChatDecrypt.Recovery.Core.Acquisition.Huawei;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using Xunit;

namespace Desktop.Tests.Acquisition;

public sealed class HuaweiInfoTests
{
    private static string Record(string table, params (string Name, string Value)[] columns) =>
        $"<record table=\"{table}\">" + string.Concat(columns.Select(column => $"<column name=\"{column.Name}\"><value value=\"{column.Value}\"/></column>")) + "</record>";

    [Fact]
    public void InfoXml_ReadsKeyMaterialAndFileEntriesAndRejectsIncompleteKeys()
    {
        var salt = new string('a', 64);
        var encrypted = "<info>" + Record("AES256BackupInfo", ("Algorithm_Salt", salt), ("Algorithm_Checkmsg", new string('b', 96)), ("BK_Checkmsg", new string('c', 128)))
            + Record("wechat_files", ("encMsg_v3", "0011"), ("backup_filepath", "/data/data/com.tencent.mm/MicroMsg/EnMicroMsg.db")) + "</info>";
        var plain = "<info>" + Record("AES256BackupInfo", ("TypeAttachments", "3")) + "</info>";
        var broken = "<info>" + Record("AES256BackupInfo", ("Algorithm_Salt", salt)) + "</info>";

        var info = HuaweiBackupDecryptor.ParseInfoXml(encrypted);
        var unencrypted = HuaweiBackupDecryptor.ParseInfoXml(plain);

        Assert.Equal(32, info.PwKeySalt.Length);
        Assert.Equal("/data/data/com.tencent.mm/MicroMsg/EnMicroMsg.db", Assert.Single(info.Files).Name);
        Assert.True(unencrypted.IsDirectPasswordMode);
        Assert.Throws<InvalidDataException>(() => HuaweiBackupDecryptor.ParseInfoXml(broken));
    }

    [Fact]
    public void HiSuiteCodec_RoundTripsControlMessagesAndRefusesForeignXml()
    {
        var status = new HuaweiHiSuiteBackupStatus(HuaweiHiSuiteBackupState.Ready, [new HuaweiHiSuiteFileEntry("com.tencent.mm.tar", 4096)]);

        var decoded = HuaweiHiSuiteXmlCodec.DecodeBackupStatus(HuaweiHiSuiteXmlCodec.EncodeBackupStatus(status));

        Assert.Equal(HuaweiHiSuiteControlRequest.StartBackup, HuaweiHiSuiteXmlCodec.DecodeRequest(HuaweiHiSuiteXmlCodec.EncodeRequest(HuaweiHiSuiteControlRequest.StartBackup)));
        Assert.Equal(new HuaweiHiSuiteDeviceProbe(true, false), HuaweiHiSuiteXmlCodec.DecodeDeviceProbe(HuaweiHiSuiteXmlCodec.EncodeDeviceProbe(new HuaweiHiSuiteDeviceProbe(true, false))));
        Assert.Equal(HuaweiHiSuiteBackupState.Ready, decoded.State);
        Assert.Equal(4096, Assert.Single(decoded.Files).ExpectedBytes);
        Assert.Throws<HuaweiHiSuiteXmlException>(() => HuaweiHiSuiteXmlCodec.DecodeRequest("<!DOCTYPE x [<!ENTITY e 'a'>]><request action=\"probe-device\"/>"));
    }
}
