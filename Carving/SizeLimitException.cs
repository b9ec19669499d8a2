/*
 * Carries the actual size and the allowed maximum when an input is too large.
 */
namespace Carving;

internal sealed partial class SizeLimitException : Exception
{
    internal long ActualSize { get; }

    internal long MaxSize { get; }

    internal SizeLimitException(long actualSize, long maxSize)
        : base($"The input is {actualSize} bytes, above the limit of {maxSize} bytes.")
    {
        ActualSize = actualSize;
        MaxSize = maxSize;
    }
}
