/*
 * Runs a one-shot WebView2 runtime check as a command-line mode and reports the outcome as a JSON
 * file. RunCommandAsync recognizes the probe argument, and TryParseRequest checks a result-file
 * path and a separate work directory. The supplied delegate, such as RunProbeAsync, builds a
 * profile store keyed by an in-memory HmacSigner and calls ProbeWebView2Async. That method hosts a
 * renderer source in a hidden window, reads the runtime version, then tears everything down and
 * checks process exit and profile release. Results pass through Sanitize and normalization before
 * TryWriteResult publishes them via a temp file, and TryCleanUp then removes the work directory.
 */
using System;
using System.Linq;
using UiStrings = global::Localization.UiStrings;

namespace Caching;

internal static partial class RuntimeProbe
{
    private const string ProbeSwitch = "--qzone-webview-runtime-probe";
    private const string SuccessReason = "success";
    private const string RegistryFile = ".qzone-runtime-probe-registry.v1.json";
    /// <summary>
    /// No BOM, and throwOnInvalid is true, so a string with a lone surrogate makes GetBytes throw
    /// instead of being silently replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    // Replaceable version reader; the default asks the installed runtime.
    internal static System.Func<string?> VersionProvider { private get => versionProvider; set => versionProvider = value; }
    private static System.Func<string?> versionProvider = ReadInstalledVersion;

    /// <summary>
    /// Produces truncated HMAC-SHA256 hex tags over a scope and value joined by the key separator;
    /// the key lives only as long as this instance, so tags cannot be verified after Dispose or by
    /// another process.
    /// </summary>
    private sealed class HmacSigner : global::Acceptance.IPathResolver, System.IDisposable
    {
        // Registry HMAC key: 32 bytes from OS CSPRNG, memory-only. Never
        // derived from token/identifier; try/finally zeroizes digest bytes.
        private readonly byte[] key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        private bool disposed;

        public string ComputeTag(string scope, string value, int length)
        {
            // Length counts digest bytes, so 1 to 32 gives 2 to 64 hex characters; a disposed
            // signer refuses to tag rather than use a zeroed key.
            if (disposed || length is <= 0 or > 32) throw new System.InvalidOperationException();
            byte[] b = StrictUtf8.GetBytes(scope + UiStrings.KeySeparator() + value);
            byte[] x = System.Security.Cryptography.HMACSHA256.HashData(key, b);
            try { return System.Convert.ToHexString(x.AsSpan(0, length)).ToLowerInvariant(); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(b); System.Security.Cryptography.CryptographicOperations.ZeroMemory(x); }
        }
        /// <summary>
        /// Folds the probe prefix and the formatted GUID into the scope, so the same scope and
        /// value give different tags for different ids.
        /// </summary>
        public string ComputeProbeTag(System.Guid id, string scope, string value, int length)
            => ComputeTag(UiStrings.ProbeTagPrefix() + id.ToString(UiStrings.GuidFormat()) + UiStrings.KeySeparator() + scope, value, length);
        public bool VerifyTag(string scope, string value, string? tag)
        {
            // A hex tag must have an even length of 2 to 64 characters; anything else, or null,
            // fails before any hashing.
            if (disposed || tag is null || tag.Length is <= 0 or > 64 || (tag.Length & 1) != 0) return false;
            try
            {
                // The tag's own length chooses the truncation, e.g. a 16-character tag is checked
                // against the first 8 digest bytes.
                string expected = ComputeTag(scope, value, tag.Length / 2);
                // Comparison is case-insensitive because the tag is lowercased to match
                // ComputeTag's lowercase output; encoding or hashing exceptions fall to the catch
                // and count as a mismatch.
                byte[] b = System.Text.Encoding.ASCII.GetBytes(expected), e = System.Text.Encoding.ASCII.GetBytes(tag.ToLowerInvariant());
                try { return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(b, e); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(b); System.Security.Cryptography.CryptographicOperations.ZeroMemory(e); }
            }
            catch { return false; }
        }
        public void Dispose()
        {
            if (disposed) return;
            // Zeroes the key in place; the disposed flag then makes ComputeTag throw and VerifyTag
            // return false.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            disposed = true;
        }
    }

    /// <summary>
    /// Returns Success only if a device identity was read, the source loaded and connected, and a
    /// valid version was found, and afterwards the profile is Released and any loaded source's
    /// process exited; otherwise the reason names the first failure seen.
    /// </summary>
    internal static async System.Threading.Tasks.Task<ProbeResult> ProbeWebView2Async(string directory, IContentRenderer renderer, global::App.Records.IDeviceReader reader, ITransferChecker checker, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(renderer);
        System.ArgumentNullException.ThrowIfNull(reader);
        System.ArgumentNullException.ThrowIfNull(checker);
        FileIdentity? identity = null;
        global::Acceptance.IAsyncSource? source = null;
        System.Windows.Window? owner = null;
        bool loaded = false, configured = false, exited = false;
        // Starts as a generic failure so any path that never assigns a more specific reason still
        // reports failure.
        string reason = UiStrings.ProbeFailed();
        string? runtimeVersion = null;
        global::App.Records.AccountKind kind = global::App.Records.AccountKind.Unknown;
        try
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resolution = await reader.ReadDeviceAsync(directory, cancellationToken);
                // A failed read leaves identity null, which later skips the status check and
                // counts the profile as released.
                identity = resolution.IsSuccess ? resolution.Value : null;
                if (identity is null)
                {
                    reason = resolution.Error?.Code ?? UiStrings.ProbeFailed();
                }
                else
                {
                    try
                    {
                        // A hidden, off-screen, non-activating owner window hosts the control.
                        System.Windows.Controls.ContentControl hiddenComOwner = new()
                        {
                            Visibility = System.Windows.Visibility.Hidden,
                            IsHitTestVisible = false,
                            Focusable = false
                        };
                        owner = new System.Windows.Window
                        {
                            Width = 1,
                            Height = 1,
                            Left = -32000,
                            Top = -32000,
                            Opacity = 0,
                            ShowActivated = false,
                            ShowInTaskbar = false,
                            WindowStyle = System.Windows.WindowStyle.None,
                            ResizeMode = System.Windows.ResizeMode.NoResize,
                            Content = hiddenComOwner
                        };
                        owner.Show();
                        source = renderer.CreateSource(hiddenComOwner);
                        await source.ReadAsync(identity, cancellationToken);
                        // Marks that the source read the identity; from here a clean result also
                        // needs the exit check in the finally block to succeed.
                        loaded = true;
                        source.Connect(new System.Uri(UiStrings.BlankPage()));
                        // Version is read after Connect, so a runtime that fails to start is
                        // reported by the exception filters below rather than here.
                        runtimeVersion = NormalizeVersion(VersionProvider());
                        if (runtimeVersion is null) reason = UiStrings.RuntimeMissing();
                        else { configured = true; reason = UiStrings.Success(); }
                    }
                    catch (System.OperationCanceledException) { reason = UiStrings.Cancelled(); }
                    catch (System.Exception failure) when (IsRuntimeUnavailable(failure)) { reason = UiStrings.RuntimeMissing(); }
                    catch { reason = UiStrings.ProviderFault(); }
                }
            }
            catch (System.OperationCanceledException) { reason = UiStrings.Cancelled(); }
            catch { reason = UiStrings.ProbeFailed(); }
        }
        finally
        {
            // Teardown runs in a fixed order: read the id from Offset, flush, dispose, close the
            // window, then wait for exit, then read profile status. Each step swallows its own
            // exception so later steps still run.
            int? processId = null;
            if (source is not null)
            {
                try { processId = source.Offset(); }
                catch { }
                // CancellationToken.None keeps teardown running even when the caller's token is
                // already cancelled.
                try { await source.FlushAsync(System.Threading.CancellationToken.None); }
                catch { }
                try { await source.DisposeAsync(); }
                catch { }
            }
            if (owner is not null) { try { owner.Content = null; owner.Close(); } catch { } }
            if (source is not null && processId.HasValue)
            {
                // Waits up to 10 seconds; a timeout or error leaves exited false. If Offset threw,
                // processId stays null and this check is skipped.
                try { exited = await checker.CheckTransferAsync(processId.GetValueOrDefault(), System.TimeSpan.FromSeconds(10), System.Threading.CancellationToken.None); }
                catch { exited = false; }
            }
            if (identity is not null)
            {
                try { kind = (await reader.ReadStatusAsync(identity, System.Threading.CancellationToken.None)).Kind; }
                catch { kind = global::App.Records.AccountKind.Unknown; }
            }
        }
        // Example: identity read, source loaded, version found, but the exit wait returned false;
        // released is true, settled is false, so the result becomes ProfileCleanupFailed with the
        // version kept.
        bool released = identity is null || kind == global::App.Records.AccountKind.Released;
        bool settled = !loaded | exited;
        var result = !released || !settled
            ? Create(false, UiStrings.ProfileCleanupFailed(), runtimeVersion)
            : Create(configured, reason, runtimeVersion);
        return result;
    }

    internal static bool TryParseRequest(string[] args, out ProbeRequest? request)
    {
        request = null;
        // Requires exactly three arguments: the probe switch, a result-file path, and a work
        // directory, each in canonical full form.
        if (args is null || args.Length != 3 || !string.Equals(args[0], UiStrings.ProbeArgument(), System.StringComparison.Ordinal)
            || !TryNormalizePath(args[1], true, out string resultPath)
            || !TryNormalizePath(args[2], false, out string workDirectory)
            || IsInside(resultPath, workDirectory)
            || string.Equals(resultPath, workDirectory, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        request = new ProbeRequest(resultPath, workDirectory);
        return true;
    }

    internal static async System.Threading.Tasks.Task<int?> RunCommandAsync(string[] args, System.Func<ProbeRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task<ProbeResult>> runProbe, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(runProbe);
        // Null means the arguments are not a probe command; 1 means a probe command with bad
        // arguments.
        if (args is not { Length: > 0 } || !string.Equals(args[0], UiStrings.ProbeArgument(), System.StringComparison.Ordinal)) return null;
        if (!TryParseRequest(args, out ProbeRequest? request) || request is null) return 1;
        ProbeResult result;
        try
        {
            // Sanitize re-checks whatever the delegate returned, so a non-success reason or
            // mismatched architecture cannot be written as configured.
            result = Sanitize(await runProbe(request, cancellationToken));
        }
        catch (System.OperationCanceledException) { result = Create(false, UiStrings.Cancelled(), null); }
        catch { result = Create(false, UiStrings.ProbeFailed(), null); }
        // Exit code 0 needs both a written result file and a configured result; a failed write
        // gives 1 even after a successful probe.
        return TryWriteResult(request.GetResultPath(), result) && result.IsConfigured() ? 0 : 1;
    }

    internal static async System.Threading.Tasks.Task<ProbeResult> RunProbeAsync(ProbeRequest request, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        string registryPath = System.IO.Path.Combine(request.GetWorkDirectory(), UiStrings.RegistryFileName());
        ProbeResult result;
        try
        {
            System.IO.Directory.CreateDirectory(request.GetWorkDirectory());
            // The signer and its key are disposed as soon as the probe returns, before cleanup
            // runs.
            using (HmacSigner signer = new())
            {
                var store = new global::Auth.Keys.ProfileOwnerStore(registryPath, signer,
                    new WeChatDecrypt.Recovery.Core.Services.OwnedDirectoryTreeCleaner(), new global::App.Http.DiskWriteProbe(), System.TimeProvider.System);
                result = await ProbeWebView2Async(request.GetWorkDirectory(), new global::App.Http.ContentControlViewFactory(), store,
                    new global::App.Http.ProcessExitWaiter(), cancellationToken);
            }
        }
        catch (System.OperationCanceledException) { result = Create(false, UiStrings.Cancelled(), null); }
        catch { result = Create(false, UiStrings.ProbeFailed(), null); }
        // A cleanup failure overrides even a successful probe but keeps the version found.
        if (!TryCleanUp(request.GetWorkDirectory(), registryPath))
            return Create(false, UiStrings.ProfileCleanupFailed(), result.RuntimeVersion);
        return result;
    }

    private static ProbeResult Sanitize(ProbeResult result)
    {
        if (result is null) return Create(false, UiStrings.ProbeFailed(), null);
        string? version = NormalizeVersion(result.RuntimeVersion);
        // Valid only when every field agrees: configured, reason exactly Success, a version that
        // survives normalization, and the current process architecture.
        bool valid = result.IsConfigured() && result.GetReason() == UiStrings.Success() && version is not null
            && result.GetArchitecture() == System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
        return new ProbeResult(valid, valid ? UiStrings.Success() : NormalizeReason(result.GetReason()), version,
            result.GetArchitecture());
    }
    /// <summary>
    /// Architecture always comes from the current process, so results built here always pass
    /// Sanitize's architecture check.
    /// </summary>
    private static ProbeResult Create(bool configured, string reason, string? runtimeVersion)
        => new(configured, NormalizeReason(reason), NormalizeVersion(runtimeVersion),
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
    /// <summary>
    /// Maps any string not in the known list, null included, to ProbeFailed, so only fixed reason
    /// values reach the result file.
    /// </summary>
    private static string NormalizeReason(string? reason)
    {
        string[] known =
        {
            UiStrings.Success(),
            UiStrings.Cancelled(),
            UiStrings.NotApplicable(),
            UiStrings.ProbeFailed(),
            UiStrings.ProfileCleanupFailed(),
            UiStrings.ProviderFault(),
            UiStrings.RuntimeMissing(),
            UiStrings.Unsupported(),
            UiStrings.InvalidRequest()
        };
        foreach (string candidate in known)
        {
            if (reason == candidate) return candidate;
        }
        return UiStrings.ProbeFailed();
    }
    private static bool IsRuntimeUnavailable(System.Exception failure)
        => failure is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or System.DllNotFoundException or System.BadImageFormatException or SignalLostException;

    private static string? ReadInstalledVersion()
    {
        try { return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
        catch { return null; }
    }

    private static string? NormalizeVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        if (trimmed.Length is <= 0 or > 128 || !char.IsAsciiLetterOrDigit(trimmed[0])
            || !trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '_'))
            return null;
        return trimmed;
    }

    private static bool TryNormalizePath(string value, bool isResultFile, out string fullPath)
    {
        fullPath = string.Empty;
        // A colon is allowed only at index 1 for a drive letter, so a colon anywhere later rejects
        // the path; trailing separators and device-prefixed paths are rejected too.
        if (string.IsNullOrWhiteSpace(value) || !System.IO.Path.IsPathFullyQualified(value)
            || value.StartsWith(UiStrings.DevicePathPrefix(), System.StringComparison.Ordinal)
            || value.EndsWith(System.IO.Path.DirectorySeparatorChar) || value.EndsWith(System.IO.Path.AltDirectorySeparatorChar)
            || value.IndexOf(':', 2) >= 0)
            return false;
        try
        {
            fullPath = System.IO.Path.GetFullPath(value);
            // Demanding that GetFullPath returns the input unchanged rejects relative segments,
            // alternate separators and other forms that normalize differently; a bare root is also
            // refused.
            if (!string.Equals(value, fullPath, System.StringComparison.Ordinal)
                || string.Equals(fullPath, System.IO.Path.GetPathRoot(fullPath), System.StringComparison.OrdinalIgnoreCase)
                || (isResultFile && (!string.Equals(System.IO.Path.GetExtension(fullPath), UiStrings.ResultExtension(), System.StringComparison.OrdinalIgnoreCase) || System.IO.Directory.Exists(fullPath)))
                || (!isResultFile && System.IO.File.Exists(fullPath)))
            {
                fullPath = string.Empty;
                return false;
            }
            return true;
        }
        catch
        {
            fullPath = string.Empty;
            return false;
        }
    }

    private static bool IsInside(string path, string directory)
    {
        // Appending a separator stops a sibling such as C:\work2\r.json from counting as inside
        // C:\work.
        string prefix = directory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryWriteResult(string path, ProbeResult result)
    {
        string? directory = System.IO.Path.GetDirectoryName(path);
        // The parent directory must already exist and the target must not, so an existing result
        // is never replaced.
        if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory) || System.IO.File.Exists(path) || System.IO.Directory.Exists(path))
            return false;
        string tempPath = System.IO.Path.Combine(directory,
            UiStrings.TempSeparator() + System.IO.Path.GetFileName(path) + UiStrings.TempSeparator()
            + System.Guid.NewGuid().ToString(UiStrings.GuidFormat()) + UiStrings.TempSuffix());
        bool moved = false;
        try
        {
            byte[] payload = Serialize(result);
            // CreateNew on a GUID-named sibling avoids reusing a file; WriteThrough and
            // Flush(true) push the bytes to disk before the rename.
            using (System.IO.FileStream stream = new(tempPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
            {
                stream.Write(payload);
                stream.Flush(true);
            }
            // overwrite is false, so if the target appeared since the check the move throws and
            // the temp file is deleted in finally.
            System.IO.File.Move(tempPath, path, false);
            moved = true;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (!moved)
            {
                try { System.IO.File.Delete(tempPath); }
                catch { }
            }
        }
    }

    private static byte[] Serialize(ProbeResult result)
    {
        System.Buffers.ArrayBufferWriter<byte> buffer = new();
        using (System.Text.Json.Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            // The configured flag is stored under the Success string used as a property name; the
            // architecture is written as its enum name, e.g. X64.
            writer.WriteBoolean(UiStrings.Success(), result.IsConfigured());
            writer.WriteString(UiStrings.ReasonKey(), NormalizeReason(result.GetReason()));
            if (result.RuntimeVersion is null) writer.WriteNull(UiStrings.RuntimeVersionKey());
            else writer.WriteString(UiStrings.RuntimeVersionKey(), result.RuntimeVersion);
            writer.WriteString(UiStrings.ArchitectureKey(), result.GetArchitecture().ToString());
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Returns true when the directory is gone or empty; a missing directory counts as already
    /// clean.
    /// </summary>
    private static bool TryCleanUp(string directory, string registryPath)
    {
        try
        {
            if (!System.IO.Directory.Exists(directory)) return true;
            // A remaining subdirectory matching the pattern means a profile still exists, so the
            // registry and its sidecar are kept and cleanup reports failure.
            if (System.IO.Directory.EnumerateDirectories(directory, UiStrings.DirectoryPattern(), System.IO.SearchOption.TopDirectoryOnly).Any())
                return false;
            System.IO.File.Delete(registryPath);
            System.IO.File.Delete(registryPath + UiStrings.SidecarSuffix());
            // Deletes only an empty directory (non-recursive); other leftover entries leave it in
            // place and make the final check return false.
            if (!System.IO.Directory.EnumerateFileSystemEntries(directory).Any())
                System.IO.Directory.Delete(directory, false);
            return !System.IO.Directory.Exists(directory) || !System.IO.Directory.EnumerateFileSystemEntries(directory).Any();
        }
        catch
        {
            return false;
        }
    }
}
