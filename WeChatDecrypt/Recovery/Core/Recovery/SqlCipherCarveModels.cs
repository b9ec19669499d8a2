/*
 * Limits and report of a SQLCipher carve over an NTFS volume's free clusters, and the page
 * authentication check the carve rests on: SQLCipher keeps an IV and an HMAC in each page's reserved
 * tail, keyed by PBKDF2 over the encryption key and the page-1 salt XOR 0x3A.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Crypto.Profiles;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>A zero in MaximumInspectedClusters or MaximumCandidates lifts that limit.</summary>
public sealed record SqlCipherVolumeCarveOptions(
    long MaximumInspectedClusters,
    int MaximumPagesPerCandidate,
    int MaximumCandidates,
    bool SkipZeroClusters);

public sealed record SqlCipherVolumeCarveReport(
    SqlCipherVolumeCarveStatus Status,
    SqlCipherVolumeCarveRejectionCode RejectionCode,
    long InspectedClusters,
    long SkippedZeroClusters,
    long FalsePositives,
    long CandidateRuns,
    long DeferredSeeds,
    long RunClustersSkipped,
    long PagesTotal,
    IReadOnlyList<SqlCipherCarveCandidate> Candidates)
{
    internal static SqlCipherVolumeCarveReport Reject(SqlCipherVolumeCarveRejectionCode code) =>
        new(SqlCipherVolumeCarveStatus.Rejected, code, 0, 0, 0, 0, 0, 0, 0, Array.Empty<SqlCipherCarveCandidate>());
}

internal static class SqlCipherPageCipher
{
    private const int SaltLength = 16;
    private const int IvLength = 16;
    private const byte HmacSaltMask = 0x3A;

    /// <summary>Page 1 carries the salt in its first 16 bytes, which the HMAC does not cover.</summary>
    internal static bool VerifyPage1Hmac(DatabaseCipherProfile profile, byte[] page1, byte[] encKey) =>
        page1.Length == profile.PageSize && Verify(profile, page1, encKey, page1.AsSpan(0, SaltLength), 1, SaltLength);

    internal static bool VerifyPageHmac(DatabaseCipherProfile profile, byte[] page, byte[] encKey, byte[] salt, int pageNumber) =>
        page.Length == profile.PageSize && Verify(profile, page, encKey, salt, pageNumber, 0);

    private static bool Verify(DatabaseCipherProfile profile, byte[] page, byte[] encKey, ReadOnlySpan<byte> salt, int pageNumber, int offset)
    {
        int hmacLength = HashLength(profile.HmacAlgorithm);
        int contentEnd = profile.PageSize - profile.ReserveBytes + IvLength;
        if (contentEnd <= offset || contentEnd + hmacLength > page.Length) return false;

        Span<byte> hmacSalt = stackalloc byte[SaltLength];
        for (int index = 0; index < SaltLength; index++) hmacSalt[index] = (byte)(salt[index] ^ HmacSaltMask);
        byte[] hmacKey = Rfc2898DeriveBytes.Pbkdf2(encKey, hmacSalt, profile.HmacKeyIterations, profile.HmacAlgorithm, encKey.Length);
        try
        {
            using IncrementalHash hmac = IncrementalHash.CreateHMAC(profile.HmacAlgorithm, hmacKey);
            hmac.AppendData(page, offset, contentEnd - offset);
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(number, pageNumber);
            hmac.AppendData(number);
            return CryptographicOperations.FixedTimeEquals(hmac.GetHashAndReset(), page.AsSpan(contentEnd, hmacLength));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hmacKey);
        }
    }

    private static int HashLength(HashAlgorithmName algorithm) =>
        algorithm == HashAlgorithmName.SHA512 ? 64 : algorithm == HashAlgorithmName.SHA256 ? 32 : 20;
}
