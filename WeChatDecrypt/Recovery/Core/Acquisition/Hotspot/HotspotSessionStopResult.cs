namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

/// <summary>Result of a hotspot-session stop request.</summary>
/// <param name="Succeeded"><see langword="true"/> when the session released the OS resources.</param>
/// <param name="State">State of the session after the operation.</param>
/// <param name="Message">Diagnostic message, including OS-level failure detail when stop did not complete cleanly.</param>
public sealed record HotspotSessionStopResult(
    bool Succeeded,
    HotspotSessionState State,
    string Message);
