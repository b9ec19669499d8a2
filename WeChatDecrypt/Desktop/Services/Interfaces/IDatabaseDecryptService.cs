namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// Central service for all database decryption operations.
/// </summary>
public interface IDatabaseDecryptService
{
    /// <summary>
    /// Returns the whole decrypted database as one in-memory byte array. Progress is a plain int.
    /// </summary>
    Task<byte[]> DecryptDatabaseAsync(string dbPath, byte[] key,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    Task<Dictionary<string, string>> DecryptAllAsync(
        Dictionary<string, Recovery.Core.Models.DatabaseKeyInfo> keys,
        string outputDir,
        IProgress<DecryptProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is synchronous, unlike the decrypt methods.
    /// </summary>
    bool ValidateKey(string dbPath, byte[] key);

    byte[] ExtractSalt(string dbPath);
}
