/*
 * ArgumentException with a fixed message, thrown when a target escapes its root.
 */
namespace Backup;

internal sealed class PathEscapeException : ArgumentException
{
    internal PathEscapeException() : base("Verified target resolves outside its required containment root.")
    {
    }
}
