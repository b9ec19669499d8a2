/*
 * Builds request plans for listing recycled albums and photos and for restoring them. Each plan
 * carries the HTTP method, URI, query and body parameters, origin, referer, media type and
 * channel. The two listing reads start from the shared list in LoadAlbumParameters and pass
 * through Create, which makes GET plans with empty bodies. CreateRecycleListRequest also goes
 * through Create, with its own fixed array. The two restore writes build POST plans directly, with
 * the token in the query and everything else in the form body. Inputs are checked before any
 * parameters are built: IDs by IsValidId, album names by ValidateCanonicalId, and photo batches by
 * count and escaped length.
 */
namespace App.Records;

using System.Buffers;
using System.Collections.Frozen;
using System.Net.Http;
using System.Text;
using Acceptance;
using Localization;

internal static class AlbumRequestBuilder
{
    internal const string RecycleClientTag = "qzone-recycle-web-v1";
    internal const int MaxUploadBytes = 4_194_304;
    private const string Accept = "application/json, text/javascript, */*; q=0.01";
    private const string AlbumListUrl = "https://user.qzone.qq.com/proxy/domain/photo.qzone.qq.com/cgi-bin/common/cgi_alist_recycle_v2";
    private const string PhotoListUrl = "https://user.qzone.qq.com/proxy/domain/photo.qzone.qq.com/cgi-bin/common/cgi_plist_recycle_v2";
    private const string PictureListUrl = "https://h5.qzone.qq.com/proxy/domain/photo.qzone.qq.com/fcgi-bin/fcg_list_album_v3";
    private const string CreateAlbumUrl = "https://user.qzone.qq.com/proxy/domain/photo.qzone.qq.com/cgi-bin/common/cgi_add_album_v2";
    private const string RestorePhotoUrl = "https://user.qzone.qq.com/proxy/domain/photo.qzone.qq.com/cgi-bin/common/cgi_recover_pic_v2";
    private const string QzoneUrl = "https://user.qzone.qq.com/{uin}";
    private const string Referer = "https://user.qzone.qq.com";
    /// <summary>
    /// Upper bound on photo IDs per restore call; CreatePhotoRecoveryRequest rejects 0 or 21 or
    /// more IDs.
    /// </summary>
    private const int MaxRestorePhotoIds = 20;
    /// <summary>
    /// Compared with the character length of the escaped pick key. Uri.EscapeDataString output is
    /// ASCII, so this character count equals its byte count.
    /// </summary>
    private const int MaxQueryValueBytes = 8192;
    /// <summary>
    /// Exposes the frozen set read-only. Lookups use ordinal comparison, so case and culture never
    /// fold keys together.
    /// </summary>
    internal static IReadOnlySet<string> EligibleKeys => EligibleKeySet;

    private static readonly IReadOnlySet<string> EligibleKeySet = new[] { UiStrings.RecycleEligibleKey() }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The page number is written with ToString and is not range-checked, so zero or negative
    /// values pass through unchanged.
    /// </summary>
    internal static QzoneCommandPlan CreateRecycleAlbumsRequest(int pageNumber)
    {
        // LoadAlbumParameters returns a new list on every call, so the parameters appended below
        // never leak into another request.
        var parameters = LoadAlbumParameters();
        parameters.Add(Parameter(UiStrings.StartKey(), pageNumber.ToString()));
        parameters.Add(Parameter(UiStrings.ModeKey(), UiStrings.DefaultModeValue()));
        parameters.Add(Parameter(UiStrings.CountKey(), UiStrings.PageSizeValue()));
        parameters.Add(Parameter(UiStrings.OptionKey(), UiStrings.EnabledValue()));
        parameters.Add(Parameter(UiStrings.TypeKey(), UiStrings.AlbumTypeValue()));
        return Create(InvocationKind.Zero, UiStrings.RecycleAlbumsUrl(), parameters, UiStrings.RecycleReferer(), ChannelKind.Zero);
    }

    /// <summary>
    /// A null sourceAlbumId means no source filter parameter is sent. An empty string is not
    /// treated as absent: it fails IsValidId and throws.
    /// </summary>
    internal static QzoneCommandPlan CreateAddAlbumRequest(int pageNumber, string? sourceAlbumId)
    {
        if (sourceAlbumId is not null && !IsValidId(sourceAlbumId))
        {
            throw Invalid(UiStrings.AlbumIdParameter());
        }
        var parameters = LoadAlbumParameters();
        parameters.Add(Parameter(UiStrings.StartKey(), pageNumber.ToString()));
        parameters.Add(Parameter(UiStrings.ModeKey(), UiStrings.PhotoModeValue()));
        parameters.Add(Parameter(UiStrings.ExtraOptionKey(), UiStrings.EnabledValue()));
        parameters.Add(Parameter(UiStrings.CountKey(), UiStrings.PageSizeValue()));
        parameters.Add(Parameter(UiStrings.OptionKey(), UiStrings.EnabledValue()));
        parameters.Add(Parameter(UiStrings.TypeKey(), UiStrings.PhotoTypeValue()));
        // The source ID goes last, after all fixed paging and type options, and only when a source
        // was given.
        if (sourceAlbumId is not null)
        {
            parameters.Add(Parameter(UiStrings.SourceAlbumIdKey(), sourceAlbumId));
        }
        return Create(InvocationKind.One, UiStrings.RecyclePhotosUrl(), parameters, UiStrings.RecycleReferer(), ChannelKind.Zero);
    }

    internal static QzoneCommandPlan CreateRecycleListRequest(int albumCount)
    {
        // Every value here is fixed except the album count. Token, uin and host uin carry only a
        // batch kind with a null value instead of a literal.
        QzoneCommandParameter[] parameters =
        [
            Parameter(UiStrings.TokenKey(), BatchKind.Two),
            Parameter(UiStrings.FormatKey(), UiStrings.FormatValue()),
            Parameter(UiStrings.UinKey(), BatchKind.One),
            Parameter(UiStrings.HostUinKey(), BatchKind.One),
            Parameter(UiStrings.CharsetKey(), UiStrings.CharsetValue()),
            Parameter(UiStrings.CallbackKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.CallbackFunctionKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.SourceKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.SourceTagKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.ScopeKey(), UiStrings.ListScopeValue()),
            Parameter(UiStrings.NoticeKey(), UiStrings.EnabledValue()),
            Parameter(UiStrings.SortKey(), UiStrings.SortValue()),
            Parameter(UiStrings.DetailKey(), UiStrings.CharsetValue()),
            Parameter(UiStrings.AlbumCountKey(), albumCount.ToString()),
            Parameter(UiStrings.GroupKey(), UiStrings.GroupValue()),
            Parameter(UiStrings.CategoryKey(), UiStrings.CharsetValue()),
            Parameter(UiStrings.ModeFlagKey(), UiStrings.ListModeValue()),
            Parameter(UiStrings.AdminKey(), UiStrings.AdminValue()),
        ];
        return Create(InvocationKind.Two, UiStrings.AlbumListPageUrl(), parameters, UiStrings.AlbumListReferer(), ChannelKind.One);
    }

    /// <summary>
    /// The name must be well-formed UTF-16 of 1 to 30 Unicode scalars, or ValidateCanonicalId
    /// throws before any parameter is built.
    /// </summary>
    internal static QzoneCommandPlan CreateAlbumRecoveryRequest(string name)
    {
        ValidateCanonicalId(name);
        QzoneCommandParameter[] body =
        [
            Parameter(UiStrings.AlbumDescriptionKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumTagKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumPrivacyKey(), UiStrings.EnabledValue()),
            Parameter(UiStrings.AlbumQuestionKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumNameKey(), name),
            Parameter(UiStrings.AlbumAnswerKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumModeKey(), UiStrings.DefaultModeValue()),
            Parameter(UiStrings.AlbumClassKey(), UiStrings.AlbumClassValue()),
            Parameter(UiStrings.AlbumAccessListKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumWhitelistKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumBlacklistKey(), UiStrings.BlankFieldValue()),
            Parameter(UiStrings.AlbumOrderKey(), UiStrings.AlbumOrderValue()),
            Parameter(UiStrings.HostUinKey(), BatchKind.One),
            Parameter(UiStrings.UinKey(), BatchKind.One),
            Parameter(UiStrings.ScopeKey(), UiStrings.WriteScopeValue()),
            Parameter(UiStrings.CallbackKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.CallbackFunctionKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.NoticeKey(), UiStrings.EnabledValue()),
            Parameter(UiStrings.ModeFlagKey(), UiStrings.WriteModeValue()),
            Parameter(UiStrings.SourceTagKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.SourceKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.CharsetKey(), UiStrings.CharsetValue()),
        ];
        // Only the token travels in the query string; the name and all album settings go in the
        // form-encoded POST body.
        return new QzoneCommandPlan(InvocationKind.Three, HttpMethod.Post, new Uri(UiStrings.AddAlbumUrl()), [Parameter(UiStrings.TokenKey(), BatchKind.Two)], body, UiStrings.CommandOrigin(), UiStrings.AddAlbumReferer(), UiStrings.FormMediaType(), ChannelKind.Two);
    }

    /// <summary>
    /// Checks run in a fixed order: target ID, source ID, list count, each photo ID, then escaped
    /// length. The first failure decides which parameter name the ArgumentException reports.
    /// </summary>
    internal static QzoneCommandPlan CreatePhotoRecoveryRequest(string targetAlbumId, string sourceAlbumId, IReadOnlyList<string> photoIds)
    {
        if (!IsValidId(targetAlbumId))
        {
            throw Invalid(UiStrings.AlbumIdParameter());
        }
        if (!IsValidId(sourceAlbumId))
        {
            throw Invalid(UiStrings.SourceAlbumIdParameter());
        }
        // A null list is rejected here with the same message as a bad count, so the loop below
        // never sees null.
        if (photoIds is null || photoIds.Count is < 1 or > MaxRestorePhotoIds)
        {
            throw new ArgumentException(UiStrings.InvalidPhotoIdsMessage(), UiStrings.PhotoIdsParameter());
        }
        foreach (var photoId in photoIds)
        {
            if (!IsValidId(photoId))
            {
                throw Invalid(UiStrings.PhotoIdsParameter());
            }
        }

        // The target album ID and all photo IDs are packed into one value. For target "t" and
        // photos ["x","y"], this gives "t", the pick-key separator, "x", the photo-ID separator,
        // "y".
        var pickKey = targetAlbumId + UiStrings.PickKeySeparator() + string.Join(UiStrings.PhotoIdSeparator(), photoIds);
        // The escaped form is measured because that is the form it takes when encoded into the
        // body. The IDs are plain ASCII letters, digits and hyphens and stay as they are, so only
        // the separators can grow.
        if (Uri.EscapeDataString(pickKey).Length > MaxQueryValueBytes)
        {
            throw new ArgumentException(UiStrings.InvalidPhotoIdsMessage(), UiStrings.PhotoIdsParameter());
        }
        QzoneCommandParameter[] body =
        [
            Parameter(UiStrings.HostUinKey(), BatchKind.One),
            Parameter(UiStrings.UinKey(), BatchKind.One),
            Parameter(UiStrings.SourceAlbumIdKey(), sourceAlbumId),
            Parameter(UiStrings.PhotoListKey(), pickKey),
            Parameter(UiStrings.PageUrlKey(), BatchKind.Three),
            Parameter(UiStrings.ScopeKey(), UiStrings.WriteScopeValue()),
            Parameter(UiStrings.CallbackKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.CallbackFunctionKey(), UiStrings.CallbackValue()),
            Parameter(UiStrings.NoticeKey(), UiStrings.EnabledValue()),
            Parameter(UiStrings.ModeFlagKey(), UiStrings.WriteModeValue()),
            Parameter(UiStrings.SourceTagKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.SourceKey(), UiStrings.SourceValue()),
            Parameter(UiStrings.CharsetKey(), UiStrings.CharsetValue()),
            Parameter(UiStrings.ClientKey(), BatchKind.Four),
        ];
        // This matches the album restore plan, but uses its own origin and referer. The body also
        // carries a page URL and client batch parameter.
        return new QzoneCommandPlan(InvocationKind.Four, HttpMethod.Post, new Uri(UiStrings.RecoverPhotosUrl()), [Parameter(UiStrings.TokenKey(), BatchKind.Two)], body, UiStrings.RecoverOrigin(), UiStrings.RecoverReferer(), UiStrings.FormMediaType(), ChannelKind.Two);
    }

    /// <summary>
    /// An ID is valid if it has 1 to 128 characters, all ASCII letters, digits or hyphens. Null
    /// fails through IsNullOrEmpty rather than throwing. Non-ASCII letters such as 'é' fail because
    /// the ranges are explicit.
    /// </summary>
    internal static bool IsValidId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 128)
        {
            return false;
        }
        foreach (var character in id)
        {
            if (character is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// This is the shared base for both recycle listing reads. Callers append paging and type
    /// options after these entries, so their order stays fixed.
    /// </summary>
    private static List<QzoneCommandParameter> LoadAlbumParameters() =>
    [
        Parameter(UiStrings.CallbackKey(), UiStrings.CallbackValue()),
        Parameter(UiStrings.CallbackFunctionKey(), UiStrings.CallbackValue()),
        Parameter(UiStrings.UinKey(), BatchKind.One),
        Parameter(UiStrings.NoticeKey(), UiStrings.EnabledValue()),
        Parameter(UiStrings.ScopeKey(), UiStrings.ReadScopeValue()),
        Parameter(UiStrings.SourceTagKey(), UiStrings.SourceValue()),
        Parameter(UiStrings.SourceKey(), UiStrings.SourceValue()),
        Parameter(UiStrings.CharsetKey(), UiStrings.CharsetValue()),
        Parameter(UiStrings.HostUinKey(), BatchKind.One),
        Parameter(UiStrings.ScopeOptionKey(), UiStrings.ReadScopeValue()),
        Parameter(UiStrings.PageUrlKey(), BatchKind.Three),
        Parameter(UiStrings.TokenKey(), BatchKind.Two),
    ];

    /// <summary>
    /// Makes a GET plan with an empty body and no media type. Only the action, URL, parameters,
    /// referer and channel vary between callers.
    /// </summary>
    private static QzoneCommandPlan Create(
        InvocationKind action,
        string url,
        IReadOnlyList<QzoneCommandParameter> parameters,
        string referer,
        ChannelKind channel) =>
        new(action, HttpMethod.Get, new Uri(url), parameters, Array.Empty<QzoneCommandParameter>(), UiStrings.CommandOrigin(), referer, null, channel);

    /// <summary>
    /// A literal parameter is marked with BatchKind.Zero and holds its value directly.
    /// </summary>
    private static QzoneCommandParameter Parameter(string name, string value) => new(name, BatchKind.Zero, value);

    /// <summary>
    /// A batch-kind parameter holds null as its value; only the kind identifies what it stands for.
    /// </summary>
    private static QzoneCommandParameter Parameter(string name, BatchKind kind) => new(name, kind, null);

    private static ArgumentException Invalid(string parameterName) => new(UiStrings.InvalidValueMessage(), parameterName);

    /// <summary>
    /// Checks the name one Unicode scalar at a time, not one char at a time. Thirty emoji (60
    /// UTF-16 chars) pass, but a 31st scalar of any kind throws.
    /// </summary>
    private static void ValidateCanonicalId(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw Invalid(UiStrings.NameParameter());
        }
        var count = 0;
        var scalars = id.AsSpan();
        while (!scalars.IsEmpty)
        {
            // A lone or reversed surrogate makes the decode fail and throws before counting.
            // Otherwise the count is incremented before the comparison, so the 31st scalar is the
            // first one rejected.
            if (Rune.DecodeFromUtf16(scalars, out _, out var consumed) != OperationStatus.Done || ++count > 30)
            {
                throw Invalid(UiStrings.NameParameter());
            }
            // Advances by the chars consumed, either 1 or 2, so surrogate pairs are never split.
            scalars = scalars[consumed..];
        }
    }
}
