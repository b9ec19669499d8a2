using System;
using Interop;

namespace ComInterop;

[System.Runtime.InteropServices.Guid("00000000-0000-0000-C000-000000000046")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComUnknown : IComIid
{
    internal struct VTable
    {
        internal unsafe delegate* unmanaged[Stdcall]<ComUnknown*, Guid*, void**, HResult> QueryInterfaceFn;

        internal unsafe delegate* unmanaged[Stdcall]<ComUnknown*, uint> AddRefFn;

        internal unsafe delegate* unmanaged[Stdcall]<ComUnknown*, uint> ReleaseFn;
    }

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

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComUnknownIid;
        }
    }

    internal static readonly Guid ComUnknownIid = new(0U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
