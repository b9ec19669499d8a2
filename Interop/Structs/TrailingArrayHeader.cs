namespace Interop.Structs;

[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal struct TrailingArrayHeader
{
    internal static unsafe int ComputeSize(int elementCount)
    {
        int size = sizeof(TrailingArrayHeader);
        bool flag = elementCount > 1;
        if (flag)
        {
            size += checked((elementCount - 1) * sizeof(ArrayElement));
        }
        else
        {
            bool flag2 = elementCount < 0;
            if (flag2)
            {
                throw new global::System.ArgumentOutOfRangeException();
            }
        }

        return size;
    }

    internal ushort flags;

    internal global::Interop.FeatureFlags type;

    internal uint count;

    internal uint reserved;

    internal unsafe void* data;

    internal global::Interop.FixedBuffer<ArrayElement> items;
}
