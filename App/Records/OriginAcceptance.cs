namespace App.Records;

/// <summary>
/// Evidence that a payload was fetched without cookies from one host within one export generation.
/// </summary>
internal sealed record OriginAcceptance(Guid ExportId, string Host, int Length, bool IsVerified);
