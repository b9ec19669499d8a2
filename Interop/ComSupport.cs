using System;
using System.Runtime.InteropServices;

namespace Interop;

/// <summary>
/// A COM interface struct that names its IID (implemented by the App.Sta and ComInterop interface structs).
/// </summary>
internal interface IComIid
{
    static abstract ref readonly Guid Guid { get; }
}

/// <summary>
/// Owns a string that a COM method handed out. Every caller fills it with a BSTR (type and record names,
/// doc strings, help files), so releasing it frees that BSTR.
/// </summary>
internal sealed class CoTaskMemHandle : SafeHandle
{
    internal CoTaskMemHandle(nint preexistingHandle, bool ownsHandle)
        : base(0, ownsHandle)
    {
        SetHandle(preexistingHandle);
    }

    public override bool IsInvalid => handle == 0;

    protected override bool ReleaseHandle()
    {
        Marshal.FreeBSTR(handle);
        return true;
    }
}

/// <summary>The 16-bit variant type tag (VARTYPE) of a VARIANT, PROPVARIANT or TYPEDESC.</summary>
internal enum VarType : ushort
{
}

/// <summary>The 16-bit feature flags of a SAFEARRAY.</summary>
internal enum FeatureFlags : ushort
{
}

/// <summary>The STGM access and sharing flags of a structured-storage element.</summary>
internal enum StorageMode : uint
{
}

/// <summary>The LOCKTYPE region-locking kinds that a stream supports.</summary>
internal enum LockType
{
}

/// <summary>The 16-bit IDispatch::Invoke flags (method, property get, property put).</summary>
internal enum MenuFlags : ushort
{
}

/// <summary>
/// The first element of a trailing, variable-length array; the struct that holds it is allocated with
/// room for the rest.
/// </summary>
internal struct FixedBuffer<T>
    where T : unmanaged
{
    internal T First;
}

/// <summary>The EXCEPINFO that IDispatch::Invoke fills when the call raises an exception.</summary>
internal unsafe struct ClassDescriptor
{
    internal ushort Code;

    internal ushort Reserved;

    internal BStrPointer Source;

    internal BStrPointer Description;

    internal BStrPointer HelpFile;

    internal uint HelpContext;

    internal void* ReservedPointer;

    internal delegate* unmanaged[Stdcall]<ClassDescriptor*, HResult> DeferredFillIn;

    internal int StatusCode;
}
