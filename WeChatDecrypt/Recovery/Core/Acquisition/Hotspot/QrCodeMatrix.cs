/*
 * Holds a square QR module grid as one flat row-major array and reads one module at a time,
 * checking both coordinates before indexing.
 */
using System;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Hotspot;

/// <summary>Boolean module matrix produced by the QR encoder; <see langword="true"/> means dark module.</summary>
/// <param name="Version">QR code version (1..40); determines the matrix size.</param>
/// <param name="Size">Side length of the square matrix in modules.</param>
/// <param name="Modules">Row-major flat array of length <c>Size * Size</c>.</param>
public sealed record QrCodeMatrix(int Version, int Size, bool[] Modules)
{
    /// <summary>Indexes <see cref="Modules"/> by row and column.</summary>
    public bool Get(int row, int col)
    {
        // The uint cast wraps negative values to huge ones, so one comparison rejects both
        // negative and too-large rows.
        if ((uint)row >= (uint)Size) throw new ArgumentOutOfRangeException(nameof(row), row, "Row is outside the matrix.");
        if ((uint)col >= (uint)Size) throw new ArgumentOutOfRangeException(nameof(col), col, "Column is outside the matrix.");
        // For Size 21, row 2, column 5 reads index 2*21+5 = 47.
        return Modules[row * Size + col];
    }
}
