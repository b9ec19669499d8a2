/*
 * Decodes the first picture of an HEVC byte stream through a native decoder library that is found
 * and bound once, lazily, the first time IsAvailable is read. EnsureInitialized resolves the
 * library path under a lock, and NativeDecoderApi.Load binds the exports as delegates; when no
 * path resolves or Load returns null, library stays null and the decoder reports itself
 * unavailable. TryDecodeFirstFrame pushes the whole stream into a new native context and steps the
 * decoder until a picture appears. It then hands that picture to TryConvertFirstFrame, which
 * checks size, chroma format, bit depth and plane extents before writing BGRA pixels into a buffer
 * of the expected size. The native context is freed on every exit, and the output buffer is zeroed
 * whenever a conversion is rejected or throws.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Media;

public sealed partial class LibDe265HevcDecoder : IInProcessHevcDecoder
{
    public const int MaximumInputBytes = 32 * 1024 * 1024;
    public const int MaximumDecodeIterations = 2048;

    /// <summary>
    /// Upper bound on the byte extent of any span laid over a native plane; CheckedPlaneBytes
    /// rejects anything larger, so a bogus size or stride from the library cannot produce an
    /// oversized span.
    /// </summary>
    private const long MaximumPlaneBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Push, flush and every decode step must return exactly this value for decoding to go on; any
    /// other status ends the attempt with null.
    /// </summary>
    private const int DeError = 0;
    private const int DeDecodingError = 1;

    private readonly string? explicitLibraryPath;
    private readonly string? appBaseDirectory;
    private readonly string? dataDirectory;
    /// <summary>
    /// Guards initialized and library, so concurrent first calls resolve and load the library only
    /// once.
    /// </summary>
    private readonly object initializationLock = new();
    private NativeDecoderApi? library;
    private bool initialized;

    public LibDe265HevcDecoder(
        string? explicitLibraryPath = null,
        string? appBaseDirectory = null,
        string? dataDirectory = null)
    {
        this.explicitLibraryPath = explicitLibraryPath;
        this.appBaseDirectory = appBaseDirectory;
        this.dataDirectory = dataDirectory;
    }

    public bool IsAvailable
    {
        get
        {
            EnsureInitialized();
            // EnsureInitialized has already run under the lock, so this only reports whether a
            // library was bound; null means unavailable.
            return Volatile.Read(ref library) is not null;
        }
    }

    private void EnsureInitialized()
    {
        lock (initializationLock)
        {
            if (initialized)
            {
                return;
            }

            // Set before resolving, so a missing or failed library is tried only once per instance
            // and later calls return at once with library still null.
            initialized = true;
            string? resolvedPath = ResolveLibraryPath();
            if (resolvedPath is not null)
            {
                library = NativeDecoderApi.Load(resolvedPath);
            }
        }
    }

    /// <summary>
    /// An explicit constructor path wins, then the environment variable named by the resources; the
    /// app base falls back to AppContext.BaseDirectory.
    /// </summary>
    private string? ResolveLibraryPath()
    {
        string appBase = appBaseDirectory ?? AppContext.BaseDirectory;
        string? path = string.IsNullOrWhiteSpace(explicitLibraryPath)
            ? Environment.GetEnvironmentVariable(Resources.Messages.LibraryPathVariable())
            : explicitLibraryPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            return NativeCodecLoader.TryResolveLibraryPath(DecoderLibraryName, path, appBase, dataDirectory);
        }

        // With no path hint, the loader gets null and searches using only the app base and data
        // directories.
        return NativeCodecLoader.TryResolveLibraryPath(DecoderLibraryName, null, appBase, dataDirectory);
    }

    /// <summary>
    /// Windows and macOS get their own file names; every other platform gets the Linux name.
    /// </summary>
    private static string DecoderLibraryName
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return Resources.Messages.WindowsLibraryName();
            }

            return OperatingSystem.IsMacOS()
                ? Resources.Messages.MacLibraryName()
                : Resources.Messages.LinuxLibraryName();
        }
    }

    /// <summary>
    /// Native failures come back as null rather than exceptions; cancellation is checked between
    /// decode steps and throws.
    /// </summary>
    private static DecodedRawFrame? TryDecodeFirstFrame(
        NativeDecoderApi current,
        ReadOnlySpan<byte> stream,
        int expectedWidth,
        int expectedHeight,
        CancellationToken cancellationToken)
    {
        IntPtr context = current.NewDecoder();
        if (context == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            int pushResult;
            // The stream is pinned only for the PushData call; its pointer is not valid after the
            // fixed block ends.
            unsafe
            {
                fixed (byte* streamPointer = stream)
                {
                    pushResult = current.PushData(context, (IntPtr)streamPointer, stream.Length, 0, IntPtr.Zero);
                }
            }

            if (pushResult != DeError)
            {
                return null;
            }

            // Flush follows the single push to mark the end of input, so the loop below works only
            // on data already pushed.
            int flushResult = current.FlushData(context);
            if (flushResult != DeError)
            {
                return null;
            }

            // The cap ends a stream that keeps reporting work without yielding a picture,
            // returning null instead of looping on.
            for (int iteration = 0; iteration < MaximumDecodeIterations; iteration++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int state = current.Decode(context, out int moreData);
                // The picture queue is read before the status is checked, so a picture made by a
                // step that also reported an error or no more data is still used.
                IntPtr image = current.GetNextPicture(context);
                if (image != IntPtr.Zero)
                {
                    return TryConvertFirstFrame(current, image, expectedWidth, expectedHeight);
                }

                if (state != DeError)
                {
                    return null;
                }

                // Zero means the decoder has nothing left to process; with no picture so far, the
                // stream yields no frame.
                if (moreData == 0)
                {
                    return null;
                }
            }

            return null;
        }
        finally
        {
            // Runs on success, null returns, cancellation and conversion exceptions; the returned
            // frame holds a managed buffer, so nothing needs the native image after this.
            current.FreeDecoder(context);
        }
    }

    /// <summary>
    /// The decoded picture may be at most one pixel larger than expected in each direction: for an
    /// expected 100x75, widths 100 to 101 and heights 75 to 76 pass, and anything else is rejected.
    /// </summary>
    private static DecodedRawFrame? TryConvertFirstFrame(
        NativeDecoderApi current,
        IntPtr image,
        int expectedWidth,
        int expectedHeight)
    {
        int width = current.GetImageWidth(image, 0);
        int height = current.GetImageHeight(image, 0);
        if (width < expectedWidth || height < expectedHeight || width > expectedWidth + 1 || height > expectedHeight + 1)
        {
            return null;
        }

        // Rejects non-positive sizes and more than 4 Mi pixels (2048x2048 is the largest square
        // allowed).
        if (width <= 0 || height <= 0 || (long)width * height > 4L * 1024L * 1024L)
        {
            return null;
        }

        int chroma = current.GetChroma(image);
        // The 4:2:0 format supplies the two extra planes that are passed to the converter as blue
        // and red alpha planes; monochrome supplies luma only; any other format is rejected.
        bool hasAlphaChannel = chroma == NativeDecoderApi.ColorFormat420;
        if (!hasAlphaChannel && chroma != NativeDecoderApi.ColorFormatMonochrome)
        {
            return null;
        }

        // Without the optional bit-depth export, 8 bits is assumed; with it, anything but 8 is
        // rejected, since the plane extents below count one byte per sample.
        int bitDepth = current.GetBitsPerPixel is null
            ? 8
            : current.GetBitsPerPixel(image, 0);
        if (current.GetBitsPerPixel is not null && bitDepth != 8)
        {
            return null;
        }

        IntPtr luma = current.GetImagePlane(image, 0, out int lumaStride);
        if (luma == IntPtr.Zero)
        {
            return null;
        }

        IntPtr blue = IntPtr.Zero;
        IntPtr red = IntPtr.Zero;
        int blueStride = 0;
        int redStride = 0;
        if (hasAlphaChannel)
        {
            blue = current.GetImagePlane(image, 1, out blueStride);
            red = current.GetImagePlane(image, 2, out redStride);
            if (blue == IntPtr.Zero || red == IntPtr.Zero)
            {
                return null;
            }
        }

        // Luma is checked at the full decoded size, because the converter receives the decoded
        // width, height and stride.
        long lumaBytes = CheckedPlaneBytes(width, height, lumaStride);
        if (lumaBytes < 0)
        {
            return null;
        }

        long chromaBytes = 0;
        // Chroma planes are half size, rounded up: a 101x76 picture has 51x38 chroma planes.
        int chromaWidth = (width + 1) / 2;
        int chromaHeight = (height + 1) / 2;
        if (hasAlphaChannel)
        {
            if (blueStride < chromaWidth || redStride < chromaWidth)
            {
                return null;
            }

            long blueBytes = CheckedPlaneBytes(chromaWidth, chromaHeight, blueStride);
            long redBytes = CheckedPlaneBytes(chromaWidth, chromaHeight, redStride);
            if (blueBytes < 0 || redBytes < 0)
            {
                return null;
            }

            chromaBytes = Math.Max(blueBytes, redBytes);
        }

        // Output is sized from the expected dimensions, not the decoded ones: an expected 100x75
        // gives 30000 bytes with a 400-byte stride.
        long byteCount = (long)expectedWidth * expectedHeight * 4L;
        if (byteCount > Array.MaxLength)
        {
            return null;
        }

        int outputStride = expectedWidth * 4;
        byte[] output = new byte[(int)byteCount];
        try
        {
            ReadOnlySpan<byte> lumaPlane;
            bool converted;
            unsafe
            {
                // These spans view native memory owned by the picture and are valid only until
                // FreeDecoder runs in the caller's finally.
                lumaPlane = new ReadOnlySpan<byte>((void*)luma, (int)lumaBytes);
                if (hasAlphaChannel)
                {
                    ReadOnlySpan<byte> blueAlphaPlane = new((void*)blue, (int)chromaBytes);
                    ReadOnlySpan<byte> redAlphaPlane = new((void*)red, (int)chromaBytes);
                    converted = YuvToRgbaConverter.TryConvertI420ToBgra32(
                        lumaPlane,
                        blueAlphaPlane,
                        redAlphaPlane,
                        width,
                        height,
                        lumaStride,
                        blueStride,
                        redStride,
                        expectedWidth,
                        expectedHeight,
                        output,
                        outputStride
                    );
                }
                else
                {
                    converted = YuvToRgbaConverter.TryConvertMonoToBgra32(
                        lumaPlane,
                        width,
                        height,
                        lumaStride,
                        expectedWidth,
                        expectedHeight,
                        output,
                        outputStride
                    );
                }
            }

            // A rejected conversion may have written some pixels, so the buffer is wiped before it
            // is dropped.
            if (!converted)
            {
                CryptographicOperations.ZeroMemory(output);
                return null;
            }

            return new DecodedRawFrame(expectedWidth, expectedHeight, output);
        }
        catch
        {
            // Wipes any partial pixels before rethrowing, so no filled buffer is left behind on an
            // exception.
            CryptographicOperations.ZeroMemory(output);
            throw;
        }
    }

    /// <summary>
    /// Gives the exact reachable extent of a plane, (height - 1) full strides plus one last row of
    /// width bytes, or -1 when the input is invalid or the extent exceeds MaximumPlaneBytes. For
    /// example, width 100, height 76 and stride 128 give 75 * 128 + 100 = 9700 bytes.
    /// </summary>
    private static long CheckedPlaneBytes(int width, int height, int stride)
    {
        if (width <= 0 || height <= 0 || stride < width)
        {
            return -1;
        }

        long bytes = (long)(height - 1) * stride + width;
        return bytes > 0 && bytes <= MaximumPlaneBytes
            ? bytes
            : -1;
    }

    /// <summary>
    /// Holds the bound native exports as delegates; an instance exists only when every required
    /// export was found.
    /// </summary>
    private sealed unsafe class NativeDecoderApi
    {
        /// <summary>
        /// Compared against GetChroma results in TryConvertFirstFrame.
        /// </summary>
        public const int ColorFormatMonochrome = 0;
        public const int ColorFormat420 = 1;

        private NativeDecoderApi(
            CreateContextDelegate newDecoder,
            PushDataDelegate pushData,
            BeginDecodeDelegate flushData,
            DecodeStepDelegate decode,
            GetFrameDelegate getNextPicture,
            FreeContextDelegate freeDecoder,
            GetWidthDelegate getImageWidth,
            GetHeightDelegate getImageHeight,
            GetChromaFormatDelegate getChroma,
            GetBitDepthDelegate? getBitsPerPixel,
            GetPlaneDelegate getImagePlane)
        {
            NewDecoder = newDecoder;
            PushData = pushData;
            FlushData = flushData;
            Decode = decode;
            GetNextPicture = getNextPicture;
            FreeDecoder = freeDecoder;
            GetImageWidth = getImageWidth;
            GetImageHeight = getImageHeight;
            GetChroma = getChroma;
            GetBitsPerPixel = getBitsPerPixel;
            GetImagePlane = getImagePlane;
        }

        public CreateContextDelegate NewDecoder { get; }
        public PushDataDelegate PushData { get; }
        public BeginDecodeDelegate FlushData { get; }
        public DecodeStepDelegate Decode { get; }
        public GetFrameDelegate GetNextPicture { get; }
        public FreeContextDelegate FreeDecoder { get; }
        public GetWidthDelegate GetImageWidth { get; }
        public GetHeightDelegate GetImageHeight { get; }
        public GetChromaFormatDelegate GetChroma { get; }
        public GetBitDepthDelegate? GetBitsPerPixel { get; }
        public GetPlaneDelegate GetImagePlane { get; }

        /// <summary>
        /// All ten required exports must resolve to non-null delegates, or null is returned; the
        /// bit-depth export is optional, its lookup result is ignored, and its delegate may be
        /// null.
        /// </summary>
        public static NativeDecoderApi? Load(string path)
        {
            IntPtr libraryHandle = NativeCodecLoader.TryLoad(path);
            if (libraryHandle == IntPtr.Zero)
            {
                return null;
            }

            if (!NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.NewDecoderExport(), out CreateContextDelegate? newDecoder) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.PushDataExport(), out PushDataDelegate? pushData) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.FlushDataExport(), out BeginDecodeDelegate? flushData) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.DecodeExport(), out DecodeStepDelegate? decode) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetNextPictureExport(), out GetFrameDelegate? getNextPicture) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetImageWidthExport(), out GetWidthDelegate? getImageWidth) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetImageHeightExport(), out GetHeightDelegate? getImageHeight) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetChromaFormatExport(), out GetChromaFormatDelegate? getChroma) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetImagePlaneExport(), out GetPlaneDelegate? getImagePlane) ||
                !NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.FreeDecoderExport(), out FreeContextDelegate? freeDecoder) ||
                newDecoder is null ||
                pushData is null ||
                flushData is null ||
                decode is null ||
                getNextPicture is null ||
                getImageWidth is null ||
                getImageHeight is null ||
                getChroma is null ||
                getImagePlane is null ||
                freeDecoder is null)
            {
                return null;
            }

            NativeCodecLoader.TryGetExport(libraryHandle, Resources.Messages.GetBitsPerPixelExport(), out GetBitDepthDelegate? getBitsPerPixel);
            return new NativeDecoderApi(
                newDecoder,
                pushData,
                flushData,
                decode,
                getNextPicture,
                freeDecoder,
                getImageWidth,
                getImageHeight,
                getChroma,
                getBitsPerPixel,
                getImagePlane
            );
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CreateContextDelegate();

    /// <summary>
    /// TryDecodeFirstFrame passes 0 and IntPtr.Zero for userData and userObject.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PushDataDelegate(IntPtr context, IntPtr data, int length, long userData, IntPtr userObject);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int BeginDecodeDelegate(IntPtr context);

    /// <summary>
    /// moreData is filled by the native step; TryDecodeFirstFrame stops when it is zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecodeStepDelegate(IntPtr context, out int moreData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetFrameDelegate(IntPtr context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeContextDelegate(IntPtr context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetWidthDelegate(IntPtr image, int channel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetHeightDelegate(IntPtr image, int channel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetChromaFormatDelegate(IntPtr image);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBitDepthDelegate(IntPtr image, int channel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetPlaneDelegate(IntPtr image, int channel, out int stride);
}
