using System;
using Interop.Structs;
using Interop;
using BindPtr = System.Runtime.InteropServices.ComTypes.BINDPTR;
using DescKind = System.Runtime.InteropServices.ComTypes.DESCKIND;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("00020403-0000-0000-C000-000000000046")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComTypeComp : IComIid
{
    private unsafe void** vtable;

    internal unsafe HResult QueryInterface<T>(out T result) where T : class
    {
        void* pointer = null;
        try
        {
            Guid iid = typeof(T).GUID;
            var hr = QueryInterface(&iid, &pointer);
            result = !(pointer == null) ? ((T)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown((System.IntPtr)pointer)) : default(T);
            return hr;
        }
        finally
        {
            if (pointer != null)
            {
                System.Runtime.InteropServices.Marshal.Release((System.IntPtr)pointer);
            }
        }
    }

    internal unsafe void Bind(WideStringPointer name, uint hashValue, ushort flags, out ComTypeInfo* typeInfo, out BindPtr bindPtr, out DescKind descKind)
    {
        fixed (BindPtr* bindPtrPointer = &bindPtr)
        {
            Bind(name, hashValue, flags, out typeInfo, bindPtrPointer, out descKind);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComTypeCompIid;
        }
    }

    internal static readonly Guid ComTypeCompIid = new(132099U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
