/*
 * The text forms the backup workspace writes: a name reduced to the lowercase hex SHA-256 of its
 * UTF-8 bytes, and the journal header that records which scope, source and nonce a staging
 * directory belongs to.
 */
using System.Security.Cryptography;
using System.Text;

namespace Backup;

internal static class HeaderCodec
{
    private const string JournalMagic = "wcd-android-backup-journal/1";

    internal static string Encode(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>One line each for the magic, the scope key, the source hash and the nonce.</summary>
    internal static byte[] Encode(string scopeKey, string sourceSha256, string nonce) =>
        Encoding.UTF8.GetBytes(string.Join('\n', JournalMagic, scopeKey, sourceSha256, nonce) + "\n");
}
