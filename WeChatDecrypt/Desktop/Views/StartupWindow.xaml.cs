/*
 * Startup dialog that shows the machine hash and licence status and lets the user continue by
 * account login, activation code or demo mode. Each successful path sets Result and sets
 * DialogResult to true, which closes the dialog. If the window closes any other way, Result stays
 * Cancelled. Failures show their message in errorText through ShowAuthHint.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.Views;

public partial class StartupWindow : Window
{
    private readonly LicenseService _licenseService;
    private readonly AuthClient _authClient;
    /// <summary>
    /// Defaults to Cancelled so a dialog closed without a successful choice reports cancellation.
    /// </summary>
    private StartupResult _result = StartupResult.Cancelled;

    public StartupWindow(LicenseService licenseService, AuthClient authClient, string machineHash, string? initialMessage = null)
    {
        InitializeComponent();
        _licenseService = licenseService;
        _authClient = authClient;
        machineHashTextBox.Text = machineHash;
        versionText.Text = "版本 " + UpdateService.GetCurrentVersion();
        // Only the NotActivated status gets its own wording; every other status shows the service's
        // text.
        statusText.Text = licenseService.Status == LicenseStatus.NotActivated ? "未发现授权" : licenseService.StatusText;
        hintText.Text = licenseService.Status switch
        {
            LicenseStatus.Expired => "激活码已过期，可购买新的激活码",
            LicenseStatus.MachineMismatch => "激活码不匹配当前机器",
            _ => "联系客服购买激活码，或输入激活码使用完整功能",
        };
        if (!string.IsNullOrEmpty(initialMessage)) ShowAuthHint(initialMessage);
    }

    public StartupResult Result
    {
        get => _result;
        private set => _result = value;
    }

    private void CopyMachineHashButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(machineHashTextBox.Text);
    }

    private async void AccountLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // The username is trimmed but the password is used exactly as typed; if either is empty,
        // the method stops before any login call.
        var username = accountTextBox.Text?.Trim() ?? string.Empty;
        var password = passwordBox.Password ?? string.Empty;
        if (username.Length == 0 || password.Length == 0)
        {
            ShowAuthHint("请输入账号和密码");
            return;
        }

        // The login button stays disabled while the await is pending, so a second click cannot
        // start another login.
        SetBusy(true);
        var login = await _authClient.LoginAsync(username, password);
        SetBusy(false);
        if (login.Success)
        {
            Result = StartupResult.Activated;
            DialogResult = true;
        }
        else
        {
            // On failure the password box is cleared so the user retypes it, while the username is
            // kept.
            passwordBox.Password = string.Empty;
            ShowAuthHint(login.Message);
        }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseActivationWindow(machineHashTextBox.Text) { Owner = this };
        // Anything but an explicit true from the activation dialog, including closing it, leaves
        // this window open and unchanged.
        if (window.ShowDialog() != true) return;
        var result = _licenseService.Activate(window.EnteredCode);
        if (result.Succeeded)
        {
            Result = StartupResult.Activated;
            DialogResult = true;
        }
        else
        {
            ShowAuthHint(result.Message);
        }
    }

    private void DemoButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StartupResult.Demo;
        DialogResult = true;
    }

    private void KefuButton_Click(object sender, RoutedEventArgs e)
    {
        new KefuChatWindow { Owner = this }.ShowDialog();
    }

    private void SetBusy(bool busy)
    {
        loginButton.IsEnabled = !busy;
        loginButton.Content = busy ? "登录中..." : "登录";
    }

    private void ShowAuthHint(string message)
    {
        errorText.Text = message;
        errorText.Visibility = Visibility.Visible;
    }
}
