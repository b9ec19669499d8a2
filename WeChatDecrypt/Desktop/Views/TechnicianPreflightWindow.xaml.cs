using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;
using Localization;

namespace WeChatDecrypt.Desktop.Views;

public partial class TechnicianPreflightWindow : Window
{
    private readonly TechnicianPreflightViewModel _viewModel;

    public TechnicianPreflightWindow()
    {
        InitializeComponent();
        _viewModel = new TechnicianPreflightViewModel();
        DataContext = _viewModel;
        // InitializeAsync reads Owner, so it runs on Loaded, after the caller has had a chance to
        // set Owner.
        Loaded += async (_, _) => await InitializeAsync();
        _viewModel.LaunchMainAppRequested += OnLaunchMainApp;
    }

    public event EventHandler? LaunchMainAppRequested;

    private async Task InitializeAsync()
    {
        if (Owner is KefuChatWindow)
        {
            actionButton.Content = UiStrings.aTE();
        }

        await _viewModel.InitializeAsync();
    }

    private void OnLaunchMainApp(object? sender, EventArgs e)
    {
        // When opened from KefuChatWindow, the launch request is not forwarded and the window only
        // closes.
        if (Owner is not KefuChatWindow)
        {
            LaunchMainAppRequested?.Invoke(this, EventArgs.Empty);
        }

        // A close requested before the window has loaded is skipped.
        if (IsLoaded)
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.LaunchMainAppRequested -= OnLaunchMainApp;
        base.OnClosed(e);
    }
}
