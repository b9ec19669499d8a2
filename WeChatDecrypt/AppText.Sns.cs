namespace WeChatDecrypt;

// Texts of the Android Moments (SnsMicroMsg.db) import.
public static partial class AppText
{
    public static string SnsAccountIsolationKeyRequired => Get("朋友圈导入需要账号隔离键。", "The Moments import needs an account isolation key.");
    public static string SnsAndroidMicroMsgDbRequired => Get("未找到安卓朋友圈库 SnsMicroMsg.db。", "The Android Moments database SnsMicroMsg.db was not found.");
    public static string SnsAndroidSQLiteCheckFailed => Get("朋友圈库 SQLite 完整性检查未通过。", "The Moments database failed the SQLite integrity check.");
    public static string SnsAndroidSQLiteEncodingUnsupported => Get("朋友圈库不是 UTF-8 编码,不支持。", "The Moments database is not UTF-8 encoded and is not supported.");
    public static string SnsAndroidParseFailedPrefix => Get("朋友圈库解析失败:", "Parsing the Moments database failed: ");
    public static string SnsAndroidParseTableFailed => Get("表解析中断,剩余行未读取。", "Parsing the table stopped; the remaining rows were not read.");
    public static string SnsAndroidTableMissing => Get("朋友圈表不存在。", "The Moments table is missing.");
    public static string SnsAndroidRawRowsExceedLimit => Get("原始行数超出上限。", "The raw row count exceeds the limit.");
    public static string SnsAndroidTableSchemaIncompatible => Get("表结构不兼容。", "The table schema is incompatible.");
    public static string SnsAndroidTableOverLimit => Get("表行数超出上限,超出部分未读取。", "The table exceeds the row limit; the excess rows were not read.");
    public static string SnsAndroidTimelineDuplicate => Get("朋友圈动态重复。", "Duplicate Moments post.");
    public static string SnsAndroidInteractionDuplicate => Get("朋友圈互动重复。", "Duplicate Moments interaction.");
    public static string SnsAndroidTextInvalidUtf8 => Get("文本不是有效的 UTF-8。", "The text is not valid UTF-8.");
    public static string SnsAndroidNumericOutOfRange => Get("数值超出范围或类型不是整数。", "A numeric value is out of range or not an integer.");
    public static string SnsAndroidTotalPayloadOverLimit => Get("读取的数据总量超出上限。", "The total payload read exceeds the limit.");
    public static string SnsAndroidTextOverLimit => Get("文本长度超出上限。", "The text exceeds the length limit.");
    public static string SnsAndroidBlobOverLimit => Get("二进制字段超出长度上限。", "The blob exceeds the length limit.");
    public static string SnsAndroidScalarTextHasInvalidStorageClass => Get("文本列的存储类型不是文本。", "A text column holds a value of another storage class.");
    public static string SnsAndroidBlobHasInvalidStorageClass => Get("二进制列的存储类型不是 BLOB。", "A blob column holds a value of another storage class.");
    public static string SnsAndroidIdIsNull => Get("标识为空。", "The identifier is empty.");
    public static string SnsAndroidAttrBufferIdentityMismatch => Get("attrBuf 中的动态标识与行不一致。", "The post id in attrBuf does not match the row.");
    public static string SnsAndroidAttrBufferCreateTimeMismatch => Get("attrBuf 中的发布时间与行不一致。", "The creation time in attrBuf does not match the row.");
    public static string SnsAndroidDeclaredTypeMismatch => Get("声明的内容类型与行不一致。", "The declared content type does not match the row.");
    public static string SnsAndroidActionBufferIdentityMismatch => Get("互动缓冲中的动态标识与行不一致。", "The post id in the action buffer does not match the row.");
    public static string SnsAndroidActionBufferUserMismatch => Get("互动缓冲中的用户与行不一致。", "The user in the action buffer does not match the row.");
    public static string SnsAndroidActionBufferCreateTimeMismatch => Get("互动缓冲中的时间与行不一致。", "The time in the action buffer does not match the row.");
    public static string SnsAndroidLikeCountMismatch => Get("点赞数与声明不一致。", "The like count does not match the declared count.");
    public static string SnsAndroidCommentCountMismatch => Get("评论数与声明不一致。", "The comment count does not match the declared count.");
    public static string SnsResourceSourceRecorded => Get("已记录资源来源。", "The resource source is recorded.");
    public static string SnsResourceLocationUnresolved => Get("资源位置未解析。", "The resource location is unresolved.");
    public static string SnsAndroidInteractionTypeMismatch => Get("互动类型与声明不一致。", "The interaction type does not match the declared type.");
    public static string SnsAndroidInteractionTypeUnsupported => Get("不支持的互动类型。", "Unsupported interaction type.");
    public static string SnsAndroidActionBufferTypeMismatch => Get("互动缓冲中的类型与行不一致。", "The type in the action buffer does not match the row.");
    public static string SnsAndroidActionBufferScalarUserMismatch => Get("互动缓冲中的发送者与 fromUserName 列不一致。", "The sender in the action buffer does not match the fromUserName column.");
    public static string SnsAndroidActionTimestampMismatch => Get("互动缓冲中的时间戳与行不一致。", "The timestamp in the action buffer does not match the row.");
    public static string SnsAndroidCommentIdsMismatch => Get("评论标识互相矛盾。", "The comment ids contradict each other.");
    public static string SnsAndroidActionVoiceLengthMismatch => Get("语音时长与 commentflag 不一致。", "The voice length does not match commentflag.");
    public static string SnsAndroidBlobNotWireEncoded => Get("二进制字段不是有效的 protobuf 编码。", "The blob is not valid protobuf wire encoding.");
    public static string SnsAndroidProtoFieldCountOverLimit => Get("protobuf 字段数超出上限。", "The protobuf field count exceeds the limit.");
    public static string SnsAndroidDuplicateProtoField => Get("protobuf 字段重复。", "Duplicate protobuf field.");
    public static string SnsAndroidProtoFieldHasUnexpectedWireType => Get("protobuf 字段的编码类型不符。", "A protobuf field has an unexpected wire type.");
    public static string SnsAndroidSameFieldCountOverLimit => Get("同一 protobuf 字段出现次数超出上限。", "A protobuf field repeats more often than the limit.");
    public static string SnsResourceUrlUnsupported => Get("资源地址不是 http(s) 地址。", "The resource URL is not an http(s) URL.");
    public static string SnsUnixSecondRangeInvalid => Get("时间戳超出合理范围。", "The timestamp is outside the valid range.");
    public static string SnsAndroidInteractionIoDirectionInvalid => Get("互动的收发方向无效。", "The interaction direction is invalid.");
}
