using System.Diagnostics;
using System.Windows.Controls;
using Caching;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace App.Http
{
    /// <summary>
    /// Puts a WebView2 browser view into a window's content control.
    /// </summary>
    internal sealed class ContentControlViewFactory : IContentRenderer
    {
        public Acceptance.IAsyncSource CreateSource(ContentControl host)
        {
            ArgumentNullException.ThrowIfNull(host);
            var view = new WebView2();
            host.Content = view;
            return new WebViewSource(host, view);
        }

        private sealed class WebViewSource : Acceptance.IAsyncSource
        {
            private readonly ContentControl host;
            private readonly WebView2 view;

            internal WebViewSource(ContentControl host, WebView2 view)
            {
                this.host = host;
                this.view = view;
            }

            /// <summary>
            /// Starts the runtime with the profile's folder as its user-data folder.
            /// </summary>
            public async Task ReadAsync(FileIdentity profile, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile.GetPath());
                cancellationToken.ThrowIfCancellationRequested();
                await view.EnsureCoreWebView2Async(environment);
            }

            public void Connect(Uri address) => view.CoreWebView2.Navigate(address.AbsoluteUri);

            public int? Offset() => view.CoreWebView2 is null ? null : (int)view.CoreWebView2.BrowserProcessId;

            /// <summary>
            /// Stops any navigation in flight, so nothing more is written to the profile.
            /// </summary>
            public Task FlushAsync(CancellationToken cancellationToken)
            {
                view.CoreWebView2?.Stop();
                return Task.CompletedTask;
            }

            public ValueTask DisposeAsync()
            {
                host.Content = null;
                view.Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Waits for a process, given by its id, to exit.
    /// </summary>
    internal sealed class ProcessExitWaiter : ITransferChecker
    {
        public async Task<bool> CheckTransferAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return true;
            }
            using (process)
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                limit.CancelAfter(timeout);
                try
                {
                    await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                    return true;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
            }
        }
    }
}
