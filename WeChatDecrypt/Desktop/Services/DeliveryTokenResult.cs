/*
 * Reports the outcome of a delivery-token request: a success flag, an error kind, a message and
 * the token with its lifetime.
 */
using System;
#pragma warning disable CS0612,CS0618,CS0628,CS1591,CS3021,CS8073,CS0104,CA1416
namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Optional members default to null, 0 or false when omitted.
/// </summary>
public sealed record DeliveryTokenResult(bool Success, AuthErrorKind Error,
    string Message, string Token, int ExpiresInSec,
    string GrantType = null, string CreditAction = null,
    DateTimeOffset? ExpiresAtUtc = null, int ProtocolVersion = 0,
    bool RequiresStart = false);
