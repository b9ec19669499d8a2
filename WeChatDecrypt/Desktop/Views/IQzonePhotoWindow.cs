using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// Window contract with no WPF types; closing always takes a reason.
/// </summary>
public interface IQzonePhotoWindow {
    event EventHandler<QzonePhotoWindowClosedEventArgs> SessionClosed;
    void Show();
    void Activate();
    void RequestClose(QzonePhotoWindowCloseReason reason);
}
