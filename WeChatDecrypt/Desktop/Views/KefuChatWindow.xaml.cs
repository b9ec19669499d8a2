/*
 * Hosts a support chat page inside an embedded WebView2 control. On load and on each refresh,
 * KefuService is asked for a launch config using the current access token, and a chat URL is built
 * and navigated to. When any step fails, a status panel with a contact ID is shown instead. Each
 * load gets its own CancellationTokenSource, so a newer load supersedes an older one, and
 * IsCurrentLoad keeps stale loads away from the UI. Navigation handlers keep the view on the
 * allowed scheme, host and port and send other http/https links to the default browser. Side
 * buttons run a machine diagnostic, export a diagnostic zip, or download and run an installer when
 * the runtime is missing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Diagnostics;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// 客服聊天窗口：
/// 从服务端读取飞书客服链接，并在应用内使用 WebView2 加载聊天页面。
/// </summary>
public partial class KefuChatWindow : Window
{
    /// <summary>
    /// Download address used by InstallConnectivityTesterAsync; it must pass IsSecureDownloadUri
    /// both as given and after redirects.
    /// </summary>
    private const string WebView2RuntimeUri = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Size cap of 10 × 1024 × 1024 = 10,485,760 bytes, checked against the declared content length
    /// and again against the running byte count.
    /// </summary>
    private const long MaxTesterInstallerBytes = 10L * 1024L * 1024L;

    private readonly KefuService _kefuService;
    /// <summary>
    /// Every CTS created by LoadKefuChatAsync stays here, superseded ones included, so OnClosed can
    /// cancel and dispose all of them.
    /// </summary>
    private readonly List<CancellationTokenSource> _loadCts = new();
    /// <summary>
    /// Blocks a second install from starting while OnRetryInstallClick is still awaiting the first.
    /// </summary>
    private bool _installInProgress;
    /// <summary>
    /// CTS of the newest load; IsCurrentLoad compares against it by reference to tell whether a
    /// finishing load is still the one that owns the UI.
    /// </summary>
    private CancellationTokenSource? _currentLoadCts;
    /// <summary>
    /// Cached so repeated initializations reuse one environment; OnRetryInstallClick clears it
    /// after a successful install.
    /// </summary>
    private CoreWebView2Environment? _webView2Environment;
    /// <summary>
    /// Origin that in-page navigation is confined to. While it is null, every navigation is
    /// cancelled and handed to the browser.
    /// </summary>
    private Uri? _allowedKefuUri;
    /// <summary>
    /// Last launch config received; error screens read the contact ID from it.
    /// </summary>
    private KefuLaunchConfig? _launchConfig;
    /// <summary>
    /// Stays empty until a load gets as far as building a chat URL; the open-external button
    /// depends on it.
    /// </summary>
    private string _chatUrl = string.Empty;
    /// <summary>
    /// Ensures the three CoreWebView2 handlers are attached only once per core.
    /// </summary>
    private bool _handlersAttached;
    private bool _closing;
    /// <summary>
    /// Shared busy flag for the preflight, export and preflight-window buttons, so only one
    /// diagnostic job runs at a time.
    /// </summary>
    private bool _preflightBusy;

    public KefuChatWindow()
    {
        InitializeComponent();
        _kefuService = KefuService.Instance;
        // The Loaded event and both refresh buttons all go through the parameterless
        // LoadKefuChatAsync, which catches its own exceptions; this keeps the async void handlers
        // from crashing the app.
        Loaded += OnLoadedAsync;
        Closed += OnClosed;
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        await LoadKefuChatAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set before cancelling, so continuations resumed by the cancellation see the window as
        // closing and skip every UI update.
        _closing = true;
        foreach (var cts in _loadCts)
        {
            try
            {
                cts.Cancel();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[KefuChat] Cancel CTS failed: {ex.Message}");
            }
        }

        try
        {
            var core = WebView.CoreWebView2;
            if (core is not null)
            {
                // Handlers are detached before Dispose so late WebView2 events cannot reach this
                // closed window.
                core.NewWindowRequested -= OnNewWindowRequested;
                core.NavigationStarting -= OnNavigationStarting;
                core.NavigationCompleted -= OnNavigationCompleted;
            }

            WebView.Dispose();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Dispose WebView failed: {ex.Message}");
        }

        // Disposal runs in a separate pass after the WebView is gone, once every token has already
        // been cancelled.
        foreach (var cts in _loadCts)
        {
            try
            {
                cts.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[KefuChat] Dispose CTS failed: {ex.Message}");
            }
        }

        _loadCts.Clear();
        _currentLoadCts = null;
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadKefuChatAsync();
    }

    private async void OnReconnectClick(object sender, RoutedEventArgs e)
    {
        await LoadKefuChatAsync();
    }

    private void OnOpenExternalClick(object sender, RoutedEventArgs e)
    {
        // No chat URL exists if no load has reached URL building yet, so the failure panel is
        // shown instead.
        if (string.IsNullOrWhiteSpace(_chatUrl))
        {
            ShowStatus(KefuBranding.ConnectionFailedMessage, _launchConfig?.KefuWechat, showTesterDownload: false);
            return;
        }

        OpenUrl(_chatUrl);
    }

    private async void OnExportDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        // Ignored while another diagnostic job runs or the window is closing.
        if (_closing || _preflightBusy)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "保存微痕恢复工具诊断包",
            FileName = $"微痕恢复工具_诊断包_{DateTime.Now:yyyyMMdd}.zip",
            DefaultExt = ".zip",
            Filter = "ZIP 压缩包 (*.zip)|*.zip",
            AddExtension = true,
            OverwritePrompt = true,
        };

        // ShowDialog returns a nullable bool, and only an explicit true means a path was chosen.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SetPreflightBusy(true);
        InstallStatusText.Foreground = (Brush)FindResource("FileDownloadRowBrush");
        InstallStatusText.Text = KefuBranding.StatusPackageDownloading;
        try
        {
            var zipPath = dialog.FileName;
            // Collecting the report and writing the zip run on the thread pool so the UI thread
            // stays responsive; only the captured path crosses threads.
            await Task.Run(() => TechnicianPreflightEngine.ExportSanitizedZip(TechnicianPreflightViewModel.RunOnThisMachine(), zipPath));
            // The window may have closed during the await, so the status text is only touched
            // while it is still open.
            if (!_closing)
            {
                InstallStatusText.Foreground = (Brush)FindResource("FileVerifiedRowBrush");
                InstallStatusText.Text = KefuBranding.StatusPackageDownloaded;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Export diagnostics failed: {ex}");
            if (!_closing)
            {
                InstallStatusText.Foreground = (Brush)FindResource("FileInvalidRowBrush");
                InstallStatusText.Text = KefuBranding.StatusPackageDownloadFailed;
            }
        }
        finally
        {
            // Runs even after a failure, so the buttons are always re-enabled.
            SetPreflightBusy(false);
        }
    }

    private async void OnPreflightClick(object sender, RoutedEventArgs e)
    {
        if (_closing || _preflightBusy)
        {
            return;
        }

        SetPreflightBusy(true);
        InstallStatusText.Foreground = (Brush)FindResource("FileDownloadRowBrush");
        InstallStatusText.Text = KefuBranding.StatusPreflightRunning;

        try
        {
            var report = await Task.Run(TechnicianPreflightViewModel.RunOnThisMachine);
            if (_closing)
            {
                return;
            }

            // The report text is sanitized before it leaves the process through the clipboard.
            var clipboardText = TechnicianPreflightEngine.SanitizeDiagnosticText(report.ClipboardText);

            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. That
                // failure is reported but does not stop the post into the chat page below.
                Clipboard.SetText(clipboardText);
                InstallStatusText.Foreground = (Brush)FindResource("FileVerifiedRowBrush");
                InstallStatusText.Text = $"{KefuBranding.StatusPreflightCopiedPrefix}{report.Diagnostic.DiagnosticCode}{KefuBranding.StatusPreflightCopiedSuffix}";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[KefuChat] Clipboard write failed: {ex.Message}");
                InstallStatusText.Foreground = (Brush)FindResource("FileInvalidRowBrush");
                InstallStatusText.Text = $"{KefuBranding.StatusPreflightCopyFailedPrefix}{report.Diagnostic.DiagnosticCode}{KefuBranding.StatusPreflightCopyFailedSuffix}";
            }

            // Reached after either clipboard outcome; this method swallows and logs its own
            // exceptions.
            await PostPreflightDiagnosticToChatAsync(report);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Technician preflight failed: {ex}");
            if (!_closing)
            {
                InstallStatusText.Foreground = (Brush)FindResource("FileInvalidRowBrush");
                InstallStatusText.Text = KefuBranding.StatusPreflightFailed;
            }
        }
        finally
        {
            SetPreflightBusy(false);
        }
    }

    private void OnOpenPreflightWindowClick(object sender, RoutedEventArgs e)
    {
        if (_closing || _preflightBusy)
        {
            return;
        }

        // Shown modally with this window as owner.
        new TechnicianPreflightWindow { Owner = this }.ShowDialog();
    }

    private async Task LoadKefuChatAsync()
    {
        if (_closing)
        {
            return;
        }

        // Order matters here. The new CTS is registered and made current before the previous one
        // is cancelled. When the old load unwinds, IsCurrentLoad already returns false for it, so
        // it neither shows an error nor re-enables ConnectButton. For example, load A is running
        // and refresh starts load B: B becomes current, A is cancelled, and A's finally leaves the
        // button alone until B finishes.
        var currentCts = new CancellationTokenSource();
        _loadCts.Add(currentCts);
        var previousCts = _currentLoadCts;
        _currentLoadCts = currentCts;
        previousCts?.Cancel();

        ShowLoading("正在获取客服入口...");
        // Disabled for the duration of the current load; only the finally of that same load turns
        // it back on.
        ConnectButton.IsEnabled = false;

        try
        {
            await LoadKefuChatAsync(currentCts.Token);
        }
        catch (OperationCanceledException)
        {
            // 窗口被下一次刷新或关闭操作接管，不需要展示错误页。
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Load failed: {ex}");
            // Only the newest load may replace the page with the failure panel.
            if (IsCurrentLoad(currentCts))
            {
                ShowStatus(KefuBranding.ConnectionFailedMessage, _launchConfig?.KefuWechat, showTesterDownload: false);
            }
        }
        finally
        {
            if (IsCurrentLoad(currentCts))
            {
                ConnectButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Chain of auth snapshot, launch config, chat URL and navigation. A cancelled token surfaces
    /// as OperationCanceledException to the caller above.
    /// </summary>
    private async Task LoadKefuChatAsync(CancellationToken ct)
    {
        var auth = GetCurrentAuthClient();
        // A missing auth client yields a null token, and the launch config is still requested.
        var accessToken = auth?.GetAccessTokenSnapshot();
        var statusText = BuildAuthStatus(auth);
        UpdateAuthBadge(auth);

        // ConfigureAwait(true) keeps the continuation on the UI thread, because controls are
        // updated right after.
        var launch = await _kefuService.FetchLaunchConfigAsync(accessToken, ct).ConfigureAwait(true);
        // A load superseded during the fetch exits here instead of overwriting the newer load's
        // state.
        ct.ThrowIfCancellationRequested();

        if (_closing)
        {
            return;
        }

        _launchConfig = launch;
        // A failed request and a disabled entry both end on the status panel, with text chosen by
        // BuildStatusMessage.
        if (!launch.Success || !launch.Enabled)
        {
            var message = BuildStatusMessage(launch);
            ShowStatus(message, launch.KefuWechat, showTesterDownload: false);
            return;
        }

        // The context passed into the chat URL is built only from the auth-level status text.
        var context = KefuService.BuildSanitizedContext(statusText);
        var chatUrl = KefuService.BuildChatUrl(launch, context);
        if (string.IsNullOrWhiteSpace(chatUrl))
        {
            ShowStatus(KefuBranding.PublicLinkUnavailableMessage, launch.KefuWechat, showTesterDownload: false);
            return;
        }

        _chatUrl = chatUrl;
        ShowLoading("正在加载飞书客服页面...");
        // launch.Server becomes the allowed navigation origin when it parses as an absolute
        // http/https URI.
        await InitializeWebViewAsync(chatUrl, launch.Server, ct).ConfigureAwait(true);
    }

    private async Task PostPreflightDiagnosticToChatAsync(TechnicianPreflightReport report)
    {
        // Nothing is posted unless the chat page is visible.
        if (_closing || WebView.Visibility != Visibility.Visible)
        {
            return;
        }

        try
        {
            var core = WebView.CoreWebView2;
            var allowedUri = _allowedKefuUri;
            var currentUri = TryGetAbsoluteUri(core?.Source);
            // Script is only injected while the page is still on the allowed site, so a diagnostic
            // is never posted into an unrelated page.
            if (core is null || allowedUri is null || currentUri is null || !UrisRepresentSameSite(currentUri, allowedUri))
            {
                return;
            }

            // Both fields are sanitized, then serialized to JSON, which is valid JavaScript
            // expression syntax and can be inlined directly as the postMessage argument.
            var message = JsonSerializer.Serialize(new global::Acceptance.LabelPair(
                TechnicianPreflightEngine.SanitizeDiagnosticText(report.Diagnostic.DiagnosticCode),
                TechnicianPreflightEngine.SanitizeDiagnosticText(report.Diagnostic.SixFieldText)));

            // The target origin is the wildcard, so any listener in the page's window receives the
            // message.
            await core.ExecuteScriptAsync("window.postMessage(" + message + ", '*');").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] PostMessage preflight failed: {ex.Message}");
        }
    }

    private async Task InitializeWebViewAsync(string targetUrl, string? publicLinkOrigin, CancellationToken ct)
    {
        try
        {
            // The core is created only once; later loads reuse it and just navigate again.
            if (WebView.CoreWebView2 is null)
            {
                // A dedicated profile folder under the app data directory keeps this view's
                // browser data separate.
                var userDataFolder = Path.Combine(global::Records.DataPaths.GetDataDirectory(), "WebView2Kefu");
                try
                {
                    // A failure here is only logged, and environment creation is still attempted.
                    Directory.CreateDirectory(userDataFolder);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[KefuChat] Create WebView2 data folder failed: {ex.Message}");
                }

                // The ??= reuses a cached environment; it is rebuilt only after
                // OnRetryInstallClick sets the field to null.
                _webView2Environment ??= await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder).ConfigureAwait(true);
                await WebView.EnsureCoreWebView2Async(_webView2Environment).ConfigureAwait(true);
            }

            ct.ThrowIfCancellationRequested();
            if (_closing)
            {
                return;
            }

            var core = WebView.CoreWebView2;
            if (core is null)
            {
                ShowStatus(KefuBranding.StatusWebViewUnavailable, _launchConfig?.KefuWechat, showTesterDownload: false);
                return;
            }

            // Attaching twice would run each handler twice per event, opening every external link
            // twice.
            if (!_handlersAttached)
            {
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = false;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                _handlersAttached = true;
            }

            // Falls back to the chat URL's own origin when the server value is null or not an
            // absolute http/https URI. It is set before Navigate so OnNavigationStarting sees it
            // for this very navigation.
            _allowedKefuUri = TryGetAbsoluteUri(publicLinkOrigin) ?? TryGetAbsoluteUri(targetUrl);
            core.Navigate(targetUrl);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Only this case reveals RetryButton, which offers the download and install.
            ShowStatus(KefuBranding.StatusWebViewMissingRuntime, _launchConfig?.KefuWechat, showTesterDownload: true);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the outer LoadKefuChatAsync treats it as a superseded load rather than a
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] InitializeWebViewAsync failed: {ex}");
            ShowStatus(KefuBranding.StatusWebViewUnavailable, _launchConfig?.KefuWechat, showTesterDownload: false);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Pop-ups are never opened inside the app. An absolute http/https target goes to the
        // system browser, and anything else is dropped.
        e.Handled = true;
        if (TryGetAbsoluteUri(e.Uri, out _))
        {
            OpenUrl(e.Uri);
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (_closing)
        {
            e.Cancel = true;
            return;
        }

        // Non-http/https schemes and relative or blank addresses are cancelled without being
        // opened anywhere.
        if (!TryGetAbsoluteUri(e.Uri, out var requestedUri) || requestedUri is null)
        {
            e.Cancel = true;
            return;
        }

        var allowedUri = _allowedKefuUri;
        // No allowed origin yet, so the navigation is refused in-app but still offered to the
        // browser.
        if (allowedUri is null)
        {
            e.Cancel = true;
            OpenUrl(e.Uri);
            return;
        }

        // Only scheme, host and port are compared, so any path on the same site stays in-app; a
        // different subdomain counts as external.
        if (!UrisRepresentSameSite(requestedUri, allowedUri))
        {
            e.Cancel = true;
            OpenUrl(e.Uri);
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_closing)
        {
            return;
        }

        if (e.IsSuccess)
        {
            // Success is the only point where the WebView is made visible.
            CollapseStatus();
            return;
        }

        // A cancelled navigation is not treated as a load failure, so it leaves the current panels
        // as they are.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return;
        }

        ShowStatus(KefuBranding.StatusWebViewLoadFailed, _launchConfig?.KefuWechat, showTesterDownload: false);
    }

    private void ShowLoading(string message)
    {
        if (_closing)
        {
            return;
        }

        // Called from continuations that may not be on the UI thread; it re-posts itself through
        // BeginInvoke, and the re-run checks _closing again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => ShowLoading(message)));
            return;
        }

        LoadingText.Text = message;
        LoadingPanel.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
    }

    private void CollapseStatus()
    {
        if (_closing)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(CollapseStatus));
            return;
        }

        LoadingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        WebView.Visibility = Visibility.Visible;
    }

    private void ShowStatus(string text, string? kefuWechat, bool showTesterDownload = false)
    {
        if (_closing)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => ShowStatus(text, kefuWechat, showTesterDownload)));
            return;
        }

        ErrorText.Text = text;
        // The contact line appears only for a non-blank value, trimmed.
        if (!string.IsNullOrWhiteSpace(kefuWechat))
        {
            ErrorDetailText.Text = $"{KefuBranding.ErrorWechatLabel}{kefuWechat.Trim()}";
            ErrorDetailText.Visibility = Visibility.Visible;
        }
        else
        {
            ErrorDetailText.Visibility = Visibility.Collapsed;
        }

        LoadingPanel.Visibility = Visibility.Collapsed;
        WebView.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        // RetryButton is visible only when showTesterDownload is true, which the shown code passes
        // only for the missing-runtime case.
        RetryButton.Visibility = showTesterDownload ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRetryInstallClick(object sender, RoutedEventArgs e)
    {
        if (_installInProgress)
        {
            return;
        }

        _installInProgress = true;
        RetryButton.IsEnabled = false;
        RetryButton.Content = Localization.UiStrings.aSW();
        try
        {
            // Returns null on success, or an error text to show.
            var error = await InstallConnectivityTesterAsync();
            if (_closing)
            {
                return;
            }

            if (error is not null)
            {
                RetryButton.Content = Localization.UiStrings.aSw();
                RetryButton.IsEnabled = true;
                // The error text from the install gets a UiStrings suffix appended and replaces
                // the panel message.
                ErrorText.Text = error + Localization.UiStrings.aSX();
                return;
            }

            RetryButton.Content = Localization.UiStrings.aSx();
            // Clearing both forces the next InitializeWebViewAsync to create a fresh environment
            // and attach handlers again.
            _webView2Environment = null;
            _handlersAttached = false;
            await LoadKefuChatAsync();
        }
        finally
        {
            // Runs on every exit path, so a later click can retry.
            _installInProgress = false;
            if (!_closing)
            {
                RetryButton.IsEnabled = true;
            }
        }
    }

    private void UpdateAuthBadge(AuthClient? auth)
    {
        // A null client counts as a guest.
        var loggedIn = auth?.IsLoggedIn ?? false;
        AuthStatusText.Text = loggedIn ? KefuBranding.DesktopLoggedInLabel : KefuBranding.DesktopGuestLabel;
        HeaderBorder.Background = (Brush)FindResource(loggedIn ? "FileConnectedBadgeBrush" : "FileNeutralBadgeBrush");
        AuthStatusText.Foreground = (Brush)FindResource(loggedIn ? "FileTechBlueBrush" : "TextSecondaryBrush");

        var user = loggedIn
            ? BuildAuthStatus(auth) + KefuBranding.DesktopIdentityVerifiedSuffix
            : KefuBranding.DesktopAnonymousStatusText;
        AuthDetailText.Text = user;
    }

    /// <summary>
    /// Three tiers: guest, logged in without active membership, and entitled.
    /// </summary>
    private static string BuildAuthStatus(AuthClient? auth)
    {
        if (auth is null || !auth.IsLoggedIn)
        {
            return KefuBranding.DesktopAnonymousStatusText;
        }

        if (!auth.IsMembershipActive)
        {
            return KefuBranding.DesktopLoggedInStatusText;
        }

        return KefuBranding.DesktopEntitledStatusText;
    }

    /// <summary>
    /// A non-blank server message wins. Otherwise a failed request gets the connection-failure
    /// text, and a successful but disabled entry gets the link-unavailable text.
    /// </summary>
    private static string BuildStatusMessage(KefuLaunchConfig launch)
    {
        if (!string.IsNullOrWhiteSpace(launch.ErrorMessage))
        {
            return launch.ErrorMessage.Trim();
        }

        if (!launch.Success)
        {
            return KefuBranding.ConnectionFailedMessage;
        }

        return KefuBranding.PublicLinkUnavailableMessage;
    }

    private static AuthClient? GetCurrentAuthClient()
    {
        // Returns null when the running application is not App, or when reading the auth client
        // throws.
        if (Application.Current is not App)
        {
            return null;
        }

        try
        {
            return App.MainViewModel.Auth;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Access auth client failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads a file from WebView2RuntimeUri into the log directory, checks it, runs it and
    /// waits for it to exit. It returns null on success or a UiStrings error text otherwise; the
    /// downloaded file is deleted on every path.
    /// </summary>
    private static async Task<string?> InstallConnectivityTesterAsync()
    {
        var downloadsPath = global::Records.DataPaths.GetLogDirectory();
        // A GUID in "N" format adds 32 hex digits, so each run gets a fresh name;
        // FileMode.CreateNew would fail on an existing file.
        var packagePath = Path.Combine(downloadsPath, $"{KefuBranding.PackageFileBaseName}{Guid.NewGuid():N}{KefuBranding.PackageFileExtension}");
        try
        {
            Directory.CreateDirectory(downloadsPath);

            using var fetcher = new HttpAssetStreamFetcher(timeout: TimeSpan.FromMinutes(10));
            var packageUri = new Uri(WebView2RuntimeUri, UriKind.Absolute);
            if (!OnDemandAssetValidation.IsSecureDownloadUri(packageUri))
            {
                return Localization.UiStrings.aSL();
            }

            using var response = await fetcher.OpenReadAsync(packageUri).ConfigureAwait(true);
            // Checked again against the final URI, so a redirect to a non-passing address is
            // rejected.
            if (!OnDemandAssetValidation.IsSecureDownloadUri(response.FinalUri))
            {
                return Localization.UiStrings.aSl();
            }

            // The "is >" pattern is false for a null ContentLength, so an unknown length falls
            // through to the running count in the loop.
            if (response.ContentLength is > MaxTesterInstallerBytes)
            {
                return Localization.UiStrings.aSM();
            }

            var buffer = new byte[81920];
            long copied = 0;
            await using (var target = new FileStream(packagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                while (true)
                {
                    var read = await response.Content.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(true);
                    if (read == 0)
                    {
                        break;
                    }

                    copied += read;
                    // Example: 128 full reads of 81,920 bytes total exactly 10,485,760, which is
                    // still allowed; one more byte fails. Returning here disposes the stream, and
                    // the finally deletes the partial file.
                    if (copied > MaxTesterInstallerBytes)
                    {
                        return Localization.UiStrings.aSM();
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(true);
                }

                await target.FlushAsync().ConfigureAwait(true);
            }

            using (var stream = File.OpenRead(packagePath))
            {
                var header = new byte[2];
                // "MZ" are the first two bytes of a Windows executable; a short read or any other
                // header is rejected before anything is launched.
                if (stream.Read(header, 0, header.Length) != 2 || header[0] != (byte)'M' || header[1] != (byte)'Z')
                {
                    return Localization.UiStrings.aSm();
                }
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = packagePath,
                UseShellExecute = true,
            };

            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                return Localization.UiStrings.aSN();
            }

            // Waits for the process to end; a non-zero exit code is reported with its value.
            await process.WaitForExitAsync().ConfigureAwait(true);
            if (process.ExitCode != 0)
            {
                return $"{Localization.UiStrings.aSn()}{process.ExitCode}{Localization.UiStrings.aSO()}";
            }

            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Install tester package failed: {ex.Message}");
            return Localization.UiStrings.aSo();
        }
        finally
        {
            // Runs after success too, once the process has exited, so the file never stays on
            // disk.
            try
            {
                if (File.Exists(packagePath))
                {
                    File.Delete(packagePath);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[KefuChat] Cleanup tester package failed: {ex.Message}");
            }
        }
    }

    private void SetPreflightBusy(bool busy)
    {
        // The flag always follows the argument, but the buttons are touched only while the window
        // is open.
        _preflightBusy = busy;
        if (!_closing)
        {
            RunPreflightButton.IsEnabled = !busy;
            ExportButton.IsEnabled = !busy;
            PreflightButton.IsEnabled = !busy;
        }
    }

    private bool IsCurrentLoad(CancellationTokenSource cts)
    {
        // A load is current only if the window is open and its CTS is still the latest one.
        return !_closing && ReferenceEquals(_currentLoadCts, cts);
    }

    private static void OpenUrl(string url)
    {
        // Anything other than an absolute http/https address is ignored.
        if (!TryGetAbsoluteUri(url, out var uri) || uri is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[KefuChat] Open URL failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uri.Port yields the scheme's default when none is written, so an https address with an
    /// explicit 443 matches one without a port.
    /// </summary>
    private static bool UrisRepresentSameSite(Uri source, Uri target)
    {
        return string.Equals(source.Scheme, target.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(source.Host, target.Host, StringComparison.OrdinalIgnoreCase) &&
               source.Port == target.Port;
    }

    private static Uri? TryGetAbsoluteUri(string? uriText)
    {
        return TryGetAbsoluteUri(uriText, out var uri) ? uri : null;
    }

    /// <summary>
    /// Accepts only absolute http or https URIs; on any other input the out value stays null.
    /// </summary>
    private static bool TryGetAbsoluteUri(string? uriText, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(uriText) || !Uri.TryCreate(uriText, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = parsed;
        return true;
    }
}
