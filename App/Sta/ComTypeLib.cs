using System;
using Interop.Structs;
using Interop;
using LibAttr = System.Runtime.InteropServices.ComTypes.TYPELIBATTR;
using TypeKind = System.Runtime.InteropServices.ComTypes.TYPEKIND;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("00020402-0000-0000-C000-000000000046")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComTypeLib : IComIid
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

    internal unsafe void GetTypeInfoByIndex(uint index, out TypeKind kind)
    {
        fixed (TypeKind* kindPtr = &kind)
        {
            GetTypeInfoByIndex(index, kindPtr);
        }
    }

    internal unsafe void GetTypeInfoByGuid(in Guid guid, out ComTypeInfo* typeInfo)
    {
        fixed (Guid* guidPtr = &guid)
        {
            GetTypeInfoByGuid(guidPtr, out typeInfo);
        }
    }

    internal unsafe void GetLibAttrPtr(out LibAttr* libAttr)
    {
        fixed (LibAttr** libAttrPtr = &libAttr)
        {
            GetLibAttrPtr(libAttrPtr);
        }
    }

    internal unsafe void ResolveLibHandles(int index, out CoTaskMemHandle name, out CoTaskMemHandle docString, out uint helpContext, out CoTaskMemHandle helpFile)
    {
        name = new CoTaskMemHandle(0, true);
        docString = new CoTaskMemHandle(0, true);
        helpFile = new CoTaskMemHandle(0, true);
        BStrPointer nameValue;
        BStrPointer docStringValue;
        BStrPointer helpFileValue;
        ResolveLibHandles(index, &nameValue, &docStringValue, out helpContext, &helpFileValue);
        System.Runtime.InteropServices.Marshal.InitHandle(name, (System.IntPtr)nameValue);
        System.Runtime.InteropServices.Marshal.InitHandle(docString, (System.IntPtr)docStringValue);
        System.Runtime.InteropServices.Marshal.InitHandle(helpFile, (System.IntPtr)helpFileValue);
    }

    internal unsafe void GetLibOffset(int index, out uint helpContext)
    {
        ResolveLibHandles(index, null, null, out helpContext, null);
    }

    internal unsafe void GetDocumentation(ref Span<char> nameBuffer, uint hashValue, out Win32Bool found)
    {
        if (nameBuffer != null && nameBuffer.LastIndexOf('\0') == -1)
        {
            throw new System.ArgumentException(LocalizedText.LocalizedStrings.ErrorMessage(), LocalizedText.LocalizedStrings.ParameterName());
        }
        fixed (Win32Bool* foundPtr = &found)
        {
            fixed (char* namePtr = &nameBuffer.GetPinnableReference())
            {
                var name = (WideStringPointer)namePtr;
                GetDocumentation(name, hashValue, foundPtr);
                nameBuffer = nameBuffer.Slice(0, name.GetLength());
            }
        }
    }

    internal unsafe void GetTypeInfoOfName(ref Span<char> nameBuffer, uint hashValue, out ComTypeInfo* typeInfo, out int memberId, ref ushort found)
    {
        if (nameBuffer != null && nameBuffer.LastIndexOf('\0') == -1)
        {
            throw new System.ArgumentException(LocalizedText.LocalizedStrings.ErrorMessage(), LocalizedText.LocalizedStrings.ParameterName());
        }
        fixed (char* namePtr = &nameBuffer.GetPinnableReference())
        {
            var name = (WideStringPointer)namePtr;
            GetTypeInfoOfName(name, hashValue, out typeInfo, out memberId, ref found);
            nameBuffer = nameBuffer.Slice(0, name.GetLength());
        }
    }

    internal unsafe void ReleaseLibAttr(in LibAttr pTLibAttr)
    {
        fixed (LibAttr* libAttrPtr = &pTLibAttr)
        {
            ReleaseLibAttr(libAttrPtr);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComTypeLibIid;
        }
    }

    internal static readonly Guid ComTypeLibIid = new(132098U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
