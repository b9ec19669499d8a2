using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.Views;

// 本类对 ExportChatDialogWindow 的实现或协调。
public partial class ExportChatDialogWindow : Window
{
    // 本类构造，把依赖和初始状态接好。
    public ExportChatDialogWindow(ExportChatDialogViewModel viewModel)
    {
        // 读取组件树定义，还原所有 UI 控件。
        InitializeComponent();
        // 上下文绑定到 ViewModel，界面控件直接取属性值。
        DataContext = viewModel;
    }

    // 调用 CloseButton_OnClick 执行这段逻辑。
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // 赋值 DialogResult，把本次流程需要保存或传递的字段放进对象方便后续读取。
        DialogResult = true;
    }
}
