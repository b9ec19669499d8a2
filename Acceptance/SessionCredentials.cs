using System.Net;
using System.Security.Cryptography;

namespace Acceptance;

/// <summary>
/// The cookies of one signed-in web session: the request token derived from them, the container
/// that sends them, and their hash. Disposing it drops them.
/// </summary>
internal sealed class CookieHolder : IDisposable
{
    internal CookieHolder(string token, CookieContainer container, string hash)
    {
        Token = token;
        Container = container;
        Hash = hash;
    }

    internal string Token { get; private set; }

    internal CookieContainer Container { get; private set; }

    internal string Hash { get; private set; }

    public void Dispose()
    {
        Token = string.Empty;
        Container = new CookieContainer();
        Hash = string.Empty;
    }
}

/// <summary>
/// A signed-in account's cookies on loan: the holder can be taken once, by the session that keeps
/// them.
/// </summary>
internal sealed class CookieLease
{
    private CookieHolder? holder;

    internal CookieLease(string name, CookieHolder holder)
    {
        Name = name;
        this.holder = holder;
    }

    internal string Name { get; }

    internal CookieHolder TakeHolder() =>
        Interlocked.Exchange(ref holder, null) ?? throw new InvalidOperationException(nameof(TakeHolder));
}

/// <summary>
/// What one request may use of a session: the account, the cookies and a copy of the analysis key,
/// which disposal wipes.
/// </summary>
internal sealed class ApiSession : IDisposable
{
    internal ApiSession(string accountId, string token, CookieContainer container, string hash, char[] analysisKey)
    {
        AccountId = accountId;
        Token = token;
        Container = container;
        Hash = hash;
        AnalysisKey = analysisKey;
    }

    internal string AccountId { get; }

    internal string Token { get; }

    internal CookieContainer Container { get; }

    internal string Hash { get; }

    internal char[] AnalysisKey { get; }

    public void Dispose() => CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(AnalysisKey.AsSpan()));
}

/// <summary>
/// Proof that a session holds a bound analysis key: the account pair and the key's id.
/// </summary>
internal readonly record struct CloudRelayWeChatKeyResult(string ServerAccountId, Guid SiteAccountId, Guid AnalysisKeyId);

internal static class PayloadTools
{
    internal static bool IsValidTextLength(ReadOnlySpan<char> text, int minimum, int maximum) =>
        text.Length >= minimum && text.Length <= maximum;

    /// <summary>
    /// A non-negative decimal number; normalized is its canonical spelling (no sign, no leading
    /// zeros).
    /// </summary>
    internal static bool TryParseDigits(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrEmpty(value) || !value.All(char.IsAsciiDigit))
        {
            return false;
        }
        string trimmed = value.TrimStart('0');
        normalized = trimmed.Length == 0 ? "0" : trimmed;
        return true;
    }
}
