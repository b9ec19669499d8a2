using System;
using System.Runtime.CompilerServices;
using Interop;
using PointerBlock = System.Runtime.InteropServices.ComTypes.DISPPARAMS;

namespace ComInterop;

// The raw halves of the COM interface structs ComUnknown (IUnknown), ChannelProxy (IRecordInfo) and
// DispatchProxy (IDispatch): each method calls its slot of the object's vtable.

internal partial struct ComUnknown
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((VTable*)vtable)->QueryInterfaceFn((ComUnknown*)Unsafe.AsPointer(ref this), iid, result);
    }
}

internal partial struct ChannelProxy
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<ChannelProxy*, Guid*, void**, HResult>)vtable[0])((ChannelProxy*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void GetGuid(Guid* guid)
    {
        ((delegate* unmanaged[Stdcall]<ChannelProxy*, Guid*, HResult>)vtable[6])((ChannelProxy*)Unsafe.AsPointer(ref this), guid).ThrowIfFailed();
    }

    internal unsafe void GetHandle(BStrPointer* name)
    {
        ((delegate* unmanaged[Stdcall]<ChannelProxy*, BStrPointer*, HResult>)vtable[7])((ChannelProxy*)Unsafe.AsPointer(ref this), name).ThrowIfFailed();
    }

    internal unsafe void Invoke(void* data, WideStringPointer fieldName, out VariantValue value)
    {
        fixed (VariantValue* valuePointer = &value)
        {
            ((delegate* unmanaged[Stdcall]<ChannelProxy*, void*, WideStringPointer, VariantValue*, HResult>)vtable[10])((ChannelProxy*)Unsafe.AsPointer(ref this), data, fieldName, valuePointer).ThrowIfFailed();
        }
    }

    internal unsafe void InvokeWithOutput(void* data, WideStringPointer fieldName, out VariantValue value, void** arrayData)
    {
        fixed (VariantValue* valuePointer = &value)
        {
            ((delegate* unmanaged[Stdcall]<ChannelProxy*, void*, WideStringPointer, VariantValue*, void**, HResult>)vtable[11])((ChannelProxy*)Unsafe.AsPointer(ref this), data, fieldName, valuePointer, arrayData).ThrowIfFailed();
        }
    }

    internal unsafe void SetField(uint flags, void* data, WideStringPointer fieldName, in VariantValue value)
    {
        fixed (VariantValue* valuePointer = &value)
        {
            ((delegate* unmanaged[Stdcall]<ChannelProxy*, uint, void*, WideStringPointer, VariantValue*, HResult>)vtable[12])((ChannelProxy*)Unsafe.AsPointer(ref this), flags, data, fieldName, valuePointer).ThrowIfFailed();
        }
    }

    internal unsafe void SetFieldNoCopy(uint flags, void* data, WideStringPointer fieldName, in VariantValue value)
    {
        fixed (VariantValue* valuePointer = &value)
        {
            ((delegate* unmanaged[Stdcall]<ChannelProxy*, uint, void*, WideStringPointer, VariantValue*, HResult>)vtable[13])((ChannelProxy*)Unsafe.AsPointer(ref this), flags, data, fieldName, valuePointer).ThrowIfFailed();
        }
    }

    internal unsafe void GetFieldNames(ref uint count, BStrPointer* names)
    {
        fixed (uint* countPointer = &count)
        {
            ((delegate* unmanaged[Stdcall]<ChannelProxy*, uint*, BStrPointer*, HResult>)vtable[14])((ChannelProxy*)Unsafe.AsPointer(ref this), countPointer, names).ThrowIfFailed();
        }
    }

    internal unsafe void CreateCopy(void* source, void** destination)
    {
        ((delegate* unmanaged[Stdcall]<ChannelProxy*, void*, void**, HResult>)vtable[17])((ChannelProxy*)Unsafe.AsPointer(ref this), source, destination).ThrowIfFailed();
    }
}

internal partial struct DispatchProxy
{
    internal unsafe HResult QueryInterface(Guid* iid, void** result)
    {
        return ((delegate* unmanaged[Stdcall]<DispatchProxy*, Guid*, void**, HResult>)vtable[0])((DispatchProxy*)Unsafe.AsPointer(ref this), iid, result);
    }

    internal unsafe void GetIdsOfNames(Guid* riid, WideStringBuffer* names, uint count, uint localeId, out int dispatchId)
    {
        fixed (int* dispatchIdPointer = &dispatchId)
        {
            ((delegate* unmanaged[Stdcall]<DispatchProxy*, Guid*, WideStringBuffer*, uint, uint, int*, HResult>)vtable[5])((DispatchProxy*)Unsafe.AsPointer(ref this), riid, names, count, localeId, dispatchIdPointer).ThrowIfFailed();
        }
    }

    internal unsafe void InvokeDispatch(int dispatchId, Guid* riid, uint localeId, MenuFlags flags, in PointerBlock parameters, out VariantValue result, out ClassDescriptor exceptionInfo, uint* argumentError)
    {
        fixed (PointerBlock* parametersPointer = &parameters)
        {
            fixed (VariantValue* resultPointer = &result)
            {
                fixed (ClassDescriptor* exceptionInfoPointer = &exceptionInfo)
                {
                    ((delegate* unmanaged[Stdcall]<DispatchProxy*, int, Guid*, uint, MenuFlags, PointerBlock*, VariantValue*, ClassDescriptor*, uint*, HResult>)vtable[6])((DispatchProxy*)Unsafe.AsPointer(ref this), dispatchId, riid, localeId, flags, parametersPointer, resultPointer, exceptionInfoPointer, argumentError).ThrowIfFailed();
                }
            }
        }
    }
}
