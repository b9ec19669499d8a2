using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Interop.Structs;

[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal struct RefUnion
{
    [UnscopedRef]
    internal unsafe ref RefUnion* SelfRef
    {
        get
        {
            fixed (RefVariants* s = &variants)
            {
                return ref s->SelfPtr;
            }
        }
    }

    [UnscopedRef]
    internal unsafe ref global::Interop.BufferHeader* VtblRef
    {
        get
        {
            fixed (RefVariants* s = &variants)
            {
                return ref s->VtblPtr;
            }
        }
    }

    [UnscopedRef]
    internal unsafe ref uint CountRef
    {
        get
        {
            fixed (RefVariants* s = &variants)
            {
                return ref s->count;
            }
        }
    }

    internal RefVariants variants;

    internal global::Interop.VarType pointer;

    [StructLayout(LayoutKind.Explicit)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
    internal struct RefVariants
    {
        [FieldOffset(0)]
        internal unsafe RefUnion* SelfPtr;

        [FieldOffset(0)]
        internal unsafe global::Interop.BufferHeader* VtblPtr;

        [FieldOffset(0)]
        internal uint count;
    }
}
