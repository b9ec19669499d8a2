using System.Windows;
using System.Windows.Input;
using Localization;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// 单独承载 iOS 备份密码输入的模态窗口。
/// 用户点击主界面恢复按钮后在此弹出输入备份密码，提交后关闭。
/// </summary>
public partial class IosBackupPasswordWindow : Window
{
    // 本类对 EnteredPassword 的实现或协调。
    public string EnteredPassword { get; private set; }

    // 本类构造，把依赖和初始状态接好。
    public IosBackupPasswordWindow(string errorMessage)
    {
        // 读取组件树定义，还原所有 UI 控件。
        InitializeComponent();
        // 如果 string.IsNullOrWhiteSpace(errorMessage) 满足要求，就这里处理。
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            // 赋值 Text，把本次流程需要保存或传递的字段放进对象方便后续读取。
            ErrorText.Text = errorMessage;
            // 赋值 Visibility，把本次流程需要保存或传递的字段放进对象方便后续读取。
            ErrorText.Visibility = Visibility.Visible;
        }


        // 绑定 Loaded 事件，窗口完成相关时机时触发处理逻辑。
        Loaded += (_, _) => PasswordInput.Focus();
    }

    // 调用 ConfirmButton_OnClick 执行这段逻辑。
    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        // 如果 Length 满足要求，就这里处理。
        if (PasswordInput.Password.Length == 0)
        {
            // 赋值 Text，把本次流程需要保存或传递的字段放进对象方便后续读取。
            ErrorText.Text = UiStrings.IosBackupPasswordRequired;
            // 赋值 Visibility，把本次流程需要保存或传递的字段放进对象方便后续读取。
            ErrorText.Visibility = Visibility.Visible;
            // 把 Focus 交给当前对象继续处理。
            PasswordInput.Focus();
            // Only a zero-length password is rejected, so whitespace-only input passes. Returning
            // without setting DialogResult keeps the modal open, and pressing Enter reaches this
            // same check. EnteredPassword stays unset until a confirm succeeds, so read it only
            // when ShowDialog returns true.
            return;
        }

        // 赋值 EnteredPassword，把本次流程需要保存或传递的字段放进对象方便后续读取。
        EnteredPassword = PasswordInput.Password;
        // 赋值 DialogResult，把本次流程需要保存或传递的字段放进对象方便后续读取。
        DialogResult = true;
    }

    // 取消输入备份密码。
    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        // 赋值 DialogResult，把本次流程需要保存或传递的字段放进对象方便后续读取。
        DialogResult = false;
    }

    // 本类对 PasswordInput_OnKeyDown 的实现或协调。
    private void PasswordInput_OnKeyDown(object sender, KeyEventArgs e)
    {
        // 如果 Key 满足要求，就这里处理。
        if (e.Key == Key.Enter)
        {
            // 调用 ConfirmButton_OnClick 执行这步。
            ConfirmButton_OnClick(sender, e);
            // 赋值 Handled，把本次流程需要保存或传递的字段放进对象方便后续读取。
            e.Handled = true;
        }
    }

    // 关闭窗口时清空密码框。
    protected override void OnClosed(EventArgs e)
    {
        // 调用 Clear 执行这步。
        PasswordInput.Clear();
        // 把 OnClosed 交给当前对象继续处理。
        base.OnClosed(e);
    }
}
