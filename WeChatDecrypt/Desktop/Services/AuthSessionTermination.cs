/*
 * Carries a termination message tagged with the session generation it applies to.
 */
#pragma warning disable CS0612,CS0618,CS0628,CS1591,CS3021,CS8073,CS0104,CA1416
namespace WeChatDecrypt.Desktop.Services;

public sealed record AuthSessionTermination(
    string Message,
    long SessionGeneration);
