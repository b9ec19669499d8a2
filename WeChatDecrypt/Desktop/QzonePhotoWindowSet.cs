using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Desktop.Views;

namespace WeChatDecrypt.Desktop;

/// <summary>
/// The open QZone photo windows: App opens them, closes them all with one reason, waits for them
/// to be gone, and hears each one close.
/// </summary>
internal sealed class QzonePhotoWindowSet
{
    private readonly List<IQzonePhotoWindow> windows = new();
    private TaskCompletionSource allClosed = CompletedSource();

    /// <summary>Raised after a window has closed, with that window as sender.</summary>
    public event EventHandler? Closed;

    public void Open(Func<IQzonePhotoWindow> create)
    {
        var window = create();
        if (windows.Count == 0)
        {
            allClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        windows.Add(window);
        window.SessionClosed += OnSessionClosed;
        window.Show();
        window.Activate();
    }

    public void RequestCloseAll(QzonePhotoWindowCloseReason reason)
    {
        foreach (var window in windows.ToArray())
        {
            window.RequestClose(reason);
        }
    }

    public Task WhenAllClosed() => allClosed.Task;

    private void OnSessionClosed(object? sender, QzonePhotoWindowClosedEventArgs e)
    {
        if (sender is not IQzonePhotoWindow window || !windows.Remove(window))
        {
            return;
        }

        window.SessionClosed -= OnSessionClosed;
        if (windows.Count == 0)
        {
            allClosed.TrySetResult();
        }

        Closed?.Invoke(window, e);
    }

    private static TaskCompletionSource CompletedSource()
    {
        var source = new TaskCompletionSource();
        source.SetResult();
        return source;
    }
}
