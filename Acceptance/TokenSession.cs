using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using App.Records;

namespace Acceptance;

internal sealed class TokenSession : IDisposable
{
    private static readonly TimeSpan AnalysisIdleTimeout = TimeSpan.FromMinutes(30);
    private static Action<char[]>? zeroAnalysisKey;
    private readonly TimeProvider timeProvider;
    private readonly Priority handle;
    private readonly object gate = new();
    private CookieHolder? cookieHolder;
    private char[]? analysisKey;
    private Guid analysisKeyId;
    private DateTimeOffset lastHandleUse;
    private bool disposalQueued;
    private bool disposed;

    private TokenSession(CookieHolder holder, Priority analysisHandle, TimeProvider provider, DateTimeOffset createdAt)
    {
        cookieHolder = holder;
        handle = analysisHandle;
        timeProvider = provider;
        lastHandleUse = createdAt;
    }

    internal static TokenSession Create(CookieLease lease, Guid siteAccountId, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(timeProvider);
        string serverAccountId = lease.Name;
        DateTimeOffset createdAt = timeProvider.GetUtcNow();
        // The holder is taken from the lease before construction. If the constructor throws, the
        // holder is disposed here so the cookies are not left open.
        CookieHolder holder = lease.TakeHolder();
        try
        {
            return new TokenSession(holder, new Priority(serverAccountId, siteAccountId), timeProvider, createdAt);
        }
        catch
        {
            holder.Dispose();
            throw;
        }
    }

    internal Priority Identity
    {
        get { return handle; }
    }

    /// <summary>
    /// The length check runs before taking the lock. The first key that passes binds the session,
    /// and any later key must match it exactly.
    /// </summary>
    internal ResolutionResult<Priority> Redeem(ReadOnlySpan<char> candidateKey)
    {
        if (!PayloadTools.IsValidTextLength(candidateKey, 5, 2048))
        {
            return Failure<Priority>(Localization.UiStrings.CloudRelayAnalysisKeyInvalidMessage);
        }

        lock (gate)
        {
            DateTimeOffset now = timeProvider.GetUtcNow();
            if (!CanWriteAnalysisState(now))
            {
                return Failure<Priority>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
            }

            if (analysisKey is null)
            {
                analysisKey = candidateKey.ToArray();
                analysisKeyId = Guid.NewGuid();
                lastHandleUse = now;
                return Success(handle);
            }

            // An ordinal char-by-char comparison. A match counts as use and restarts the idle
            // clock.
            if (MemoryExtensions.SequenceEqual(analysisKey.AsSpan(), candidateKey))
            {
                lastHandleUse = now;
                return Success(handle);
            }

            // A wrong key tears down the whole session: the stored key is wiped and the cookies
            // are released, so later calls fail.
            DisposeCore();
            return Failure<Priority>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
        }
    }

    internal ResolutionResult<ApiSession> Claim(Priority candidateHandle, bool keyHitOnly)
    {
        lock (gate)
        {
            // A different server account is reported as a site change. A different site account on
            // the same server gets only the generic unavailable message.
            if (!string.Equals(candidateHandle.ServerAccountId, handle.ServerAccountId, StringComparison.Ordinal))
            {
                return Failure<ApiSession>(Localization.UiStrings.CloudRelaySiteChangedMessage);
            }

            if (candidateHandle.SiteAccountId != handle.SiteAccountId)
            {
                return Failure<ApiSession>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
            }

            DateTimeOffset now = timeProvider.GetUtcNow();
            if (!CanWriteAnalysisState(now))
            {
                return Failure<ApiSession>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
            }

            // When keyHitOnly is false, a session without a key still hands out an ApiSession,
            // with an empty key array.
            if (keyHitOnly && analysisKey is null)
            {
                return Failure<ApiSession>(Localization.UiStrings.CloudRelayAnalysisKeyRequiredMessage);
            }

            CookieHolder holder = cookieHolder!;
            // The key is cloned, so the caller owns a copy that can be wiped on its own. Clearing
            // or wiping this session's array does not touch copies already handed out.
            ApiSession session = new(handle.ServerAccountId, holder.Token, holder.Container, holder.Hash, analysisKey is null ? Array.Empty<char>() : (char[])analysisKey.Clone());
            lastHandleUse = now;
            return Success(session);
        }
    }

    internal ResolutionResult<CloudRelayWeChatKeyResult> Verify(Priority candidateHandle)
    {
        lock (gate)
        {
            if (!string.Equals(candidateHandle.ServerAccountId, handle.ServerAccountId, StringComparison.Ordinal))
            {
                return Failure<CloudRelayWeChatKeyResult>(Localization.UiStrings.CloudRelaySiteChangedMessage);
            }

            if (candidateHandle.SiteAccountId != handle.SiteAccountId)
            {
                return Failure<CloudRelayWeChatKeyResult>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
            }

            if (!CanWriteAnalysisState(timeProvider.GetUtcNow()))
            {
                return Failure<CloudRelayWeChatKeyResult>(Localization.UiStrings.CloudRelayAnalysisUnavailableMessage);
            }

            // ClearAnalysisKey resets the id to Guid.Empty, so an empty id is treated the same as
            // no key.
            if (analysisKey is null || analysisKeyId == Guid.Empty)
            {
                return Failure<CloudRelayWeChatKeyResult>(Localization.UiStrings.CloudRelayAnalysisKeyRequiredMessage);
            }

            return Success(new CloudRelayWeChatKeyResult(handle.ServerAccountId, handle.SiteAccountId, analysisKeyId));
        }
    }

    /// <summary>
    /// This drops only the key. The cookies stay, and the idle clock is not moved, so the next
    /// Redeem can bind a new key.
    /// </summary>
    internal void ResetSecret()
    {
        lock (gate)
        {
            ClearAnalysisKey();
        }
    }

    internal void Release()
    {
        lock (gate)
        {
            DisposeCore();
        }
    }

    /// <summary>
    /// This returns fixed text, so the key and cookies never appear in the session's string form.
    /// </summary>
    public override string ToString()
    {
        return Localization.UiStrings.TokenSessionDisplayText;
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            DisposeCore();
        }
    }

    /// <summary>
    /// The chars are zeroed as raw bytes. Empty arrays, such as the one Claim hands out when there
    /// is no key, are skipped. The optional hook runs after the zeroing.
    /// </summary>
    internal static void Wipe(char[] analysisKey)
    {
        if (analysisKey.Length == 0)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(analysisKey.AsSpan()));
        zeroAnalysisKey?.Invoke(analysisKey);
    }

    /// <summary>
    /// This has a side effect: once 30 minutes or more have passed since the last use, the session
    /// is disposed here, not just reported as expired.
    /// </summary>
    private bool CanWriteAnalysisState(DateTimeOffset now)
    {
        if (disposed || disposalQueued || cookieHolder is null)
        {
            return false;
        }

        if (now - lastHandleUse >= AnalysisIdleTimeout)
        {
            DisposeCore();
            return false;
        }

        return true;
    }

    /// <summary>
    /// The disposalQueued flag makes teardown run once. Release sets it without setting disposed,
    /// yet every later check still fails through this flag.
    /// </summary>
    private void DisposeCore()
    {
        if (disposalQueued)
        {
            return;
        }

        disposalQueued = true;
        ClearAnalysisKey();
        cookieHolder?.Dispose();
        cookieHolder = null;
    }

    private void ClearAnalysisKey()
    {
        // The field is cleared before the array is wiped, so the session never holds an array that
        // is partly zeroed.
        char[]? analysisKeyToZero = analysisKey;
        analysisKey = null;
        analysisKeyId = Guid.Empty;
        if (analysisKeyToZero is not null)
        {
            Wipe(analysisKeyToZero);
        }
    }

    private static ResolutionResult<TResult> Success<TResult>(TResult result)
    {
        return new(true, result, null);
    }

    private static ResolutionResult<TResult> Failure<TResult>(string message)
    {
        return new(false, default!, new ErrorInfo(message, null, null));
    }
}

internal sealed class HttpOutcome : IEquatable<HttpOutcome>
{
    private HttpStatusCode statusCode;
    private ReadOnlyMemory<byte> body;
    private TimeSpan? retryAfter;

    public HttpOutcome(HttpStatusCode statusCode, ReadOnlyMemory<byte> body, TimeSpan? retryAfter)
    {
        this.statusCode = statusCode;
        this.body = body;
        this.retryAfter = retryAfter;
    }

    /// <summary>
    /// This mirrors record equality: only an HttpOutcome compares equal to an HttpOutcome.
    /// </summary>
    private Type EqualityContract => typeof(HttpOutcome);

    public HttpStatusCode GetStatusCode()
    {
        return statusCode;
    }

    public void SetStatusCode(HttpStatusCode value)
    {
        statusCode = value;
    }

    public ReadOnlyMemory<byte> GetBody()
    {
        return body;
    }

    public void SetBody(ReadOnlyMemory<byte> value)
    {
        body = value;
    }

    public TimeSpan? GetRetryAfter()
    {
        return retryAfter;
    }

    public void SetRetryAfter(TimeSpan? value)
    {
        retryAfter = value;
    }

    public override string ToString()
    {
        return Localization.UiStrings.HttpOutcomeDisplayText;
    }

    public static bool operator !=(HttpOutcome? left, HttpOutcome? right)
    {
        return !(left == right);
    }

    public static bool operator ==(HttpOutcome? left, HttpOutcome? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<HttpStatusCode>.Default.GetHashCode(statusCode)) * -1521134295 + EqualityComparer<ReadOnlyMemory<byte>>.Default.GetHashCode(body)) * -1521134295 + EqualityComparer<TimeSpan?>.Default.GetHashCode(retryAfter);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as HttpOutcome);
    }

    public bool Equals(HttpOutcome? other)
    {
        // The body is compared as a ReadOnlyMemory, meaning the same memory and range, not equal
        // bytes.
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<HttpStatusCode>.Default.Equals(statusCode, other.statusCode) && EqualityComparer<ReadOnlyMemory<byte>>.Default.Equals(body, other.body) && EqualityComparer<TimeSpan?>.Default.Equals(retryAfter, other.retryAfter);
    }

    /// <summary>
    /// This is a shallow copy. The clone's body refers to the same memory.
    /// </summary>
    public HttpOutcome Clone()
    {
        return new HttpOutcome(this);
    }

    private HttpOutcome(HttpOutcome original)
    {
        statusCode = original.statusCode;
        body = original.body;
        retryAfter = original.retryAfter;
    }

    public void Deconstruct(out HttpStatusCode StatusCode, out ReadOnlyMemory<byte> Body, out TimeSpan? RetryAfter)
    {
        StatusCode = GetStatusCode();
        Body = GetBody();
        RetryAfter = GetRetryAfter();
    }
}
