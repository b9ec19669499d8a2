using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WeChatDecrypt.Desktop.ViewModels;
using App.DiskPhotos;
using Localization;

namespace WeChatDecrypt.Desktop.Views;

public partial class VendorNoRootAcquisitionWindow : Window
{
    private readonly PreflightViewModel _viewModel;
    /// <summary>
    /// Set when a close is refused during acquisition. The close is retried once HasAcquisition
    /// turns false.
    /// </summary>
    private bool _closeAfterStop;

    internal VendorNoRootAcquisitionWindow(PreflightViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += (_, _) => viewModel.RunPreflightCommand().Execute(null);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Refuse the close and stop acquisition first. OnViewModelPropertyChanged finishes the
        // close after the stop.
        if (_viewModel.HasAcquisition())
        {
            e.Cancel = true;
            _closeAfterStop = true;
            _viewModel.ResetAcquisition();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.ResetAcquisition();
        // Not awaited, so the window closes without waiting for the five-second limit.
        _viewModel.DisposeHotspotAsync(TimeSpan.FromSeconds(5));
        base.OnClosed(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so clearing the secret in the view model has to be
        // mirrored by clearing the box here.
        if (e.PropertyName == nameof(PreflightViewModel.PrimarySecret)
            && _viewModel.PrimarySecret().Length == 0)
        {
            passwordBox.Clear();
            return;
        }

        if (e.PropertyName == nameof(PreflightViewModel.HasAcquisition)
            && _closeAfterStop
            && !_viewModel.HasAcquisition())
        {
            // Deferred so Close runs after this property notification returns, not re-entering
            // OnClosing from inside it.
            Dispatcher.BeginInvoke(Close);
            return;
        }

        // Focus requests are honoured only in the matching waiting state.
        if (e.PropertyName == "ExportPasswordFocusRequest"
            && _viewModel.IsWaitingForUser())
        {
            FocusVisibleControl(passwordBox);
            return;
        }

        if (e.PropertyName == "ImportPasswordFocusRequest"
            && _viewModel.IsWaitingForDevice())
        {
            FocusVisibleControl(codeTextBox);
        }
    }

    private void FocusVisibleControl(UIElement control)
    {
        void FocusIfPossible()
        {
            if (control.IsVisible && !control.IsKeyboardFocusWithin)
            {
                control.Focus();
            }
        }

        // Input priority lets pending layout finish first, so a just-shown control can report
        // IsVisible. A control that is still hidden is skipped.
        Dispatcher.InvokeAsync(FocusIfPossible, DispatcherPriority.Input);
    }

    private void ExportPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // One-way copy from box to view model on every change.
        _viewModel.PrimarySecret(passwordBox.Password);
    }

    private void PasswordBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled keeps Enter from reaching other handlers, but only when the submit actually ran.
        if (e.Key == Key.Enter && _viewModel.SubmitCredentialCommand().CanExecute(null))
        {
            _viewModel.SubmitCredentialCommand().Execute(null);
            e.Handled = true;
        }
    }

    private void RunTcpChannelPreflight_Click(object sender, RoutedEventArgs e)
    {
        var window = new ConnectionPreflightWindow(_viewModel.CreatePreflightPageModel())
        {
            Owner = this
        };

        // Collection starts only if the dialog returned true and the preflight was accepted.
        if (window.ShowDialog() == true && window.IsAccepted)
        {
            CollectOverTcp();
        }
    }

    private void CollectOverTcp_Click(object sender, RoutedEventArgs e)
    {
        CollectOverTcp();
    }

    private void CollectOverTcp()
    {
        var window = new LanBackupTransferWindow(_viewModel.CreateLanTransferModel())
        {
            Owner = this
        };

        if (window.ShowDialog() != true || window.CompletedBackupPaths.Count == 0)
        {
            return;
        }

        // Only the folder of the first completed backup is used. GetDirectoryName returns null for
        // a root path, which ends here without a message.
        var outputPath = Path.GetDirectoryName(window.CompletedBackupPaths[0]);
        if (outputPath is null)
        {
            return;
        }

        _viewModel.DeviceSerial(outputPath);
        MessageBox.Show(this, UiStrings.bF() + outputPath, UiStrings.bf(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
