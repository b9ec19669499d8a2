/*
 * Record struct holding four long values, compared and hashed by value.
 */
namespace AndroidBackupCrypto;

internal readonly record struct LongQuad(long First, long Second, long Third, long Fourth)
{
    internal long GetFirst() => First;

    internal long GetSecond() => Second;

    internal long GetThird() => Third;

    internal long GetFourth() => Fourth;
}
