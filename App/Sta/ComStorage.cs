using System;
using Interop.Structs;
using Interop;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("0000000B-0000-0000-C000-000000000046")]
[System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComStorage : IComIid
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

    internal unsafe void CreateStream(string name, StorageMode mode, uint reserved1, uint reserved2, out ComStream* stream)
    {
        fixed (char* namePtr = name)
        {
            CreateStream(namePtr, mode, reserved1, reserved2, out stream);
        }
    }

    internal unsafe void OpenStream(string name, StorageMode mode, uint reserved, out ComStream* stream)
    {
        fixed (char* namePtr = name)
        {
            OpenStream(namePtr, null, mode, reserved, out stream);
        }
    }

    internal unsafe void CreateStorage(string name, StorageMode mode, uint reserved1, uint reserved2, out ComStorage* storage)
    {
        fixed (char* namePtr = name)
        {
            CreateStorage(namePtr, mode, reserved1, reserved2, out storage);
        }
    }

    internal unsafe void OpenStorage(string name, ComStorage* priority, StorageMode mode, in ushort* snbExclude, uint reserved, out ComStorage* storage)
    {
        fixed (ushort** excludePtr = &snbExclude)
        {
            fixed (char* namePtr = name)
            {
                OpenStorage(namePtr, priority, mode, excludePtr, reserved, out storage);
            }
        }
    }

    internal unsafe void CopyElementsTo([System.Runtime.InteropServices.Optional] ReadOnlySpan<Guid> excludedIids, in ushort* snbExclude, ComStorage* destination)
    {
        fixed (ushort** excludePtr = &snbExclude)
        {
            fixed (Guid* iidsPtr = &excludedIids.GetPinnableReference())
            {
                CopyElementsTo((uint)excludedIids.Length, iidsPtr, excludePtr, destination);
            }
        }
    }

    internal unsafe void MoveElementTo(string name, ComStorage* destination, string newName, uint flags)
    {
        fixed (char* newNamePtr = newName)
        {
            fixed (char* namePtr = name)
            {
                MoveElementTo(namePtr, destination, newNamePtr, flags);
            }
        }
    }

    internal unsafe void EnumElements(out ComEnumStat* enumerator)
    {
        EnumElements(0U, null, 0U, out enumerator);
    }

    internal unsafe void DestroyElement(string name)
    {
        fixed (char* namePtr = name)
        {
            DestroyElement(namePtr);
        }
    }

    internal unsafe void RenameElement(string oldName, string newName)
    {
        fixed (char* newNamePtr = newName)
        {
            fixed (char* oldNamePtr = oldName)
            {
                RenameElement(oldNamePtr, newNamePtr);
            }
        }
    }

    internal unsafe void SetElementTimes(string name, in System.Runtime.InteropServices.ComTypes.FILETIME pctime, in System.Runtime.InteropServices.ComTypes.FILETIME patime, in System.Runtime.InteropServices.ComTypes.FILETIME pmtime)
    {
        fixed (System.Runtime.InteropServices.ComTypes.FILETIME* modifiedPtr = &pmtime)
        {
            fixed (System.Runtime.InteropServices.ComTypes.FILETIME* accessedPtr = &patime)
            {
                fixed (System.Runtime.InteropServices.ComTypes.FILETIME* createdPtr = &pctime)
                {
                    fixed (char* namePtr = name)
                    {
                        SetElementTimes(namePtr, createdPtr, accessedPtr, modifiedPtr);
                    }
                }
            }
        }
    }

    internal unsafe void SetClass(in Guid clsid)
    {
        fixed (Guid* clsidPtr = &clsid)
        {
            SetClass(clsidPtr);
        }
    }

    internal unsafe void StatElement(out StatStorage stat, uint flags)
    {
        fixed (StatStorage* statPtr = &stat)
        {
            StatElement(statPtr, flags);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComStorageIid;
        }
    }

    internal static readonly Guid ComStorageIid = new(11U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
