using System;
using WeChatDecrypt.Desktop.Services.AndroidNoRoot;

namespace Caching;

/// <summary>
/// Record equality compares the two delegates, so instances match only when both callbacks are
/// equal.
/// </summary>
internal sealed record TransferCallbacks
{
    public TransferCallbacks(
        Action<TransferFlags>? handler = null,
        Action<XiaomiTransferManifest>? TransferManifestObserved = null)
    {
        Handler = handler;
        ManifestObserver = TransferManifestObserved;
    }

    /// <summary>
    /// Unlike ManifestObserver, this stays settable, so reassigning it changes the record's
    /// equality and hash code.
    /// </summary>
    public Action<TransferFlags>? Handler { get; set; }

    public Action<XiaomiTransferManifest>? ManifestObserver { get; init; }

    public void Deconstruct(
        out Action<TransferFlags>? handler,
        out Action<XiaomiTransferManifest>? TransferManifestObserved)
    {
        handler = Handler;
        TransferManifestObserved = ManifestObserver;
    }
}
