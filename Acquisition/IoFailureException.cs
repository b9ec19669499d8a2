/*
 * An IOException that also keeps its message in a private field, returned by GetMessage.
 */
namespace Acquisition;

internal sealed class IoFailureException : IOException
{
    private readonly string message;
    public IoFailureException(string message) : base(message)
    {
        this.message = message;
    }

    internal string GetMessage()
    {
        return message;
    }
}
