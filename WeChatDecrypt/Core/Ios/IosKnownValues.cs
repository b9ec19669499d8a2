namespace WeChatDecrypt.Core.Ios;

/// <summary>Media type values of an iOS photo library record.</summary>
public static class IosPhotoKnownValues
{
    public const string MediaTypeImage = "image";
    public const string MediaTypeVideo = "video";
}

/// <summary>Body status of an iOS SMS record that the parser has not filled.</summary>
public static class IosSmsBodyStatus
{
    public const string Missing = WeChatDecrypt.Desktop.Models.IosSmsBodyStatuses.AttachmentOrEmpty;
}
