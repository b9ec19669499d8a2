/*
 * Prepares one database file of a backup for scanning: a plaintext SQLite file is copied into the
 * prepared folder under its ordinal, so the scanners never touch the source. A file that is not
 * plaintext SQLite needs a key; with a key it is handed to the sqlcipher tool on the PATH, which
 * exports a plaintext copy. The outcome, and why a file has no plaintext, is written beside it in
 * the reports folder.
 */
using System.Diagnostics;
using System.Text;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.Services;

public sealed record SqliteShardPreparation
{
    public required string SourcePath { get; init; }

    public required SqliteShardCryptoState State { get; init; }

    public string? PreparedPath { get; init; }

    public string? ProfileName { get; init; }

    public string? FailureReason { get; init; }

    public string? ReportPath { get; init; }

    public bool HasPlaintext => PreparedPath is not null && State is SqliteShardCryptoState.Plaintext or SqliteShardCryptoState.Encrypted or SqliteShardCryptoState.Decrypted;
}

public static class SqliteShardPreparer
{
    private const string SqlCipherTool = "sqlcipher";
    private static readonly byte[] SqliteMagic = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public static bool IsPlaintextSqlite(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var header = new byte[SqliteMagic.Length];
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length && header.AsSpan().SequenceEqual(SqliteMagic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static async Task<SqliteShardPreparation> PrepareAsync(
        string sourcePath,
        string preparedDir,
        string reportsDir,
        int ordinal,
        string? keyOrPassphrase,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(preparedDir);
        Directory.CreateDirectory(reportsDir);
        string name = $"{ordinal:D4}_{Path.GetFileName(sourcePath)}";
        string preparedPath = Path.Combine(preparedDir, name);
        SqliteShardPreparation result;
        if (IsPlaintextSqlite(sourcePath))
        {
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            await using (var target = new FileStream(preparedPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
            result = new SqliteShardPreparation { SourcePath = sourcePath, State = SqliteShardCryptoState.Plaintext, PreparedPath = preparedPath };
        }
        else if (string.IsNullOrEmpty(keyOrPassphrase))
        {
            result = new SqliteShardPreparation { SourcePath = sourcePath, State = SqliteShardCryptoState.NeedsKey, FailureReason = "文件不是明文 SQLite，需要密钥。" };
        }
        else
        {
            result = await DecryptAsync(sourcePath, preparedPath, keyOrPassphrase, cancellationToken).ConfigureAwait(false);
        }

        string reportPath = Path.Combine(reportsDir, name + ".txt");
        await File.WriteAllTextAsync(reportPath, $"{result.SourcePath}\n{result.State}\n{result.FailureReason}\n", cancellationToken).ConfigureAwait(false);
        return result with { ReportPath = reportPath };
    }

    /// <summary>
    /// Runs the sqlcipher tool with the key and exports the database into a plaintext copy. A key
    /// that does not open the file leaves no valid copy and reports NeedsKey.
    /// </summary>
    private static async Task<SqliteShardPreparation> DecryptAsync(string sourcePath, string preparedPath, string key, CancellationToken cancellationToken)
    {
        File.Delete(preparedPath);
        var start = new ProcessStartInfo(SqlCipherTool)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(sourcePath);
        string script = $"PRAGMA key = '{key.Replace("'", "''")}';\nATTACH DATABASE '{preparedPath.Replace("'", "''")}' AS plaintext KEY '';\nSELECT sqlcipher_export('plaintext');\nDETACH DATABASE plaintext;\n";
        string error;
        try
        {
            using var process = Process.Start(start)!;
            await process.StandardInput.WriteAsync(script).ConfigureAwait(false);
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await output.ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return new SqliteShardPreparation { SourcePath = sourcePath, State = SqliteShardCryptoState.Unsupported, FailureReason = "sqlcipher: " + ex.Message };
        }

        if (File.Exists(preparedPath) && new FileInfo(preparedPath).Length > 0 && IsPlaintextSqlite(preparedPath))
        {
            return new SqliteShardPreparation { SourcePath = sourcePath, State = SqliteShardCryptoState.Decrypted, PreparedPath = preparedPath, ProfileName = SqlCipherTool };
        }

        File.Delete(preparedPath);
        return new SqliteShardPreparation { SourcePath = sourcePath, State = SqliteShardCryptoState.NeedsKey, FailureReason = error.Trim() };
    }
}
