/*
 * The SQLCipher layout a database was written with: its page size, the HMAC algorithm, the PBKDF2
 * iterations that turn the encryption key into the HMAC key, and the reserved bytes at each page's
 * end (IV plus HMAC, rounded up to the cipher block).
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Crypto.Profiles;

public sealed record DatabaseCipherProfile(
    int PageSize,
    HashAlgorithmName HmacAlgorithm,
    int HmacKeyIterations,
    int ReserveBytes);
