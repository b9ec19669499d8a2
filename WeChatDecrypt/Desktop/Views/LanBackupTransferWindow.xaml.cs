/*
 * Runs a modal window that receives backups over the local network. When loaded, it starts the
 * view model and polls it every 250 ms on a background-priority dispatcher timer. It closes with
 * DialogResult true once the view model reports completed paths. The timer and view model live as
 * long as the window: closing stops the timer and disposes the view model. Choosing an output
 * folder pauses polling while the folder dialog is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using App.DiskPhotos;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// 局域网接收备份窗口。窗口只负责会话码展示、文件夹选择与进度绑定。
/// </summary>
public partial class LanBackupTransferWindow : Window
{
    private readonly LanBackupViewModel _state;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts as an empty array, so callers reading CompletedBackupPaths after a cancelled window
    /// get an empty list, not null.
    /// </summary>
    private IReadOnlyList<string> _completedBackupPaths = System.Array.Empty<string>();

    internal LanBackupTransferWindow(LanBackupViewModel state)
    {
        _state = state;
        InitializeComponent();
        DataContext = state;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _timer.Tick += (_, _) =>
        {
            // Transfers are refreshed first so that CanFinalize reflects the latest state before
            // completion is attempted.
            _state.RefreshTransfers();
            if (_state.CanFinalize)
            {
                Complete();
            }
        };
        Loaded += (_, _) =>
        {
            _state.Start();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            _state.Dispose();
        };
    }

    /// <summary>传输完成后得到的备份路径。</summary>
    public IReadOnlyList<string> CompletedBackupPaths
    {
        get => _completedBackupPaths;
        private set => _completedBackupPaths = value;
    }

    private async void OnSelectFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = UiText.Selection.BackupUpdated
        };
        if (Directory.Exists(_state.OutputDirectory))
        {
            dialog.InitialDirectory = _state.OutputDirectory;
        }
        // 进度计时器在对话框期间停掉，避免模态消息循环里堆积 Tick。
        _timer.Stop();
        try
        {
            if (dialog.ShowDialog(this) == true)
            {
                await _state.ChangeOutputDirectoryAsync(dialog.FolderName);
            }
        }
        finally
        {
            // The timer restarts only while the window is still shown, so a window closed during
            // the await is not polled again.
            if (IsVisible)
            {
                _timer.Start();
            }
        }
    }

    private void OnCopyCode(object sender, RoutedEventArgs e)
    {
        // Clipboard failures surface as ExternalException; they are reported in the detail text
        // instead of being thrown.
        try
        {
            Clipboard.SetText(_state.SessionId);
            _state.SetDetailText(UiText.Common.Copied);
        }
        catch (ExternalException)
        {
            _state.SetDetailText(UiText.Common.CopyFailed);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Complete();
    }

    private void Complete()
    {
        var completedBackupPaths = _state.CompletedPaths;
        // Both the close button and the timer come here; with no completed paths the window stays
        // open, so closing does nothing until a backup has arrived.
        if (completedBackupPaths.Count == 0)
        {
            return;
        }

        CompletedBackupPaths = completedBackupPaths;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }
}
