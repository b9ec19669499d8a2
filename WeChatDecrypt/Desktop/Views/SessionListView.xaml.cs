/*
 * Code-behind for the session list control; it only loads the markup defined in its XAML.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// SessionListView.xaml 的交互逻辑
/// </summary>
public partial class SessionListView : UserControl
{
    public SessionListView()
    {
        InitializeComponent();
    }
}
