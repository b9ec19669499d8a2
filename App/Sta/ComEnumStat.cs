using System;
using Interop.Structs;
using Interop;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("0000000D-0000-0000-C000-000000000046")]
[System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComEnumStat : IComIid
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

    internal unsafe void NextElements(System.Span<StatStorage> elements, out uint fetched)
    {
        fixed (uint* fetchedPtr = &fetched)
        {
            fixed (StatStorage* elementsPtr = &elements.GetPinnableReference())
            {
                NextElements((uint)elements.Length, elementsPtr, fetchedPtr);
            }
        }
    }

    internal unsafe void FillElements(System.Span<StatStorage> elements)
    {
        fixed (StatStorage* elementsPtr = &elements.GetPinnableReference())
        {
            NextElements((uint)elements.Length, elementsPtr, null);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComEnumIid;
        }
    }

    internal static readonly Guid ComEnumIid = new(13U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
