/*
 * Checks a JSON update manifest over HTTP, downloads a newer package into a temp subfolder,
 * verifies its size and SHA-256, then hands off to a detached PowerShell script that swaps the
 * executable and restarts it. The usual flow is CheckForUpdateAsync, then DownloadAndVerifyAsync,
 * then ApplyAndRestart. One HttpClient, created in the constructor and released in Dispose,
 * carries both the manifest and the package requests. When DataPaths.IsPortableMode() is true, the
 * check returns a Failure without touching the network, and download, script building and apply
 * throw instead.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Owns its HttpClient, so an instance must be disposed. The constructor also sweeps leftover apply
/// scripts.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// A non-blank value of this environment variable, trimmed, replaces the default manifest URL.
    /// </summary>
    public const string ManifestUrlEnvironmentVariable = "WCD_UPDATE_MANIFEST";

    /// <summary>
    /// Maximum time, in seconds, the detached apply-update script waits for
    /// this process to exit before it gives up and leaves the existing exe
    /// untouched.
    /// </summary>
    public const int ApplyWaitTimeoutSeconds = 60;

    /// <summary>
    /// This is set as the shared client's Timeout, so it applies to the request made in
    /// DownloadAsync as well as to the manifest fetch.
    /// </summary>
    private static readonly TimeSpan ManifestRequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient http;
    private readonly Action<string>? log;

    /// <summary>
    /// handler lets the caller supply the HTTP transport. When it is null, a default HttpClient is
    /// built.
    /// </summary>
    public UpdateService(Action<string>? log = null, HttpMessageHandler? handler = null)
    {
        this.log = log;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.Timeout = ManifestRequestTimeout;

        // Best-effort sweep so a crashed previous run can't pile up script
        // files in TEMP; never throws.
        CleanupStaleApplyScripts();
    }

    /// <summary>
    /// Takes the informational version up to any '+' suffix, so "1.4.2+abc" gives 1.4.2. A value
    /// Version.TryParse rejects, such as "1.4.2-beta", falls back to the assembly version, and then
    /// to 0.0.0.
    /// </summary>
    public static Version GetCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational) && Version.TryParse(informational.Split('+')[0].Trim(), out var parsed))
        {
            return parsed;
        }

        return assembly.GetName().Version ?? new Version(0, 0, 0);
    }

    /// <summary>
    /// Blank or unparsable candidates are never newer. The test is a strict greater-than, and
    /// Version ranks missing components lower, so candidate "1.2.0" counts as newer than a current
    /// 1.2.
    /// </summary>
    public static bool IsNewerVersion(string? candidate, Version current)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        return Version.TryParse(candidate.Trim(), out var version) && version > current;
    }

    public static string ResolveManifestUrl()
    {
        var env = Environment.GetEnvironmentVariable(ManifestUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        return AuthClient.ResolveBaseUrl().TrimEnd('/') + "/update/latest.json";
    }

    /// <summary>
    /// Returns null for malformed JSON, a non-object root, or a missing or blank version, url or
    /// sha256. Optional fields fall back to defaults: size 0, which means unknown, empty notes, and
    /// no publish date. mandatory is true only for the JSON literal true, so the string "true"
    /// yields false.
    /// </summary>
    public static UpdateManifest? ParseManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var version = ReadString(root, "version");
            var url = ReadString(root, "url");
            var sha256 = ReadString(root, "sha256");
            if (version is null || url is null || sha256 is null)
            {
                return null;
            }

            var size = 0L;
            // Size must be a JSON number that fits in Int64. Anything else leaves it at 0, which
            // skips the length precheck in VerifyPackageAsync.
            if (root.TryGetProperty("size", out var sizeElement) && sizeElement.ValueKind == JsonValueKind.Number && sizeElement.TryGetInt64(out var parsedSize))
            {
                size = parsedSize;
            }

            var notes = ReadString(root, "notes") ?? string.Empty;
            DateTimeOffset? published = null;
            if (root.TryGetProperty("published_at", out var publishedElement) && publishedElement.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(publishedElement.GetString(), out var parsedPublished))
            {
                published = parsedPublished;
            }

            var mandatory = root.TryGetProperty("mandatory", out var mandatoryElement) && mandatoryElement.ValueKind == JsonValueKind.True;

            return new UpdateManifest(version, url, sha256, size, notes, published, mandatory);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// There are three outcomes. Available means the manifest is newer. None means the manifest is
    /// unparsable or not newer. Failure covers portable mode, errors and cancellation.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var current = GetCurrentVersion();
        if (DataPaths.IsPortableMode())
        {
            return UpdateCheckResult.Failure(current, "脱敏模式不检查软件更新（避免向服务器上报指纹）。");
        }

        var url = ResolveManifestUrl();
        try
        {
            var json = await http.GetStringAsync(url, cancellationToken);
            var manifest = ParseManifest(json);
            if (manifest is null)
            {
                log?.Invoke("更新清单解析失败。");
                return UpdateCheckResult.None(current);
            }

            if (!IsNewerVersion(manifest.Version, current))
            {
                log?.Invoke($"当前已是最新版本（{current}，清单 {manifest.Version}）。");
                return UpdateCheckResult.None(current);
            }

            log?.Invoke($"发现新版本 {manifest.Version}（当前 {current}）。");
            return UpdateCheckResult.Available(manifest, current);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return UpdateCheckResult.Failure(current, "请求已取消。");
        }
        catch (Exception ex)
        {
            log?.Invoke("检查更新失败: " + ex.Message);
            return UpdateCheckResult.Failure(current, ex.Message);
        }
    }

    /// <summary>
    /// The manifest's version string goes into the file name unchanged, so each version gets its
    /// own temp package path.
    /// </summary>
    public static string GetPackagePath(string version)
    {
        return Path.Combine(Path.GetTempPath(), GuiLaunchHelper.TempDirectoryName, "WeChatDecrypt.Desktop-" + version + ".exe");
    }

    /// <summary>
    /// Best-effort sweep of the apply-update scripts
    /// (<c>WCDupdate_apply_&lt;pid&gt;.ps1</c>) left in the temp folder by
    /// earlier runs. The script belonging to the current process is kept.
    /// Any individual delete failure (file in use, ACL) is swallowed
    /// silently.
    /// </summary>
    public static void CleanupStaleApplyScripts(string? scriptDirectory = null)
    {
        try
        {
            var dir = scriptDirectory ?? Path.Combine(Path.GetTempPath(), GuiLaunchHelper.TempDirectoryName);
            if (!Directory.Exists(dir))
            {
                return;
            }

            // The script named with this process's id is skipped. That protects a script already
            // written by ApplyAndRestart from being deleted when another UpdateService is
            // constructed in the same process.
            var currentScriptName = $"WCDupdate_apply_{Environment.ProcessId}.ps1";
            foreach (var file in Directory.EnumerateFiles(dir, "WCDupdate_apply_*.ps1"))
            {
                try
                {
                    if (string.Equals(Path.GetFileName(file), currentScriptName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    File.Delete(file);
                }
                catch (Exception)
                {
                    // best-effort
                }
            }
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Streams the body in 80 KB chunks without buffering it, because only the response headers are
    /// awaited. A non-success status throws before the file is opened. FileMode.Create truncates
    /// any earlier file at destinationPath.
    /// </summary>
    public async Task DownloadAsync(UpdateManifest manifest, string destinationPath, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        AssertNoDesensitizedAccess();

        using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        // The manifest size takes priority over Content-Length. If both are missing, no
        // intermediate progress is reported.
        var total = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? 0;
        var buffer = new byte[81920];
        long downloaded = 0;
        int read;
        while ((read = await content.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloaded += read;
            if (total > 0)
            {
                // Progress is capped at 99 until the stream ends, and 100 is reported afterwards.
                // For example, with a total of 1,000,000 and 995,000 bytes downloaded, 99,500,000
                // / 1,000,000 reports 99.
                progress?.Report((int)Math.Min(99, downloaded * 100 / total));
            }
        }

        progress?.Report(100);
        log?.Invoke($"更新包已下载完成（{manifest.Version}，{downloaded} 字节）。");
    }

    public static async Task<bool> VerifyPackageAsync(string packagePath, UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(packagePath))
        {
            return false;
        }

        // Length precheck is a cheap early-out; the authoritative gate is sha256.
        if (manifest.Size > 0 && new FileInfo(packagePath).Length != manifest.Size)
        {
            return false;
        }

        await using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString produces uppercase hex, so the comparison below ignores case and
        // trims the expected value.
        var actual = Convert.ToHexString(hash);
        return string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the verified package path, or null after deleting a file that fails verification.
    /// Exceptions from DownloadAsync are not caught here and reach the caller.
    /// </summary>
    public async Task<string?> DownloadAndVerifyAsync(UpdateManifest manifest, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var path = GetPackagePath(manifest.Version);
        await DownloadAsync(manifest, path, progress, cancellationToken);

        if (await VerifyPackageAsync(path, manifest, cancellationToken))
        {
            return path;
        }

        DeleteBestEffort(path);
        return null;
    }

    private static void DeleteBestEffort(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // best effort
        }
    }

    public static string ComputeSha256Hex(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data));
    }

    /// <summary>
    /// 大小写不敏感地比较两个十六进制 sha256 字符串。
    /// </summary>
    public static bool Sha256Matches(byte[] data, string expectedHex)
    {
        // A null expectedHex becomes an empty string, which never equals a 64-character hash, so
        // the result is false.
        return string.Equals(ComputeSha256Hex(data), (expectedHex ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For C:\App\X.exe, the script removes any earlier C:\App\X.old.exe and renames X.exe to
    /// X.old.exe. It then moves the download to C:\App\X.exe and starts it. All paths are embedded
    /// as quoted literals.
    /// </summary>
    public static string BuildApplyScript(string currentExePath, string downloadedExePath, int processId)
    {
        AssertNoDesensitizedAccess();

        var directoryName = Path.GetDirectoryName(currentExePath) ?? string.Empty;
        var oldFileName = Path.GetFileNameWithoutExtension(currentExePath) + ".old.exe";
        var oldPath = Path.Combine(directoryName, oldFileName);

        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine("Set-StrictMode -Version 1");
        sb.Append("$dst = ").AppendLine(PowerShellQuote(currentExePath));
        sb.Append("$old = ").AppendLine(PowerShellQuote(oldPath));
        sb.Append("$src = ").AppendLine(PowerShellQuote(downloadedExePath));
        sb.AppendLine();
        sb.AppendLine("Start-Sleep -Seconds 2");
        // The process id is an integer, so it is appended without quoting.
        sb.Append("$targetPid = ").Append(processId).Append("; Write-Output \"waiting for process ").Append(processId).AppendLine("\"");
        sb.AppendLine("$running = Get-Process -Id $targetPid -ErrorAction SilentlyContinue");
        sb.AppendLine("if ($running) {");
        sb.Append("    Wait-Process -Id $targetPid -Timeout ").Append(ApplyWaitTimeoutSeconds).AppendLine(" -ErrorAction SilentlyContinue");
        sb.AppendLine("}");
        // If the process is still alive after the 2-second sleep plus up to
        // ApplyWaitTimeoutSeconds, the script exits with code 1 before touching any file.
        sb.AppendLine("if (Get-Process -Id $targetPid -ErrorAction SilentlyContinue) { exit 1 }");
        sb.AppendLine();
        sb.AppendLine("if (Test-Path $old) { Remove-Item $old -Force -ErrorAction SilentlyContinue }");
        // Rename-Item -NewName takes a bare file name, which is why oldFileName is kept apart from
        // oldPath.
        sb.Append("if (Test-Path $dst) { Rename-Item -Path $dst -NewName ").Append(PowerShellQuote(oldFileName)).AppendLine(" -Force }");
        sb.AppendLine("Move-Item -Path $src -Destination $dst -Force");
        sb.AppendLine();
        sb.AppendLine("Start-Process -FilePath $dst");
        // $MyInvocation.MyCommand.Path is the script's own file, so the script deletes itself
        // after launching the new executable.
        sb.AppendLine("Remove-Item $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the apply-update script to the temp folder and starts it in a
    /// detached powershell.exe.
    /// </summary>
    public void ApplyAndRestart(string downloadedExePath)
    {
        AssertNoDesensitizedAccess();

        // The executable path comes from Environment.ProcessPath, then the main module's file
        // name, and otherwise throws before anything is written.
        var exePath = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("无法获取当前进程路径。");

        var processId = Environment.ProcessId;

        // Per-run script name (pid suffix); scripts from earlier runs are
        // cleaned at construction (see CleanupStaleApplyScripts).
        var scriptDirectory = Path.Combine(Path.GetTempPath(), GuiLaunchHelper.TempDirectoryName);
        Directory.CreateDirectory(scriptDirectory);
        var scriptPath = Path.Combine(scriptDirectory, $"WCDupdate_apply_{processId}.ps1");
        var script = BuildApplyScript(exePath, downloadedExePath, processId);
        // The UTF-8 BOM lets Windows PowerShell read non-ASCII paths correctly. Without a BOM, it
        // decodes the file with the system ANSI code page.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(true));

        log?.Invoke("升级脚本已写入 " + scriptPath);

        // Process.Start does not wait for the script. The script proceeds only after this process
        // exits, so the caller has to shut down for the swap to happen.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = scriptDirectory,
        });
    }

    public static Action<string> CreateFileLogger()
    {
        // The log path is resolved once, when the logger is created. Each message is appended as a
        // timestamped line, and any IO failure is swallowed.
        var logPath = Path.Combine(DataPaths.GetDataDirectory(), "logs", "update.log");
        return message =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        };
    }

    /// <summary>
    /// Refuses downloading and applying updates while the restricted mode is active.
    /// </summary>
    private static void AssertNoDesensitizedAccess()
    {
        // DownloadAsync, BuildApplyScript and ApplyAndRestart call this guard. CheckForUpdateAsync
        // tests the same mode itself and returns a Failure instead of throwing.
        if (DataPaths.IsPortableMode())
        {
            throw new InvalidOperationException("脱敏模式下不允许下载软件更新。");
        }
    }

    private static string PowerShellQuote(string value)
    {
        // Builds a single-quoted PowerShell literal, in which $ is not expanded. An embedded quote
        // is doubled, so it's becomes 'it''s', and null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }

    public void Dispose()
    {
        http.Dispose();
    }

    /// <summary>
    /// A blank string is treated like a missing property, and non-blank values are trimmed before
    /// they are returned.
    /// </summary>
    private static string? ReadString(JsonElement root, string property)
    {
        if (root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String)
        {
            var value = element.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
