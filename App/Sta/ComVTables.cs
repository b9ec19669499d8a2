using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using ComInterop;
using Interop;
using Interop.Structs;
using BindPtr = System.Runtime.InteropServices.ComTypes.BINDPTR;
using DescKind = System.Runtime.InteropServices.ComTypes.DESCKIND;
using InvokeKind = System.Runtime.InteropServices.ComTypes.INVOKEKIND;
using LibAttr = System.Runtime.InteropServices.ComTypes.TYPELIBATTR;
using RefType = uint;
using TypeAttr = System.Runtime.InteropServices.ComTypes.TYPEATTR;
using TypeKind = System.Runtime.InteropServices.ComTypes.TYPEKIND;

namespace App.Sta;

// The raw halves of the COM interface structs in this folder: each method calls its slot of the
// object's vtable (IUnknown's three slots first, then the interface's own in declared order).

internal partial struct ComEnumStat
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComEnumStat*, Guid*, void**, HResult>)vtable[0])((ComEnumStat*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe HResult NextElements(uint count, StatStorage* elements, uint* fetched)
    {
        return ((delegate* unmanaged[Stdcall]<ComEnumStat*, uint, StatStorage*, uint*, HResult>)vtable[3])((ComEnumStat*)Unsafe.AsPointer(ref this), count, elements, fetched);
    }
}

internal partial struct ComStream
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComStream*, Guid*, void**, HResult>)vtable[0])((ComStream*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe HResult Read(void* buffer, uint count, uint* bytesRead)
    {
        return ((delegate* unmanaged[Stdcall]<ComStream*, void*, uint, uint*, HResult>)vtable[3])((ComStream*)Unsafe.AsPointer(ref this), buffer, count, bytesRead);
    }

    internal unsafe HResult Write(void* buffer, uint count, uint* bytesWritten)
    {
        return ((delegate* unmanaged[Stdcall]<ComStream*, void*, uint, uint*, HResult>)vtable[4])((ComStream*)Unsafe.AsPointer(ref this), buffer, count, bytesWritten);
    }

    internal unsafe void Seek(long offset, SeekOrigin origin, ulong* newPosition)
    {
        ((delegate* unmanaged[Stdcall]<ComStream*, long, SeekOrigin, ulong*, HResult>)vtable[5])((ComStream*)Unsafe.AsPointer(ref this), offset, origin, newPosition).ThrowIfFailed();
    }

    internal unsafe void CopyTo(ComStream* destination, ulong byteCount, ulong* bytesRead, ulong* bytesWritten)
    {
        ((delegate* unmanaged[Stdcall]<ComStream*, ComStream*, ulong, ulong*, ulong*, HResult>)vtable[7])((ComStream*)Unsafe.AsPointer(ref this), destination, byteCount, bytesRead, bytesWritten).ThrowIfFailed();
    }

    internal unsafe void Stat(StatStorage* stat, uint flags)
    {
        ((delegate* unmanaged[Stdcall]<ComStream*, StatStorage*, uint, HResult>)vtable[12])((ComStream*)Unsafe.AsPointer(ref this), stat, flags).ThrowIfFailed();
    }
}

internal partial struct ComStorage
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComStorage*, Guid*, void**, HResult>)vtable[0])((ComStorage*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void CreateStream(char* name, StorageMode mode, uint reserved1, uint reserved2, out ComStream* stream)
    {
        fixed (ComStream** streamPointer = &stream)
        {
            ((delegate* unmanaged[Stdcall]<ComStorage*, char*, StorageMode, uint, uint, ComStream**, HResult>)vtable[3])((ComStorage*)Unsafe.AsPointer(ref this), name, mode, reserved1, reserved2, streamPointer).ThrowIfFailed();
        }
    }

    internal unsafe void OpenStream(char* name, void* reserved1, StorageMode mode, uint reserved2, out ComStream* stream)
    {
        fixed (ComStream** streamPointer = &stream)
        {
            ((delegate* unmanaged[Stdcall]<ComStorage*, char*, void*, StorageMode, uint, ComStream**, HResult>)vtable[4])((ComStorage*)Unsafe.AsPointer(ref this), name, reserved1, mode, reserved2, streamPointer).ThrowIfFailed();
        }
    }

    internal unsafe void CreateStorage(char* name, StorageMode mode, uint reserved1, uint reserved2, out ComStorage* storage)
    {
        fixed (ComStorage** storagePointer = &storage)
        {
            ((delegate* unmanaged[Stdcall]<ComStorage*, char*, StorageMode, uint, uint, ComStorage**, HResult>)vtable[5])((ComStorage*)Unsafe.AsPointer(ref this), name, mode, reserved1, reserved2, storagePointer).ThrowIfFailed();
        }
    }

    internal unsafe void OpenStorage(char* name, ComStorage* priority, StorageMode mode, ushort** snbExclude, uint reserved, out ComStorage* storage)
    {
        fixed (ComStorage** storagePointer = &storage)
        {
            ((delegate* unmanaged[Stdcall]<ComStorage*, char*, ComStorage*, StorageMode, ushort**, uint, ComStorage**, HResult>)vtable[6])((ComStorage*)Unsafe.AsPointer(ref this), name, priority, mode, snbExclude, reserved, storagePointer).ThrowIfFailed();
        }
    }

    internal unsafe void CopyElementsTo(uint excludedCount, Guid* excludedIids, ushort** snbExclude, ComStorage* destination)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, uint, Guid*, ushort**, ComStorage*, HResult>)vtable[7])((ComStorage*)Unsafe.AsPointer(ref this), excludedCount, excludedIids, snbExclude, destination).ThrowIfFailed();
    }

    internal unsafe void MoveElementTo(char* name, ComStorage* destination, char* newName, uint flags)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, char*, ComStorage*, char*, uint, HResult>)vtable[8])((ComStorage*)Unsafe.AsPointer(ref this), name, destination, newName, flags).ThrowIfFailed();
    }

    internal unsafe void EnumElements(uint reserved1, void* reserved2, uint reserved3, out ComEnumStat* enumerator)
    {
        fixed (ComEnumStat** enumeratorPointer = &enumerator)
        {
            ((delegate* unmanaged[Stdcall]<ComStorage*, uint, void*, uint, ComEnumStat**, HResult>)vtable[11])((ComStorage*)Unsafe.AsPointer(ref this), reserved1, reserved2, reserved3, enumeratorPointer).ThrowIfFailed();
        }
    }

    internal unsafe void DestroyElement(char* name)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, char*, HResult>)vtable[12])((ComStorage*)Unsafe.AsPointer(ref this), name).ThrowIfFailed();
    }

    internal unsafe void RenameElement(char* oldName, char* newName)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, char*, char*, HResult>)vtable[13])((ComStorage*)Unsafe.AsPointer(ref this), oldName, newName).ThrowIfFailed();
    }

    internal unsafe void SetElementTimes(char* name, FILETIME* created, FILETIME* accessed, FILETIME* modified)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, char*, FILETIME*, FILETIME*, FILETIME*, HResult>)vtable[14])((ComStorage*)Unsafe.AsPointer(ref this), name, created, accessed, modified).ThrowIfFailed();
    }

    internal unsafe void SetClass(Guid* clsid)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, Guid*, HResult>)vtable[15])((ComStorage*)Unsafe.AsPointer(ref this), clsid).ThrowIfFailed();
    }

    internal unsafe void StatElement(StatStorage* stat, uint flags)
    {
        ((delegate* unmanaged[Stdcall]<ComStorage*, StatStorage*, uint, HResult>)vtable[17])((ComStorage*)Unsafe.AsPointer(ref this), stat, flags).ThrowIfFailed();
    }
}

internal partial struct ComTypeComp
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComTypeComp*, Guid*, void**, HResult>)vtable[0])((ComTypeComp*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void Bind(WideStringPointer name, uint hashValue, ushort flags, out ComTypeInfo* typeInfo, BindPtr* bindPtr, out DescKind descKind)
    {
        fixed (ComTypeInfo** typeInfoPointer = &typeInfo)
        {
            fixed (DescKind* descKindPointer = &descKind)
            {
                ((delegate* unmanaged[Stdcall]<ComTypeComp*, WideStringPointer, uint, ushort, ComTypeInfo**, BindPtr*, DescKind*, HResult>)vtable[3])((ComTypeComp*)Unsafe.AsPointer(ref this), name, hashValue, flags, typeInfoPointer, bindPtr, descKindPointer).ThrowIfFailed();
            }
        }
    }
}

internal partial struct ComTypeInfo
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComTypeInfo*, Guid*, void**, HResult>)vtable[0])((ComTypeInfo*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void GetTypeAttrPtr(TypeAttr** typeAttr)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, TypeAttr**, HResult>)vtable[3])((ComTypeInfo*)Unsafe.AsPointer(ref this), typeAttr).ThrowIfFailed();
    }

    internal unsafe void GetIdsOfNames(int memberId, BStrPointer* names, uint maxNames, out uint count)
    {
        fixed (uint* countPointer = &count)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeInfo*, int, BStrPointer*, uint, uint*, HResult>)vtable[7])((ComTypeInfo*)Unsafe.AsPointer(ref this), memberId, names, maxNames, countPointer).ThrowIfFailed();
        }
    }

    internal unsafe void GetRefTypeHandle(uint index, RefType* refType)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, uint, RefType*, HResult>)vtable[8])((ComTypeInfo*)Unsafe.AsPointer(ref this), index, refType).ThrowIfFailed();
    }

    internal unsafe void GetTypeLibSlice(WideStringPointer* names, uint count, out int memberId)
    {
        fixed (int* memberIdPointer = &memberId)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeInfo*, WideStringPointer*, uint, int*, HResult>)vtable[10])((ComTypeInfo*)Unsafe.AsPointer(ref this), names, count, memberIdPointer).ThrowIfFailed();
        }
    }

    internal unsafe void ResolveHandles(int memberId, BStrPointer* name, BStrPointer* docString, out uint helpContext, BStrPointer* helpFile)
    {
        fixed (uint* helpContextPointer = &helpContext)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeInfo*, int, BStrPointer*, BStrPointer*, uint*, BStrPointer*, HResult>)vtable[12])((ComTypeInfo*)Unsafe.AsPointer(ref this), memberId, name, docString, helpContextPointer, helpFile).ThrowIfFailed();
        }
    }

    internal unsafe void ResolveTypeInfo(int memberId, InvokeKind invokeKind, BStrPointer* dllName, BStrPointer* entryName, out ushort ordinal)
    {
        fixed (ushort* ordinalPointer = &ordinal)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeInfo*, int, InvokeKind, BStrPointer*, BStrPointer*, ushort*, HResult>)vtable[13])((ComTypeInfo*)Unsafe.AsPointer(ref this), memberId, invokeKind, dllName, entryName, ordinalPointer).ThrowIfFailed();
        }
    }

    internal unsafe void ResolveTypeInfoPtr(int memberId, InvokeKind invokeKind, void** address)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, int, InvokeKind, void**, HResult>)vtable[15])((ComTypeInfo*)Unsafe.AsPointer(ref this), memberId, invokeKind, address).ThrowIfFailed();
    }

    internal unsafe void QueryInterfaceOf(ComUnknown* outer, Guid* iid, void** result)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, ComUnknown*, Guid*, void**, HResult>)vtable[16])((ComTypeInfo*)Unsafe.AsPointer(ref this), outer, iid, result).ThrowIfFailed();
    }

    internal unsafe void GetTypeHandle(int memberId, BStrPointer* handle)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, int, BStrPointer*, HResult>)vtable[17])((ComTypeInfo*)Unsafe.AsPointer(ref this), memberId, handle).ThrowIfFailed();
    }

    internal unsafe void ReleaseTypeAttr(TypeAttr* typeAttr)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeInfo*, TypeAttr*, void>)vtable[19])((ComTypeInfo*)Unsafe.AsPointer(ref this), typeAttr);
    }
}

internal partial struct ComTypeLib
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ComTypeLib*, Guid*, void**, HResult>)vtable[0])((ComTypeLib*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void GetTypeInfoByIndex(uint index, TypeKind* kind)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeLib*, uint, TypeKind*, HResult>)vtable[5])((ComTypeLib*)Unsafe.AsPointer(ref this), index, kind).ThrowIfFailed();
    }

    internal unsafe void GetTypeInfoByGuid(Guid* guid, out ComTypeInfo* typeInfo)
    {
        fixed (ComTypeInfo** typeInfoPointer = &typeInfo)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeLib*, Guid*, ComTypeInfo**, HResult>)vtable[6])((ComTypeLib*)Unsafe.AsPointer(ref this), guid, typeInfoPointer).ThrowIfFailed();
        }
    }

    internal unsafe void GetLibAttrPtr(LibAttr** libAttr)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeLib*, LibAttr**, HResult>)vtable[7])((ComTypeLib*)Unsafe.AsPointer(ref this), libAttr).ThrowIfFailed();
    }

    internal unsafe void ResolveLibHandles(int index, BStrPointer* name, BStrPointer* docString, out uint helpContext, BStrPointer* helpFile)
    {
        fixed (uint* helpContextPointer = &helpContext)
        {
            ((delegate* unmanaged[Stdcall]<ComTypeLib*, int, BStrPointer*, BStrPointer*, uint*, BStrPointer*, HResult>)vtable[9])((ComTypeLib*)Unsafe.AsPointer(ref this), index, name, docString, helpContextPointer, helpFile).ThrowIfFailed();
        }
    }

    internal unsafe void GetDocumentation(WideStringPointer name, uint hashValue, Win32Bool* found)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeLib*, WideStringPointer, uint, Win32Bool*, HResult>)vtable[10])((ComTypeLib*)Unsafe.AsPointer(ref this), name, hashValue, found).ThrowIfFailed();
    }

    internal unsafe void GetTypeInfoOfName(WideStringPointer name, uint hashValue, out ComTypeInfo* typeInfo, out int memberId, ref ushort found)
    {
        fixed (ComTypeInfo** typeInfoPointer = &typeInfo)
        {
            fixed (int* memberIdPointer = &memberId)
            {
                fixed (ushort* foundPointer = &found)
                {
                    ((delegate* unmanaged[Stdcall]<ComTypeLib*, WideStringPointer, uint, ComTypeInfo**, int*, ushort*, HResult>)vtable[11])((ComTypeLib*)Unsafe.AsPointer(ref this), name, hashValue, typeInfoPointer, memberIdPointer, foundPointer).ThrowIfFailed();
                }
            }
        }
    }

    internal unsafe void ReleaseLibAttr(LibAttr* libAttr)
    {
        ((delegate* unmanaged[Stdcall]<ComTypeLib*, LibAttr*, void>)vtable[12])((ComTypeLib*)Unsafe.AsPointer(ref this), libAttr);
    }
}
