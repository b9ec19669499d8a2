using System.ComponentModel;
using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;
using App.DiskPhotos;

namespace WeChatDecrypt.Desktop.Views;

public partial class ThirdPartyBackupRecoveryWindow : Window
{
    private readonly ThirdPartyBackupRecoveryViewModel _viewModel;

    internal ThirdPartyBackupRecoveryWindow(ThirdPartyBackupRecoveryViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        // The view model hands its lists and commands out through methods, which bindings can't read.
        SourceBox.ItemsSource = viewModel.GetSources().Select(source => source.Name).ToList();
        SourceBox.SelectedIndex = viewModel.GetSelectedSourceIndex();
        BackupList.ItemsSource = viewModel.GetBackups();
        BrowseButton.Command = viewModel.GetBrowseCommand();
        RefreshButton.Command = viewModel.GetRefreshCommand();
        ScanButton.Command = viewModel.GetScanCommand();
        ExtractButton.Command = viewModel.GetExtractCommand();
        DecryptButton.Command = viewModel.GetDecryptCommand();
        RecoverButton.Command = viewModel.GetRecoverCommand();
        ExportButton.Command = viewModel.GetExportCommand();
        CancelButton.Command = viewModel.GetCancelCommand();
        BrowseButton.Visibility = viewModel.HasFolderPicker() ? Visibility.Visible : Visibility.Collapsed;
        viewModel.PropertyChanged += (_, _) => ShowState();
        ShowState();
    }

    /// <summary>
    /// Copies the view model's texts, lists and flags onto the window. Its property names are hidden
    /// text, so this runs on any change.
    /// </summary>
    private void ShowState()
    {
        BackupList.Visibility = _viewModel.HasDiscoveredBackups() ? Visibility.Visible : Visibility.Collapsed;
        ProgressIndicator.Visibility = _viewModel.GetHasProgress() ? Visibility.Visible : Visibility.Collapsed;
        FinishedMark.IsChecked = _viewModel.GetIsFinished();
        DetailText.Text = _viewModel.GetDetailText();
        ExportFolderText.Text = _viewModel.GetExportFolder();
        StatusText.Text = _viewModel.GetStatusMessage();
        ErrorText.Text = _viewModel.GetErrorText();
        // Written only when it differs, so a path being typed keeps its caret.
        if (InputPathBox.Text != _viewModel.GetInputPath())
            InputPathBox.Text = _viewModel.GetInputPath();
        WarningList.ItemsSource = _viewModel.GetWarnings();
        SummaryList.ItemsSource = _viewModel.GetSummaries();
        ItemList.ItemsSource = _viewModel.GetItems();
        LogText.Text = _viewModel.GetLogText();
    }

    private void SourceBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _viewModel.SelectSource(SourceBox.SelectedIndex);

    private void InputPathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => _viewModel.SetInputPath(InputPathBox.Text);

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.SetPassword(PasswordInput.Password);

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
