/*
 * Carries the contact, session and message counts from a WeChat 3.x import as a read-only result,
 * fixed once by the constructor.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed class WeChat3xImportOutcome
{
    public WeChat3xImportOutcome(int contactCount, int sessionCount, int messageCount)
    {
        ContactCount = contactCount;
        SessionCount = sessionCount;
        MessageCount = messageCount;
    }

    public int ContactCount { get; }
    public int SessionCount { get; }
    public int MessageCount { get; }
}
