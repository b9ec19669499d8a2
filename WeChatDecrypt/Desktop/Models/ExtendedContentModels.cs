namespace WeChatDecrypt.Desktop.Models;

/// <summary>Optional content-domain modules.</summary>
public enum OptionalModuleKind
{
    /// <summary>
    /// The values do not line up with ExtendedContentDomain for the same names: BizChat is 1 here
    /// but 5 there, WeClaw is 2 here but 6 there. Map by name, not by integer.
    /// </summary>
    BizChat = 1,
    WeClaw = 2,
    Solitaire = 3
}

/// <summary>
/// Numbering starts at 1, so default(ExtendedContentDomain) is 0 and names no domain.
/// </summary>
public enum ExtendedContentDomain
{
    Favorite = 1,
    Emoticon = 2,
    General = 3,
    Sns = 4,
    BizChat = 5,
    WeClaw = 6,
    Solitaire = 7
}

/// <summary>
/// This starts at 1 too; an uninitialised format is 0 and matches neither Json nor Csv.
/// </summary>
public enum ExtendedContentExportFormat { Json = 1, Csv = 2 }

public static class HardlinkMediaKinds
{
    /// <summary>
    /// These are lowercase literal tokens. Any value written with the old spelling stops matching
    /// if one is changed.
    /// </summary>
    public const string Image = "image";
    public const string File = "file";
    public const string Video = "video";
}

public static class HardlinkMediaStatuses
{
    /// <summary>
    /// These are the same three strings as FavoriteSearchRowStatuses, but declared separately, so
    /// editing one set leaves the other unchanged.
    /// </summary>
    public const string Resolved = "resolved";
    public const string Unresolved = "unresolved";
    public const string Rejected = "rejected";
}

public static class IosPhotoMediaTypes
{
    public const string Image = "image";
    public const string Video = "video";
}

public static class IosMessageParseStatuses
{
    public const string Decoded = "decoded";
    public const string DictCompressed = "dict_compressed";
    public const string DecompressFailed = "decompress_failed";
}

public static class IosSmsBodyStatuses
{
    public const string Text = "text";
    public const string AttributedBody = "attributed_body";
    public const string AttachmentOrEmpty = "attachment_or_empty";
}

public enum IosMediaKind { Image, Video, Voice }

public static class GeneralRecordTables
{
    /// <summary>
    /// These are literal table names with mixed casing and suffixes such as V02 and _v0. Keep them
    /// exactly as written; do not normalise them.
    /// </summary>
    public const string FriendMessage = "FMessageTable";
    public const string ForwardRecent = "ForwardRecent";
    public const string SearchRecent = "SearchRecent";
    public const string WeAppBizAttribute = "WeAppBizAttrSyncBufferTableV02";
    public const string BizPayStatus = "biz_pay_status";
    public const string BizSubscribeStatus = "biz_subscribe_status";
    public const string BrandSearchRecord = "brand_search_record";
    public const string GroupPay = "groupPayTable";
    public const string HandoffReminder = "handoff_remind_v0";
    public const string ILinkVoip = "ilink_voip";
    public const string RedEnvelope = "redEnvelopeTable";
    public const string RedDot = "reddot";
    public const string RedDotLastNotify = "reddot_last_notify";
    public const string RedDotRecord = "reddot_record";
    public const string RevokeBatchMessage = "revokebatchmessage";
    public const string RevokeMessage = "revokemessage";
    public const string TeenagerAccessAgreement = "teenager_apply_access_agree_info";
    public const string Transfer = "transferTable";
    public const string WaContact = "wacontact";
    public const string FinderLiveStatus = "wcfinderlivestatus";
    public const string FinderUserPage = "wcfinderuserpage";
    public const string WebSearchRecord = "websearch_record";
}

public static class PaymentStatusTones
{
    public const string None = "";
    public const string Success = "Success";
    public const string Pending = "Pending";
    public const string Muted = "Muted";
}

public static class FavoriteResourceClassifications
{
    public const string SizeCandidate = "size_candidate";
    public const string MidDerived = "mid_derived";
    public const string Unmatched = "unmatched";
    public const string TemporaryCdnThumbnail = "temporary_cdn_thumbnail";
}

public static class FavoriteSearchRowStatuses
{
    public const string Resolved = "resolved";
    public const string Unresolved = "unresolved";
    public const string Rejected = "rejected";
}

public static class FavoriteResourceKinds
{
    public const string Data = "data";
    /// <summary>
    /// The value is the short form "thumb", not the member name.
    /// </summary>
    public const string Thumbnail = "thumb";
    public const string Mid = "mid";
    public const string TemporaryCdnThumbnail = "temp";
}

public static class FavoriteResourceIdentityStatuses
{
    public const string Unverified = "identity_unverified";
    public const string WrapperLengthFilenameAndMeasuredMd5Only = "wrapper_length_filename_and_measured_md5_only";
}

public static class EmoticonResourceKinds
{
    public const string PersonalOriginal = "personal_original";
    public const string PersonalThumbnail = "personal_thumbnail";
    public const string StoreOriginalContainer = "store_original_container";
    public const string StoreThumbnailContainer = "store_thumbnail_container";
    public const string StorePackageIcon = "store_package_icon";
}

public static class EmoticonResourceStatuses
{
    /// <summary>
    /// Emoticon and favorite tokens use underscores. Keep that separator when adding new ones.
    /// </summary>
    public const string EncryptedLocalPendingDecoder = "encrypted_local_pending_decoder";
    public const string LocalResourceMissing = "local_resource_missing";
    public const string ContainerNotBlockAligned = "container_not_block_aligned";
    public const string ResourcePathOutsideAccountRoot = "resource_path_outside_account_root";
    public const string ResourceInspectFailed = "resource_inspect_failed";
}

public static class EmoticonCaptionClassifications
{
    public const string CurrentPackage = "current_package";
    public const string HistoricalCaptionOnly = "historical_caption_only";
}

public static class SnsResourceKinds
{
    public const string Media = "media";
    /// <summary>
    /// SNS kinds and location statuses use hyphens, unlike the underscored emoticon and favorite
    /// families.
    /// </summary>
    public const string LivePhoto = "live-photo";
    public const string FinderMedia = "finder-media";
    public const string ContentLink = "content-link";
    public const string LocalCover = "local-cover";
}

public static class SnsResourceLocationStatuses
{
    public const string RemoteMetadata = "remote-metadata";
    public const string RelativeMetadata = "relative-metadata";
    public const string LocalWithinRoot = "local-within-root";
    public const string Empty = "empty";
}

public static class SnsInteractionKinds
{
    public const string Like = "like";
    public const string Comment = "comment";
}

public static class SnsAssociationStatuses
{
    /// <summary>
    /// This Resolved string equals HardlinkMediaStatuses.Resolved but is a separate constant.
    /// </summary>
    public const string Resolved = "resolved";
    public const string Unresolved = "unresolved";
}

public static class GeneralMessageAssociationStatuses
{
    /// <summary>
    /// NotApplicable is written "not-applicable", hyphenated like the SNS tokens.
    /// </summary>
    public const string NotApplicable = "not-applicable";
    public const string Resolved = "resolved";
    public const string Partial = "partial";
    public const string Unresolved = "unresolved";
}
