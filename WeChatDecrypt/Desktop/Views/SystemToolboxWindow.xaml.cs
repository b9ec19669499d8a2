/*
 * Window for a set of maintenance tools whose state lives in the view model. The code-behind only
 * opens folder and file pickers and passes the chosen paths to the view model. On load it
 * refreshes the footprint list once if that list is empty and the view model is idle. Back raises
 * ReturnHomeRequested for whoever owns the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.DiskPhotos;

namespace WeChatDecrypt.Desktop.Views;

public partial class SystemToolboxWindow : Window
{
    private readonly MaintenanceViewModel _viewModel;

    internal SystemToolboxWindow(MaintenanceViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    public event EventHandler? ReturnHomeRequested;

    /// <summary>
    /// Returns the task from the view model's CancelAndWait rather than loading anything itself.
    /// </summary>
    internal Task LoadAsync()
    {
        return _viewModel.CancelAndWait();
    }

    private void Back(object sender, RoutedEventArgs e)
    {
        ReturnHomeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ChooseDestination(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择微信数据文件夹",
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SetDestinationPath(dialog.FolderName);
        }
    }

    private void ChooseDuplicateSearchPath(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择微信账号文件夹",
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SetDuplicateSearchPath(dialog.FolderName);
        }
    }

    private void ChooseLargeFileSearchPath(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择微信数据文件夹",
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SetLargeFileSearchPath(dialog.FolderName);
        }
    }

    /// <summary>
    /// Several files may be chosen at once, and all selected names go to AddShredFiles in one call.
    /// </summary>
    private void ChooseShredFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择语音文件",
            Multiselect = true,
            Filter = "语音文件|*.silk;*.dat;*.amr;*.wav;*.mp3|全部文件|*.*",
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.AddShredFiles(dialog.FileNames);
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both conditions are checked, so reloading the window neither refills a list that already
        // has entries nor starts a refresh while the view model is not idle.
        if (_viewModel.Footprints.Count == 0 && _viewModel.IsIdle)
        {
            _viewModel.RefreshFootprintsCommand.Execute(null);
        }
    }
}
