namespace WeChatDecrypt.Recovery.Core.PersonalData
{
    using System.Data.Common;
    using Microsoft.Data.Sqlite;

    /// <summary>
    ///     鸿蒙手机图库中的相册子表数据。
    /// </summary>
    /// <param name="Id">相册 ID。</param>
    /// <param name="Name">相册名。</param>
    /// <param name="Count">关联数量。</param>
    /// <param name="ImageCount">图片数量。</param>
    /// <param name="VideoCount">视频数量。</param>
    public sealed record HarmonyPhotoAlbum(long Id, string? Name, long? Count, long? ImageCount, long? VideoCount);

    /// <summary>
    ///     鸿蒙手机图库中的图片媒体库子表数据。
    /// </summary>
    /// <param name="Id">图片 ID。</param>
    /// <param name="DisplayName">展示文件名。</param>
    /// <param name="Title">标题。</param>
    /// <param name="MediaType">媒体类型。</param>
    /// <param name="SizeBytes">文件大小，单位为字节。</param>
    /// <param name="MimeType">MIME 类型。</param>
    /// <param name="DateAdded">加入媒体库时间戳。</param>
    /// <param name="DateModified">修改时间戳。</param>
    /// <param name="DateTaken">拍摄/创建时间戳。</param>
    /// <param name="DateTrashed">进入回收站时间戳。</param>
    /// <param name="DateDeleted">被系统标记删除时间戳。</param>
    /// <param name="RelativePath">媒体库相对路径。</param>
    public sealed record HarmonyPhoto(
        long Id,
        string? DisplayName,
        string? Title,
        long? MediaType,
        long? SizeBytes,
        string? MimeType,
        long? DateAdded,
        long? DateModified,
        long? DateTaken,
        long? DateTrashed,
        long? DateDeleted,
        string? RelativePath)
    {
        /// <summary>
        ///     在回收站时间戳或删除时间戳大于零时返回 <see langword="true" />。
        /// </summary>
        public bool IsDeleted
            => this.DateTrashed is > 0 || this.DateDeleted is > 0;
    }

    /// <summary>
    ///     鸿蒙手机图库中的通话录音媒体库子表数据。
    /// </summary>
    /// <param name="Id">录音 ID。</param>
    /// <param name="FilePath">录音文件路径。</param>
    /// <param name="DisplayName">展示文件名。</param>
    /// <param name="Title">标题。</param>
    /// <param name="PhoneNumber">通话号码。</param>
    /// <param name="Duration">通话时长。</param>
    /// <param name="DateAdded">加入媒体库时间戳。</param>
    /// <param name="IsDeleted">是否已删除。</param>
    public sealed record HarmonyCallRecording(
        long Id,
        string? FilePath,
        string? DisplayName,
        string? Title,
        string? PhoneNumber,
        long? Duration,
        long? DateAdded,
        bool IsDeleted);
}
