namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>Raised once when the photo window closes, with the reason it was closed for.</summary>
public sealed class QzonePhotoWindowClosedEventArgs : EventArgs
{
    public QzonePhotoWindowClosedEventArgs(QzonePhotoWindowCloseReason reason)
    {
        Reason = reason;
    }

    public QzonePhotoWindowCloseReason Reason { get; }
}
