namespace Acceptance;

/// <summary>
/// One request for a QZone photo recovery report, bound to the signed-in session it runs for, when
/// one exists before the window opens.
/// </summary>
internal sealed record RecoverySession(TokenSession? Session, Guid RequestId);

/// <summary>
/// The report that a recovery window hands back: where it was written.
/// </summary>
internal sealed record RecoveryReport(string ReportPath);
