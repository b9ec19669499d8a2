namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

/// <summary>Result of a hotspot-session start request.</summary>
/// <param name="Succeeded"><see langword="true"/> when the session transitioned to awaiting the sender.</param>
/// <param name="State">State of the session after the operation.</param>
/// <param name="Credentials">Credentials to place into the QR payload; <see langword="null"/> on failure.</param>
/// <param name="QrPayload">Payload the QR renderer should encode, e.g. <c>WIFI:T:WPA;S:...;P:...;H:false;;</c>.</param>
/// <param name="Message">Diagnostic message.</param>
public sealed record HotspotSessionStartResult(
    bool Succeeded,
    HotspotSessionState State,
    HotspotCredentials? Credentials,
    string? QrPayload,
    string Message);
