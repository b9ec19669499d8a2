/*
 * Carries whether login is authorized, plus an optional message.
 */
namespace App.Records;

internal sealed record LoginState(bool IsAuthorized, string? Message);
