using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Interop.Structs;

[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal struct ValueUnion
{
    [UnscopedRef]
    internal unsafe ref uint CountRef
    {
        get
        {
            fixed (ValuePayload* s = &payload)
            {
                return ref s->count;
            }
        }
    }

    [UnscopedRef]
    internal unsafe ref global::Interop.VariantValue* StreamRef
    {
        get
        {
            fixed (ValuePayload* s = &payload)
            {
                return ref s->streamPtr;
            }
        }
    }

    internal int tag;

    internal global::Interop.WideStringPointer reserved;

    internal ValuePayload payload;

    internal global::ComStructs.StorageInfo info;

    internal System.Runtime.InteropServices.ComTypes.VARFLAGS extra;

    internal System.Runtime.InteropServices.ComTypes.VARKIND extra2;

    [StructLayout(LayoutKind.Explicit)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct ValuePayload
    {
        [FieldOffset(0)]
        internal uint count;

        [FieldOffset(0)]
        internal unsafe global::Interop.VariantValue* streamPtr;
    }
}
