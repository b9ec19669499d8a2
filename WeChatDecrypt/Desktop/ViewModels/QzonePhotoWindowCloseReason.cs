using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.Views;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Passed to RequestClose to say why the photo window closes.
/// </summary>
public enum QzonePhotoWindowCloseReason {
    UserClose,
    NavigateHome,
    Logout,
    SessionTerminated,
    Shutdown
}
