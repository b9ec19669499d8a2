using System.ComponentModel;
using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;
using App.DiskPhotos;

namespace WeChatDecrypt.Desktop.Views;

public partial class ThirdPartyBackupRecoveryWindow : Window
{
    private readonly RecoveryViewModel2 _viewModel;

    internal ThirdPartyBackupRecoveryWindow(RecoveryViewModel2 viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// While busy, closing is refused and a cancel is requested instead, so the user has to close
    /// again once the work has stopped.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_viewModel.GetIsBusy())
        {
            e.Cancel = true;
            if (_viewModel.GetCancelCommand().CanExecute(null))
            {
                _viewModel.GetCancelCommand().Execute(null);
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
