using Caching;

namespace Acceptance;

/// <summary>
/// A browser view hosted in a window's content control: it loads with a profile, navigates, and
/// reports the browser process it runs in. Disposing it tears the view down.
/// </summary>
internal interface IAsyncSource : IAsyncDisposable
{
    Task ReadAsync(FileIdentity profile, CancellationToken cancellationToken);

    void Connect(Uri address);

    /// <summary>
    /// The id of the browser process, or null when the view never started one.
    /// </summary>
    int? Offset();

    Task FlushAsync(CancellationToken cancellationToken);
}
