/*
 * Record struct holding four long values, compared and hashed by value.
 */
namespace AndroidBackupCrypto;

internal readonly record struct LongQuad(long First, long Second, long Third, long Fourth);
