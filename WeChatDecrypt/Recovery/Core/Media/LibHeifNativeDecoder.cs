/*
 * Decodes an in-memory HEIF image through a libheif module found at run time and returns a
 * size-bounded frame of 4-byte pixels. The module path comes from the constructor argument, else
 * the environment variable, else the loader's folder candidates. Resolve runs that lookup and
 * binds the exports once under a lock, caching them in state, so if the first attempt fails
 * IsAvailable stays false for the life of the instance. Decode then makes the native calls in a
 * fixed order: allocate a context, read the buffer, take the primary handle, check its size,
 * decode to interleaved RGBA, copy the plane row by row, and release every native object in
 * finally.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>
/// Resource-bounded libheif adapter. The native module is optional: if it is
/// absent or malformed the decoder reports unavailability.
/// </summary>
public sealed partial class LibHeifNativeDecoder : IInProcessHeifDecoder
{
    /// <summary>
    /// Public limit of 32 MiB (33,554,432 bytes) on encoded input.
    /// </summary>
    public const int MaximumInputBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Caps the native plane span that Decode reads at 64 MiB, stride padding included.
    /// </summary>
    private const long MaximumRgbaBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Raw integers handed to libheif for the decode's colour arguments and the plane channel; they
    /// have to match the enum values of the loaded library.
    /// </summary>
    private const int FormatRgba = 1;
    private const int ColorRgba32 = 11;
    private const int ChannelInterleaved = 10;

    private readonly string? explicitLibraryPath;
    private readonly string? appBaseDirectory;
    private readonly string? dataDirectory;
    private readonly object sync = new();
    /// <summary>
    /// state holds the bound exports or null; resolved records that a load was attempted, so a
    /// failed load is never retried.
    /// </summary>
    private DecoderExports? state;
    private bool resolved;

    public LibHeifNativeDecoder(string? explicitLibraryPath = null, string? appBaseDirectory = null, string? dataDirectory = null)
    {
        this.explicitLibraryPath = explicitLibraryPath;
        this.appBaseDirectory = appBaseDirectory;
        this.dataDirectory = dataDirectory;
    }

    public bool IsAvailable
    {
        get
        {
            Resolve();
            // The read happens after Resolve has taken and released the lock, and it pairs with
            // the write made inside that lock.
            return Volatile.Read(in state) is not null;
        }
    }

    private void Resolve()
    {
        lock (sync)
        {
            if (resolved)
            {
                return;
            }

            // Set before loading, so an exception thrown by the lookup or the load still marks
            // resolution as done.
            resolved = true;
            var path = ResolveLibraryPath();
            if (path is not null)
            {
                state = DecoderExports.Load(path);
            }
        }
    }

    private string? ResolveLibraryPath()
    {
        // A null app base falls back to the running application's base directory; a null data
        // directory simply drops the data-folder candidate.
        var appBase = appBaseDirectory ?? AppContext.BaseDirectory;
        // A blank constructor path defers to the environment variable named by the loader.
        var explicitPath = string.IsNullOrWhiteSpace(explicitLibraryPath)
            ? Environment.GetEnvironmentVariable(NativeCodecLoader.LibHeifEnvironmentVariable)
            : explicitLibraryPath;

        // With no explicit path only the folder candidates are searched; otherwise the explicit
        // path alone is validated.
        return string.IsNullOrWhiteSpace(explicitPath)
            ? NativeCodecLoader.TryResolveLibraryPath(LibraryFileName, null, appBase, dataDirectory)
            : NativeCodecLoader.TryResolveLibraryPath(LibraryFileName, explicitPath, appBase, dataDirectory);
    }
    /// <summary>
    /// The platform-specific file name; systems other than Windows and macOS use the versioned
    /// .so.1 name.
    /// </summary>
    private static string LibraryFileName =>
        OperatingSystem.IsWindows() ? "libheif.dll" :
        OperatingSystem.IsMacOS() ? "libheif.dylib" : "libheif.so.1";

    /// <summary>
    /// Returns null on any libheif error or failed size check, throws OperationCanceledException on
    /// cancellation, and otherwise returns a tightly packed copy that holds no native memory. data
    /// must point at length readable bytes that stay valid for the whole call, because the context
    /// reads from them without copying.
    /// </summary>
    private static unsafe DecodedRawFrame? Decode(DecoderExports state, IntPtr data, int length, CancellationToken cancellationToken)
    {
        var context = state.ContextAlloc();
        // A null context means nothing was allocated, so the method returns before the try and no
        // release call runs.
        if (context == IntPtr.Zero) return null;
        // Zero until assigned, so finally releases only the objects that were actually obtained.
        IntPtr handle = IntPtr.Zero;
        IntPtr image = IntPtr.Zero;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A non-zero Code in libheif's error struct means failure; the zero options pointer
            // passes no options.
            if (state.ReadFromMemory(context, data, (nuint)length, IntPtr.Zero).Code != 0 ||
                state.GetPrimaryHandle(context, out handle).Code != 0 || handle == IntPtr.Zero)
                return null;
            var width = state.GetWidth(handle);
            var height = state.GetHeight(handle);
            // Limits the image to 4,194,304 pixels, e.g. 2048 x 2048 passes while 4096 x 1025
            // fails; the long product keeps large dimensions from overflowing int.
            if (width <= 0 || height <= 0 || (long)width * height > 4L * 1024 * 1024)
                return null;
            cancellationToken.ThrowIfCancellationRequested();
            if (state.DecodeImage(handle, out image, FormatRgba, ColorRgba32, IntPtr.Zero).Code != 0 || image == IntPtr.Zero)
                return null;
            // These two exports are optional; when both are present, a decoded size that differs
            // from the handle's size rejects the image, because the copy below indexes by width
            // and height.
            if (state.ImageWidth is not null && state.ImageHeight is not null &&
                (state.ImageWidth(image, ChannelInterleaved) != width || state.ImageHeight(image, ChannelInterleaved) != height))
                return null;
            var plane = state.GetPlane(image, ChannelInterleaved, out var stride);
            var rowBytes = (long)width * 4;
            // Bytes that must be readable: every row but the last spans a full stride, the last
            // only its pixel bytes. E.g. width 100, height 50, stride 416: rowBytes 400, required
            // 49*416+400 = 20,784.
            var required = (long)(height - 1) * stride + rowBytes;
            // A stride below rowBytes would make rows overlap; the 64 MiB cap also keeps the later
            // int cast of required in range.
            if (plane == IntPtr.Zero || stride < rowBytes || required <= 0 || required > MaximumRgbaBytes)
                return null;
            // checked throws rather than wrapping, though the pixel limit already keeps this at
            // most 16,777,216.
            var outputLength = checked((long)width * height * 4);
            if (outputLength > Array.MaxLength) return null;
            var output = new byte[(int)outputLength];
            // If copying throws, cancellation included, the partly filled buffer is zeroed before
            // rethrowing.
            try
            {
            // The span is exactly required bytes long, so an index past the plane throws instead
            // of reading beyond it.
            var source = new ReadOnlySpan<byte>((void*)plane, (int)required);
            for (var y = 0; y < height; y++)
            {
                // Cancellation is checked once per row.
                cancellationToken.ThrowIfCancellationRequested();
                var sourceStart = checked((int)((long)y * stride));
                // Destination rows are packed with no padding, width*4 bytes apart.
                var destinationStart = y * (int)rowBytes;
                for (var x = 0; x < width; x++)
                {
                    var sourceOffset = sourceStart + x * 4;
                    var destinationOffset = destinationStart + x * 4;
                    // Swaps the first and third byte of each pixel and keeps the second and
                    // fourth, so source bytes R,G,B,A land as B,G,R,A.
                    output[destinationOffset] = source[sourceOffset + 2];
                    output[destinationOffset + 1] = source[sourceOffset + 1];
                    output[destinationOffset + 2] = source[sourceOffset];
                    output[destinationOffset + 3] = source[sourceOffset + 3];
                }
            }
            // The frame owns output; no native pointer escapes.
            return new DecodedRawFrame(width, height, output);
            }
            catch { CryptographicOperations.ZeroMemory(output); throw; }
        }
        finally
        {
            // Releases in reverse order of acquisition: the image, the handle, then the context,
            // which is always non-zero here.
            if (image != IntPtr.Zero) state.ReleaseImage(image);
            if (handle != IntPtr.Zero) state.ReleaseHandle(handle);
            state.ReleaseContext(context);
        }
    }

    /// <summary>
    /// Bound libheif entry points; an instance exists only when every required export bound, so
    /// only ImageWidth and ImageHeight can be null.
    /// </summary>
    private sealed class DecoderExports
    {
        private DecoderExports(ContextAllocFn contextAlloc, ReadFromMemoryFn readFromMemory,
            GetPrimaryHandleFn getPrimaryHandle, GetWidthFn getWidth, GetHeightFn getHeight,
            DecodeImageFn decodeImage, GetPlaneFn getPlane, ReleaseImageFn releaseImage,
            ReleaseHandleFn releaseHandle, ReleaseContextFn releaseContext,
            GetImageWidthFn? imageWidth, GetImageHeightFn? imageHeight)
        {
            ContextAlloc = contextAlloc; ReadFromMemory = readFromMemory; GetPrimaryHandle = getPrimaryHandle;
            GetWidth = getWidth; GetHeight = getHeight; DecodeImage = decodeImage;
            GetPlane = getPlane; ReleaseImage = releaseImage; ReleaseHandle = releaseHandle; ReleaseContext = releaseContext;
            ImageWidth = imageWidth; ImageHeight = imageHeight;
        }

        public ContextAllocFn ContextAlloc { get; }
        public ReadFromMemoryFn ReadFromMemory { get; }
        public GetPrimaryHandleFn GetPrimaryHandle { get; }
        public GetWidthFn GetWidth { get; }
        public GetHeightFn GetHeight { get; }
        public DecodeImageFn DecodeImage { get; }
        public GetPlaneFn GetPlane { get; }
        public ReleaseImageFn ReleaseImage { get; }
        public ReleaseHandleFn ReleaseHandle { get; }
        public ReleaseContextFn ReleaseContext { get; }
        public GetImageWidthFn? ImageWidth { get; }
        public GetImageHeightFn? ImageHeight { get; }

        public static DecoderExports? Load(string path)
        {
            // A zero module handle ends the load and leaves the decoder unavailable.
            var module = NativeCodecLoader.TryLoad(path);
            if (module == IntPtr.Zero) return null;
            // Missing any single required export rejects the whole module; the trailing null
            // checks let the compiler treat every out value as non-null afterwards.
            if (!NativeCodecLoader.TryGetExport(module, "heif_context_alloc", out ContextAllocFn? contextAlloc) ||
                !NativeCodecLoader.TryGetExport(module, "heif_context_read_from_memory_without_copy", out ReadFromMemoryFn? readFromMemory) ||
                !NativeCodecLoader.TryGetExport(module, "heif_context_get_primary_image_handle", out GetPrimaryHandleFn? getPrimaryHandle) ||
                !NativeCodecLoader.TryGetExport(module, "heif_image_handle_get_width", out GetWidthFn? getWidth) ||
                !NativeCodecLoader.TryGetExport(module, "heif_image_handle_get_height", out GetHeightFn? getHeight) ||
                !NativeCodecLoader.TryGetExport(module, "heif_decode_image", out DecodeImageFn? decode) ||
                !NativeCodecLoader.TryGetExport(module, "heif_image_get_plane_readonly", out GetPlaneFn? plane) ||
                !NativeCodecLoader.TryGetExport(module, "heif_image_release", out ReleaseImageFn? imageRelease) ||
                !NativeCodecLoader.TryGetExport(module, "heif_image_handle_release", out ReleaseHandleFn? handleRelease) ||
                !NativeCodecLoader.TryGetExport(module, "heif_context_free", out ReleaseContextFn? contextFree) ||
                contextAlloc is null || readFromMemory is null || getPrimaryHandle is null || getWidth is null ||
                getHeight is null || decode is null || plane is null || imageRelease is null ||
                handleRelease is null || contextFree is null)
                return null;
            // Optional size queries: a failed bind leaves the delegate null, and Decode then skips
            // its size cross-check.
            NativeCodecLoader.TryGetExport(module, "heif_image_get_width", out GetImageWidthFn? imageWidth);
            NativeCodecLoader.TryGetExport(module, "heif_image_get_height", out GetImageHeightFn? imageHeight);
            return new DecoderExports(contextAlloc, readFromMemory, getPrimaryHandle, getWidth, getHeight,
                decode, plane, imageRelease, handleRelease, contextFree, imageWidth, imageHeight);
        }
    }

    /// <summary>
    /// Signatures mirror libheif's C API with the cdecl convention; a mismatch is not detected at
    /// bind time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr ContextAllocFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReleaseContextFn(IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HeifError ReadFromMemoryFn(IntPtr context, IntPtr data, nuint size, IntPtr options);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HeifError GetPrimaryHandleFn(IntPtr context, out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate HeifError DecodeImageFn(IntPtr handle, out IntPtr image, int format, int colorSpace, IntPtr options);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetWidthFn(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetHeightFn(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetPlaneFn(IntPtr image, int channel, out int stride);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReleaseImageFn(IntPtr image);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ReleaseHandleFn(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetImageWidthFn(IntPtr image, int channel);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetImageHeightFn(IntPtr image, int channel);
    /// <summary>
    /// Matches libheif's heif_error struct, returned by value: code, subcode and a message pointer;
    /// only Code is read.
    /// </summary>
    private readonly struct HeifError { public readonly int Code; public readonly int Subcode; public readonly IntPtr Message; }
}
