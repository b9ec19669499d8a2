using System;
using System.Net;

namespace Acceptance;

/// <summary>
/// The outcome of one step: a value when it succeeded, an error otherwise.
/// </summary>
internal sealed record ResolutionResult<T>(bool IsSuccess, T Value, ErrorInfo? Error);

/// <summary>
/// A failure code, with the HTTP status and retry delay when a server gave them.
/// </summary>
internal sealed record ErrorInfo(string Code, HttpStatusCode? StatusCode = null, TimeSpan? RetryAfter = null);

/// <summary>
/// The account a session is bound to: the server's account id and the site account id.
/// </summary>
internal readonly record struct Priority(string ServerAccountId, Guid SiteAccountId);
