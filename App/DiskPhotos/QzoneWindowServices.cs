using System.Windows;
using System.Windows.Threading;
using AdbBackup;
using WeChatDecrypt.Desktop.Views;

// The user-facing services that App.xaml.cs hands to the QZone view model:
// the password prompt, the export confirmation and the UI-thread runner.

namespace App.DiskPhotos
{
    /// <summary>
    /// Asks the user for the password in the program's password dialog; a cancelled dialog gives
    /// an empty string.
    /// </summary>
    internal sealed class PasswordDialogRequester : ITokenRequester
    {
        public Task<string> RequestTokenAsync(CancellationToken cancellationToken) =>
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IosBackupPasswordWindow dialog = new(string.Empty) { Owner = Application.Current.MainWindow, Title = "密码" };
                return dialog.ShowDialog() == true ? dialog.EnteredPassword : string.Empty;
            }, DispatcherPriority.Normal, cancellationToken).Task;
    }

    /// <summary>
    /// Shows the export about to run (target, item and album counts) and lets the user confirm it.
    /// </summary>
    internal sealed class ExportConfirmationLoader : IAsyncLoader
    {
        public Task<bool> LoadAsync(ExportPrompt request, CancellationToken cancellationToken) =>
            Application.Current.Dispatcher.InvokeAsync(() =>
                MessageBox.Show($"{request.Label} ({request.ItemCount} / {request.GroupCount})", request.Target.ToString(),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK,
                DispatcherPriority.Normal, cancellationToken).Task;
    }

    /// <summary>
    /// Runs view-model updates on the window's dispatcher.
    /// </summary>
    internal sealed class DispatcherActionRunner : IActionRunner
    {
        private readonly Dispatcher dispatcher;

        internal DispatcherActionRunner(Dispatcher dispatcher) => this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        public Task RunAsync(Action action, CancellationToken cancellationToken) =>
            dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task;
    }
}
