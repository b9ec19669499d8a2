using System.Runtime.InteropServices.ComTypes;

namespace Interop.Structs;

[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.321+b0f1e799e6.RR")]
internal struct StatStorage
{
    [System.Runtime.CompilerServices.SpecialName]
    internal LockType LockingFlags()
    {
        return (LockType)(int)lockingFlags;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal void SetLockingFlags(LockType value)
    {
        lockingFlags = (uint)(int)value;
    }

    internal global::Interop.WideStringPointer name;

    internal uint type;

    internal ulong size;

    internal FILETIME modifiedTime;

    internal FILETIME creationTime;

    internal FILETIME accessTime;

    internal StorageMode mode;

    private uint lockingFlags;

    internal global::System.Guid classId;

    internal uint stateBits;

    internal uint reserved;
}
