/*
 * Small shared types of the Android backup workspace: the random source its nonces come from,
 * how a workspace file is opened, and the numbered steps a tree migration reports.
 */
namespace Backup;

/// <summary>Fills a buffer with random bytes (the workspace's nonce source).</summary>
internal interface IBufferFiller
{
    void FillBuffer(Span<byte> data);
}

/// <summary>How a workspace file is opened: for reading or writing, alone or shared.</summary>
internal enum FileAccessMode
{
    Read,
    ReadShared,
    Write,
    WriteShared,
}

/// <summary>The numbered progress steps of a workspace tree migration.</summary>
internal enum SlotIndex
{
    Slot00 = 0,
    Slot01 = 1,
    Slot02 = 2,
    Slot03 = 3,
    Slot04 = 4,
    Slot05 = 5,
    Slot06 = 6,
    Slot07 = 7,
    Slot08 = 8,
    Slot09 = 9,
    Slot11 = 11,
    Slot12 = 12,
    Slot13 = 13,
    Slot14 = 14,
    Slot15 = 15,
    Slot22 = 22,
    Slot24 = 24,
    Slot26 = 26,
    Slot32 = 32,
}
