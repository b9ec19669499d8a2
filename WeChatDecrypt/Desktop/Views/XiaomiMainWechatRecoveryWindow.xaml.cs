using System.ComponentModel;
using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;
using RecoveryWorkflow;

namespace WeChatDecrypt.Desktop.Views;

public partial class XiaomiMainWechatRecoveryWindow : Window
{
    private readonly RecoveryViewModel _viewModel;
    private bool _initialStepStarted;

    internal XiaomiMainWechatRecoveryWindow(RecoveryViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the catalog is loaded only on the first.
        if (_initialStepStarted)
        {
            return;
        }

        _initialStepStarted = true;
        await _viewModel.LoadCatalogAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused while busy and unfinished, and OpenCommand runs instead when it can.
        if (_viewModel.IsBusy && !_viewModel.IsFinished)
        {
            e.Cancel = true;
            if (_viewModel.OpenCommand.CanExecute(null))
            {
                _viewModel.OpenCommand.Execute(null);
            }

            return;
        }

        base.OnClosing(e);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
