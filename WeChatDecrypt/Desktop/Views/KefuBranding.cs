namespace WeChatDecrypt.Desktop.Views;

/// <summary>Readable texts and file names of the support chat window.</summary>
internal static class KefuBranding
{
    public const string ConnectionFailedMessage = "无法连接在线客服，请稍后重试或通过微信联系客服";
    public const string PublicLinkUnavailableMessage = "在线客服链接暂不可用，请通过微信联系客服";
    public const string ErrorWechatLabel = "客服微信：";
    public const string DesktopGuestLabel = "访客";
    public const string DesktopLoggedInLabel = "已登录";
    public const string DesktopAnonymousStatusText = "未登录，以访客身份咨询";
    public const string DesktopLoggedInStatusText = "已登录，未开通会员";
    public const string DesktopEntitledStatusText = "已登录，会员有效";
    public const string DesktopIdentityVerifiedSuffix = "（身份已验证）";
    public const string PackageFileBaseName = "connectivity-tester-";
    public const string PackageFileExtension = ".exe";
    public const string StatusPackageDownloading = "正在下载组件…";
    public const string StatusPackageDownloaded = "组件已下载，正在启动安装";
    public const string StatusPackageDownloadFailed = "组件下载失败";
    public const string StatusPreflightRunning = "正在进行环境预检…";
    public const string StatusPreflightCopiedPrefix = "预检完成，诊断码 ";
    public const string StatusPreflightCopiedSuffix = " 已复制";
    public const string StatusPreflightCopyFailedPrefix = "预检完成，诊断码 ";
    public const string StatusPreflightCopyFailedSuffix = " 复制失败，请手动告知客服";
    public const string StatusPreflightFailed = "环境预检失败";
    public const string StatusWebViewUnavailable = "内置浏览器不可用，请在外部浏览器中打开客服";
    public const string StatusWebViewMissingRuntime = "缺少浏览器运行时，请安装后重试";
    public const string StatusWebViewLoadFailed = "客服页面加载失败";
}
