/*
 * Keeps a database key as raw bytes with optional hex text, and can wipe it in place or make a
 * deep copy.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Models;

public class DatabaseKeyInfo
{
    private string? _rawKey;
    public string RawKey
    {
        // When no string has been assigned, the hex text is rebuilt from KeyBytes on every read,
        // so it follows KeyBytes.
        get => _rawKey ?? Convert.ToHexString(KeyBytes);
        set => _rawKey = value;
    }
    public byte[] KeyBytes { get; set; } = Array.Empty<byte>();
    public string DatabasePath { get; set; } = string.Empty;
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public bool IsValid { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public void ClearSensitiveData()
    {
        CryptographicOperations.ZeroMemory(KeyBytes);
        CryptographicOperations.ZeroMemory(Salt);
        KeyBytes = Array.Empty<byte>();
        Salt = Array.Empty<byte>();
        _rawKey = null;
    }

    public DatabaseKeyInfo Copy()
    {
        var copy = (DatabaseKeyInfo)MemberwiseClone();
        // MemberwiseClone shares the arrays, so cloning them keeps ClearSensitiveData on one copy
        // from zeroing the other.
        copy.KeyBytes = (byte[])KeyBytes.Clone();
        copy.Salt = (byte[])Salt.Clone();
        return copy;
    }
}
