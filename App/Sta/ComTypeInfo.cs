using System;
using Interop.Structs;
using Interop;
using ComInterop;
using InvokeKind = System.Runtime.InteropServices.ComTypes.INVOKEKIND;
using RefType = uint;
using TypeAttr = System.Runtime.InteropServices.ComTypes.TYPEATTR;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("00020401-0000-0000-C000-000000000046")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComTypeInfo : IComIid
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

    internal unsafe void GetTypeAttrPtr(out TypeAttr* typeAttr)
    {
        fixed (TypeAttr** typeAttrPtr = &typeAttr)
        {
            GetTypeAttrPtr(typeAttrPtr);
        }
    }

    internal unsafe void GetIdsOfNames(int memberId, Span<BStrPointer> names, out uint count)
    {
        fixed (BStrPointer* namesPtr = &names.GetPinnableReference())
        {
            GetIdsOfNames(memberId, namesPtr, (uint)names.Length, out count);
        }
    }

    internal unsafe void GetRefTypeHandle(uint index, out RefType refType)
    {
        fixed (RefType* refTypePtr = &refType)
        {
            GetRefTypeHandle(index, refTypePtr);
        }
    }

    internal unsafe void GetTypeLibSlice(ReadOnlySpan<WideStringPointer> names, out int memberId)
    {
        fixed (WideStringPointer* namesPtr = &names.GetPinnableReference())
        {
            GetTypeLibSlice(namesPtr, (uint)names.Length, out memberId);
        }
    }

    internal unsafe void ResolveHandles(int memberId, out CoTaskMemHandle name, out CoTaskMemHandle docString, out uint helpContext, out CoTaskMemHandle helpFile)
    {
        name = new CoTaskMemHandle(0, true);
        docString = new CoTaskMemHandle(0, true);
        helpFile = new CoTaskMemHandle(0, true);
        BStrPointer nameValue;
        BStrPointer docStringValue;
        BStrPointer helpFileValue;
        ResolveHandles(memberId, &nameValue, &docStringValue, out helpContext, &helpFileValue);
        System.Runtime.InteropServices.Marshal.InitHandle(name, (System.IntPtr)nameValue);
        System.Runtime.InteropServices.Marshal.InitHandle(docString, (System.IntPtr)docStringValue);
        System.Runtime.InteropServices.Marshal.InitHandle(helpFile, (System.IntPtr)helpFileValue);
    }

    internal unsafe void GetRefTypeOffset(int memberId, out uint helpContext)
    {
        ResolveHandles(memberId, null, null, out helpContext, null);
    }

    internal unsafe void ResolveTypeInfo(int memberId, InvokeKind invokeKind, out CoTaskMemHandle dllName, out CoTaskMemHandle entryName, out ushort ordinal)
    {
        dllName = new CoTaskMemHandle(0, true);
        entryName = new CoTaskMemHandle(0, true);
        BStrPointer dllNameValue;
        BStrPointer entryNameValue;
        ResolveTypeInfo(memberId, invokeKind, &dllNameValue, &entryNameValue, out ordinal);
        System.Runtime.InteropServices.Marshal.InitHandle(dllName, (System.IntPtr)dllNameValue);
        System.Runtime.InteropServices.Marshal.InitHandle(entryName, (System.IntPtr)entryNameValue);
    }

    internal unsafe void ResolveTypeKind(int memberId, InvokeKind invokeKind, out ushort ordinal)
    {
        ResolveTypeInfo(memberId, invokeKind, null, null, out ordinal);
    }

    internal unsafe void ResolveTypeInfoPtr(int memberId, InvokeKind invokeKind, out void* address)
    {
        fixed (void** addressPtr = &address)
        {
            ResolveTypeInfoPtr(memberId, invokeKind, addressPtr);
        }
    }

    internal unsafe void QueryInterfaceOf<T>(ComUnknown* outer, out T result) where T : class
    {
        void* pointer = null;
        try
        {
            Guid iid = typeof(T).GUID;
            QueryInterfaceOf(outer, &iid, &pointer);
            result = !(pointer == null) ? ((T)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown((System.IntPtr)pointer)) : default(T);
        }
        finally
        {
            if (pointer != null)
            {
                System.Runtime.InteropServices.Marshal.Release((System.IntPtr)pointer);
            }
        }
    }

    internal unsafe void GetTypeHandle(int memberId, out CoTaskMemHandle handle)
    {
        handle = new CoTaskMemHandle(0, true);
        BStrPointer handleValue;
        GetTypeHandle(memberId, &handleValue);
        System.Runtime.InteropServices.Marshal.InitHandle(handle, (System.IntPtr)handleValue);
    }

    internal unsafe void ReleaseTypeAttr(in TypeAttr pTypeAttr)
    {
        fixed (TypeAttr* typeAttrPtr = &pTypeAttr)
        {
            ReleaseTypeAttr(typeAttrPtr);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComTypeInfoIid;
        }
    }

    internal static readonly Guid ComTypeInfoIid = new(132097U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
