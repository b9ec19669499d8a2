/*
 * Dialog that starts the device preflight run as soon as it loads and records whether the user
 * chose to continue.
 */
using System.Windows;
using System.Windows.Input;
using App.DiskPhotos;

namespace WeChatDecrypt.Desktop.Views;

public partial class ConnectionPreflightWindow
{
    private readonly DevicePreflightViewModel _viewModel;

    internal ConnectionPreflightWindow(DevicePreflightViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.RunCommand.Execute(null);
    }

    /// <summary>
    /// True only once the continue handler has run; any other way of closing the dialog leaves it
    /// false.
    /// </summary>
    internal bool IsAccepted { get; private set; }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        IsAccepted = true;
        DialogResult = true;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e) => DragMove();

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
