using System.Windows.Controls;

namespace WeChatDecrypt.Desktop.Views;

// 本类对 ExtendedContentView 的实现或协调。
public partial class ExtendedContentView : UserControl
{
    // 本类构造，把依赖和初始状态接好。
    public ExtendedContentView()
    {
        // 读取组件树定义，还原所有 UI 控件。
        InitializeComponent();
    }
}
