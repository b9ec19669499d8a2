using System;
using System.Runtime.InteropServices.ComTypes;
using Interop;

namespace ComStructs;

// The parts of a PROPVARIANT (AdbBackup.NativeUnion) that no other file holds: the blobs, the versioned
// stream and the counted arrays (a count, then a pointer to that many elements).

/// <summary>CLIPDATA: clipboard data of a given format.</summary>
internal unsafe struct NativeSizeRecord
{
    internal uint Size;

    internal int Format;

    internal byte* Data;
}

/// <summary>BSTRBLOB: a length-prefixed byte buffer.</summary>
internal unsafe struct BufferRef
{
    internal uint Size;

    internal byte* Data;
}

/// <summary>BLOB: a counted byte buffer.</summary>
internal unsafe struct NativeBufferInfo
{
    internal uint Size;

    internal byte* Data;
}

/// <summary>VERSIONEDSTREAM: a stream with the GUID of its version.</summary>
internal unsafe struct DeviceIdentity
{
    internal Guid Version;

    internal global::App.Sta.ComStream* Stream;
}

/// <summary>CAC: a counted array of sbyte.</summary>
internal unsafe struct ResultBlock
{
    internal uint Count;

    internal sbyte* Elements;
}

/// <summary>CAUB: a counted array of byte.</summary>
internal unsafe struct ByteRef
{
    internal uint Count;

    internal byte* Elements;
}

/// <summary>CAI: a counted array of short.</summary>
internal unsafe struct ShortRef
{
    internal uint Count;

    internal short* Elements;
}

/// <summary>CAUI: a counted array of ushort.</summary>
internal unsafe struct UShortRef
{
    internal uint Count;

    internal ushort* Elements;
}

/// <summary>CAL: a counted array of int.</summary>
internal unsafe struct IntRef
{
    internal uint Count;

    internal int* Elements;
}

/// <summary>CAUL: a counted array of uint.</summary>
internal unsafe struct DiskEntryRecord
{
    internal uint Count;

    internal uint* Elements;
}

/// <summary>CAH: a counted array of long.</summary>
internal unsafe struct LongRef
{
    internal uint Count;

    internal long* Elements;
}

/// <summary>CAUH: a counted array of ulong.</summary>
internal unsafe struct ULongRef
{
    internal uint Count;

    internal ulong* Elements;
}

/// <summary>CAFLT: a counted array of float.</summary>
internal unsafe struct FloatRef
{
    internal uint Count;

    internal float* Elements;
}

/// <summary>CADBL: a counted array of double.</summary>
internal unsafe struct DoubleHolder
{
    internal uint Count;

    internal double* Elements;
}

/// <summary>CABOOL: a counted array of VariantBool.</summary>
internal unsafe struct TimeRef
{
    internal uint Count;

    internal VariantBool* Elements;
}

/// <summary>CASCODE: a counted array of int.</summary>
internal unsafe struct IntBlock
{
    internal uint Count;

    internal int* Elements;
}

/// <summary>CACY: a counted array of NativeAa.</summary>
internal unsafe struct NestedRef
{
    internal uint Count;

    internal NativeAa* Elements;
}

/// <summary>CADATE: a counted array of double.</summary>
internal unsafe struct DoubleRef
{
    internal uint Count;

    internal double* Elements;
}

/// <summary>CAFILETIME: a counted array of FILETIME.</summary>
internal unsafe struct FileTimeRef
{
    internal uint Count;

    internal FILETIME* Elements;
}

/// <summary>CACLSID: a counted array of Guid.</summary>
internal unsafe struct GuidRef
{
    internal uint Count;

    internal Guid* Elements;
}

/// <summary>CACLIPDATA: a counted array of NativeSizeRecord.</summary>
internal unsafe struct AliasRef
{
    internal uint Count;

    internal NativeSizeRecord* Elements;
}

/// <summary>CABSTR: a counted array of BStrPointer.</summary>
internal unsafe struct ArrayRef
{
    internal uint Count;

    internal BStrPointer* Elements;
}

/// <summary>CABSTRBLOB: a counted array of BufferRef.</summary>
internal unsafe struct PointerListRef
{
    internal uint Count;

    internal BufferRef* Elements;
}

/// <summary>CALPSTR: a counted array of AnsiStringBuffer.</summary>
internal unsafe struct ResultRef
{
    internal uint Count;

    internal AnsiStringBuffer* Elements;
}

/// <summary>CALPWSTR: a counted array of WideStringBuffer.</summary>
internal unsafe struct StructRef
{
    internal uint Count;

    internal WideStringBuffer* Elements;
}

/// <summary>CAPROPVARIANT: a counted array of NativeUnion.</summary>
internal unsafe struct FlagRef
{
    internal uint Count;

    internal global::AdbBackup.NativeUnion* Elements;
}
