using System.Windows;
using Microsoft.Win32;
using App.DiskPhotos;
using Localization;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// 文件恢复窗口。
/// 负责拖拽文件/文件夹、手动选择加密文件、选择解密目录和触发解密。
/// </summary>
public partial class FileRepairWindow : Window
{
    // 本类对 _viewModel 的实现或协调。
    private readonly RecoveryViewModel _viewModel;

    // 本类对 ReturnHomeRequested 的实现或协调。
    public event EventHandler? ReturnHomeRequested;


    // 本类构造，把依赖和初始状态接好。
    internal FileRepairWindow(RecoveryViewModel viewModel)
    {
        // 保存 _viewModel 供后续使用。
        _viewModel = viewModel;
        // 读取组件树定义，还原所有 UI 控件。
        InitializeComponent();
        // 上下文绑定到 ViewModel，界面控件直接取属性值。
        DataContext = viewModel;
        // The view model hands its list and commands out through methods, which bindings can't read.
        FileList.ItemsSource = viewModel.GetFiles();
        StartButton.Command = viewModel.GetStartCommand();
        CancelButton.Command = viewModel.GetCancelCommand();
        RemoveButton.Command = viewModel.GetRemoveCommand();
        ClearButton.Command = viewModel.GetClearCommand();
        OpenFolderButton.Command = viewModel.GetOpenFolderCommand();
    }


    // 交给 ViewModel 取消当前流程并返回对应任务。
    internal Task RunRepairAsync()
    {
        // Returns the task from CancelAndGetTask as is. The window adds no work before or after
        // it, and callers await the view model's task directly.
        return _viewModel.CancelAndGetTask();
    }


    // 对应界面上的 WindowChrome_OnHomeClicked 按钮交互。
    private void WindowChrome_OnHomeClicked(object sender, RoutedEventArgs e)
    {
        // 通知订阅者当前事件已经触发。
        ReturnHomeRequested?.Invoke(this, EventArgs.Empty);
    }


    // 本类对 OnPreviewDragOver 的实现或协调。
    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Effects 属性用当前条件或计算结果。
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Handled 属性用当前条件或计算结果。
        e.Handled = true;
    }


    // 本类对 OnPreviewDrop 的实现或协调。
    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        // 赋值 Handled，把本次流程需要保存或传递的字段放进对象方便后续读取。
        e.Handled = true;
        // 拖入的不是文件列表时直接返回。
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] items)
        {
            // The early return still leaves e.Handled true, so text or other non-file data dropped
            // here is swallowed in the preview phase and never reaches child controls. A null or
            // non-array payload also ends here. Past this point, blank entries are filtered
            // lazily, so AddPaths may receive an empty sequence when every dropped path is blank.
            return;
        }

        // 把非空路径交给 AddPaths。
        _viewModel.AddPaths(items.Where(item => !string.IsNullOrWhiteSpace(item)));
    }


    // 调用 BrowseFiles_OnClick 执行这段逻辑。
    private void BrowseFiles_OnClick(object sender, RoutedEventArgs e)
    {
        // 本方法第1行：声明 dialog。
        var dialog = new OpenFileDialog
        {
            // Title 属性用当前条件或计算结果。
            Title = UiStrings.SelectInputFiles,
            // Multiselect 属性用当前条件或计算结果。
            Multiselect = true,
            // Filter 属性用当前条件或计算结果。
            Filter = UiStrings.WeChatFileFilter,
        };

        // 如果 ShowDialog(this) 满足要求，就这里处理。
        if (dialog.ShowDialog(this) == true)
        {
            // 调用 AddPaths 执行这步。
            _viewModel.AddPaths(dialog.FileNames);
        }
    }


    // 调用 BrowseFolder_OnClick 执行这段逻辑。
    private void BrowseFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // 本方法第1行：声明 dialog。
        var dialog = new OpenFolderDialog
        {
            // 赋值 Title，把本次流程需要保存或传递的字段放进对象方便后续读取。
            Title = UiStrings.SelectInputFolder,
        };

        // 如果 ShowDialog(this) 满足要求，就这里处理。
        if (dialog.ShowDialog(this) == true)
        {
            // 调用 SetDefaultFolder 执行这步。
            _viewModel.SetDefaultFolder(dialog.FolderName);
        }
    }


    // 对应界面上的 BrowseImportChat_OnClick 按钮交互。
    private void BrowseImportChat_OnClick(object sender, RoutedEventArgs e)
    {
        // 本方法第1行：声明 dialog。
        var dialog = new OpenFileDialog
        {
            // Title 属性用当前条件或计算结果。
            Title = UiStrings.SelectChatHistoryJson,
            // Filter 属性用当前条件或计算结果。
            Filter = UiStrings.ChatHistoryFileFilter,
        };

        // 如果 ShowDialog(this) 满足要求，就这里处理。
        if (dialog.ShowDialog(this) == true)
        {
            // 调用 SetSourcePath 执行这步。
            _viewModel.SetSourcePath(dialog.FileName);
        }
    }


    // 调用 ClearImportChat_OnClick 执行这段逻辑。
    private void ClearImportChat_OnClick(object sender, RoutedEventArgs e)
    {
        // 调用 SetSourcePath 执行这步。
        _viewModel.SetSourcePath(string.Empty);
    }
}
