/*
 * Forwards mouse-wheel movement from the message list to the nearest enclosing ScrollViewer and
 * scrolls the selected message into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// 聊天面板。鼠标滚轮转给宿主 ScrollViewer 滚动；选中项变化时把它滚入视口。
/// </summary>
public partial class ChatView : UserControl
{
    private const double ScrollStepY = 48;
    /// <summary>
    /// Cached after the first successful lookup; while no ScrollViewer ancestor is found it stays
    /// null, the wheel event is left unhandled and the search repeats on the next event.
    /// </summary>
    private ScrollViewer? _host;

    public ChatView()
    {
        InitializeComponent();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (messageList.SelectedItem == null) return;
        messageList.UpdateLayout();
        messageList.ScrollIntoView(messageList.SelectedItem);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        _host ??= FindAncestor<ScrollViewer>(messageList);
        if (_host == null) return;
        var lines = e.Delta / 120.0;
        _host.ScrollToVerticalOffset(_host.VerticalOffset - lines * ScrollStepY);
        e.Handled = true;
    }

    private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (var current = VisualTreeHelper.GetParent(child); current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match) return match;
        }

        return null;
    }
}
