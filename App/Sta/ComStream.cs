using System;
using System.IO;
using Interop.Structs;
using Interop;

namespace App.Sta;

[System.Runtime.InteropServices.Guid("0000000C-0000-0000-C000-000000000046")]
[System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal partial struct ComStream : IComIid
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

    internal unsafe HResult Read(System.Span<byte> buffer, out uint bytesRead)
    {
        fixed (uint* bytesReadPtr = &bytesRead)
        {
            fixed (byte* bufferPtr = &buffer.GetPinnableReference())
            {
                return Read(bufferPtr, (uint)buffer.Length, bytesReadPtr);
            }
        }
    }

    internal unsafe HResult ReadNoCount(System.Span<byte> buffer)
    {
        fixed (byte* bufferPtr = &buffer.GetPinnableReference())
        {
            return Read(bufferPtr, (uint)buffer.Length, null);
        }
    }

    internal unsafe HResult Write(ReadOnlySpan<byte> buffer, out uint bytesWritten)
    {
        fixed (uint* bytesWrittenPtr = &bytesWritten)
        {
            fixed (byte* bufferPtr = &buffer.GetPinnableReference())
            {
                return Write(bufferPtr, (uint)buffer.Length, bytesWrittenPtr);
            }
        }
    }

    internal unsafe HResult WriteNoCount(ReadOnlySpan<byte> buffer)
    {
        fixed (byte* bufferPtr = &buffer.GetPinnableReference())
        {
            return Write(bufferPtr, (uint)buffer.Length, null);
        }
    }

    internal unsafe void Seek(long offset, SeekOrigin origin, out ulong newPosition)
    {
        fixed (ulong* newPositionPtr = &newPosition)
        {
            Seek(offset, origin, newPositionPtr);
        }
    }

    internal unsafe void SeekNoResult(long offset, SeekOrigin origin)
    {
        Seek(offset, origin, null);
    }

    internal unsafe void CopyTo(ComStream* destination, ulong byteCount, out ulong bytesRead, out ulong bytesWritten)
    {
        fixed (ulong* bytesWrittenPtr = &bytesWritten)
        {
            fixed (ulong* bytesReadPtr = &bytesRead)
            {
                CopyTo(destination, byteCount, bytesReadPtr, bytesWrittenPtr);
            }
        }
    }

    internal unsafe void CopyToNoResult(ComStream* destination, ulong byteCount)
    {
        CopyTo(destination, byteCount, null, null);
    }

    internal unsafe void Stat(out StatStorage stat, uint flags)
    {
        fixed (StatStorage* statPtr = &stat)
        {
            Stat(statPtr, flags);
        }
    }

    static ref readonly Guid IComIid.Guid
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get
        {
            return ref ComStreamIid;
        }
    }

    internal static readonly Guid ComStreamIid = new(12U, 0, 0, 192, 0, 0, 0, 0, 0, 0, 70);
}
