using System.Windows.Controls;

namespace WeChatDecrypt.Desktop.Views;

// 本类对 IosPhoneDataView 的实现或协调。
public partial class IosPhoneDataView : UserControl
{
    // 本类构造，把依赖和初始状态接好。
    public IosPhoneDataView()
    {
        // 读取组件树定义，还原所有 UI 控件。
        InitializeComponent();
    }
}
