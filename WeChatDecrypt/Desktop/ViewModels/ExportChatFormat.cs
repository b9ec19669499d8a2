namespace WeChatDecrypt.Desktop.ViewModels;

public enum ExportChatFormat
{
    /// <summary>
    /// Listed first, so EvidencePackage is the default value of this enum.
    /// </summary>
    EvidencePackage,
    Html,
    Csv
}
