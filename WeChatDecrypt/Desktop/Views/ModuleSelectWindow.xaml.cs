using System.Windows;
using System.Windows.Controls;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// The module cards after sign-in: choosing a card asks App to open its workspace; the header shows
/// the licence state, and activation, membership refresh and logout are handed back to App.
/// </summary>
public partial class ModuleSelectWindow : Window
{
    private readonly LicenseService _licenseService;
    private readonly AuthClient _authClient;
    private readonly string _machineHash;
    private readonly IReadOnlyList<ModuleCardInfo> _modules;

    public ModuleSelectWindow(LicenseService licenseService, AuthClient authClient, string machineHash, IReadOnlyList<ModuleCardInfo> modules)
    {
        _licenseService = licenseService;
        _authClient = authClient;
        _machineHash = machineHash;
        _modules = modules;
        InitializeComponent();
        ModuleCards.ItemsSource = modules;
        RefreshLicenseHeader();
    }

    public event EventHandler<ProductModule>? WorkspaceChosen;

    public event EventHandler? LogoutRequested;

    public event EventHandler? MembershipChanged;

    public void RefreshLicenseHeader()
    {
        LicenseHeaderText.Text = ProductShell.BuildHeaderLicenseText(_licenseService, _authClient);
    }

    public void ShowHint(string hint)
    {
        HintText.Text = hint;
    }

    private void OnModuleCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ModuleCardInfo card) return;
        // An unavailable, missing or duplicated card only shows the hint.
        if (!ProductShell.TryEnterModule(_modules, card.Module, out var hint))
        {
            ShowHint(hint);
            return;
        }

        WorkspaceChosen?.Invoke(this, card.Module);
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var window = new LicenseActivationWindow(_machineHash) { Owner = this };
        if (window.ShowDialog() != true) return;
        var result = _licenseService.Activate(window.EnteredCode);
        ShowHint(result.Message);
        RefreshLicenseHeader();
        if (result.Succeeded)
        {
            MembershipChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async void OnRefreshMembershipClick(object sender, RoutedEventArgs e)
    {
        var result = await _authClient.GetMembershipAsync();
        ShowHint(result.Success ? string.Empty : result.Message ?? string.Empty);
        RefreshLicenseHeader();
        MembershipChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }
}
