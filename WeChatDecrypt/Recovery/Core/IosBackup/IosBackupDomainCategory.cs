namespace WeChatDecrypt.Recovery.Core.IosBackup;

public enum IosBackupDomainCategory
{
    WeChat,
    Qq,
    Douyin,
    Photos,
    PersonalData,
    OtherApp,
}
