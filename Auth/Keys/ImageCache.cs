/*
 * Fetches images from a fixed allow-list of HTTPS hosts, checks them, and keeps them in a
 * byte-capped, least-recently-used in-memory cache tied to a generation. Remove must run before
 * any load can succeed: it installs a new generation and cancellation source and wipes the cache.
 * LoadRecordAsync then serves a cached copy, joins an in-flight fetch for the same key, or starts
 * FetchNewAsync, which fetches through the retry executor and stores the result only if the
 * generation is still current. Before WPF decodes an image, its type, size and header dimensions
 * are checked, and a GIF is parsed down to its LZW stream. Shared state is guarded by _gate, every
 * payload handed out is a fresh array, and rejected or evicted buffers are zeroed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using Acceptance;
using App.Records;
using WeChatDecrypt.Matching;

namespace Auth.Keys
{
    /// <summary>
    /// Until Remove has been called with a non-empty generation, _cancellationSource is null, so
    /// every load returns Unavailable.
    /// </summary>
    internal sealed class ImageCache : IRecordStore
    {
        /// <summary>
        /// Upper bound and default for the cache's byte capacity, 64 MiB.
        /// </summary>
        private const int MaximumCachedBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Largest response body that will be decoded, 16 MiB; larger bodies fail with
        /// image_too_large.
        /// </summary>
        private const int MaximumEncodedImageBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Per-axis and total pixel limits, applied to declared dimensions, to each GIF frame and
        /// to the LZW pixel budget; 10000 x 10000 sits exactly at the pixel limit and passes, while
        /// 10001 x 10000 is rejected.
        /// </summary>
        private const int MaximumDimension = 32768;
        private const long MaximumPixels = 100_000_000;
        /// <summary>
        /// Error codes returned through Failure, so callers see these strings and never exception
        /// details.
        /// </summary>
        private const string InvalidRequestError = "image_request_invalid";
        private const string OversizeImageError = "image_too_large";
        private const string UnsupportedImageError = "image_unsupported";
        private const string FetchFailedError = "image_fetch_failed";
        /// <summary>
        /// Rejected by name in IsAllowedOrigin even if the allow-list contains it.
        /// </summary>
        private const string LoopbackHostName = "localhost";
        private readonly IProviderFactory _providerFactory;
        private readonly RetryExecutor _retryExecutor;
        /// <summary>
        /// Copied with ordinal comparison, so an entry must match the request's IdnHost exactly,
        /// case included.
        /// </summary>
        private readonly HashSet<string> _hosts;
        private readonly int _capacityBytes;
        private readonly object _gate = new();
        /// <summary>
        /// _entries and _recency together form the LRU: each entry holds its own node in _recency,
        /// and the front of the list is the most recently used.
        /// </summary>
        private readonly Dictionary<CacheKey, CacheEntry> _entries = [];
        private readonly LinkedList<CacheKey> _recency = new();
        /// <summary>
        /// Shares one fetch task among concurrent requests for the same key within a generation.
        /// </summary>
        private readonly Dictionary<CacheKey, Task<ResolutionResult<MediaPayload>>> _inFlight = new();
        /// <summary>
        /// Replaced together with _cancellationSource under _gate by Remove; a result is stored or
        /// returned only while both still match what the request started with.
        /// </summary>
        private Guid _generation;
        private CancellationTokenSource? _cancellationSource;
        /// <summary>
        /// Sum of the lengths of all cached arrays, kept in step by Store and Clear.
        /// </summary>
        private long _cachedBytes;

        /// <summary>
        /// When set, awaited after each waiting caller's fetch completes and before the final
        /// generation check.
        /// </summary>
        private static Func<Task>? FetchCompletedHook { get; set; }

        /// <summary>
        /// When set, receives the limit key and the current code count whenever LZW validation
        /// stops at a work cap.
        /// </summary>
        private static Action<string, int>? ErrorObserver { get; set; }

        /// <summary>
        /// Capacity must lie in 1..MaximumCachedBytes; a value outside that range throws rather
        /// than being clamped.
        /// </summary>
        internal ImageCache(
            IProviderFactory providerFactory,
            RetryExecutor retryExecutor,
            IReadOnlySet<string> hosts,
            int capacityBytes = MaximumCachedBytes)
        {
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            _retryExecutor = retryExecutor ?? throw new ArgumentNullException(nameof(retryExecutor));
            ArgumentNullException.ThrowIfNull(hosts);
            if (capacityBytes <= 0 || capacityBytes > MaximumCachedBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(capacityBytes));
            }
            _capacityBytes = capacityBytes;
            _hosts = new HashSet<string>(hosts, StringComparer.Ordinal);
        }

        /// <summary>
        /// Starts a new generation: under the lock it swaps in a new cancellation source, forgets
        /// in-flight tasks and wipes the cached bytes, then cancels and disposes the old source.
        /// Fetches still running hold the old token, so they see cancellation or a generation
        /// mismatch and return Unavailable without storing anything.
        /// </summary>
        public void Remove(Guid generation)
        {
            if (generation == Guid.Empty)
            {
                throw new ArgumentException("Generation must be non-empty.", nameof(generation));
            }
            CancellationTokenSource? prior;
            lock (_gate)
            {
                prior = _cancellationSource;
                _generation = generation;
                _cancellationSource = new CancellationTokenSource();
                // Clearing this makes a new request for a key start a fresh fetch instead of
                // joining one from the old generation.
                _inFlight.Clear();
                Clear();
            }
            // Cancel runs after the lock is released, so continuations it triggers cannot run
            // while _gate is held; Dispose runs even if Cancel throws.
            if (prior is not null)
            {
                try { prior.Cancel(); }
                finally { prior.Dispose(); }
            }
        }

        /// <summary>
        /// Resolves one asset for a generation. A null asset or a disallowed location fails with
        /// image_request_invalid before any locking, and a stale generation fails with Unavailable.
        /// A cache hit refreshes recency and returns a clone; on a miss the caller shares the one
        /// fetch for that key.
        /// </summary>
        public async Task<ResolutionResult<MediaPayload>> LoadRecordAsync(
            Guid generation,
            MediaAssetContract asset,
            CancellationToken cancellationToken)
        {
            if (asset is null || !IsAllowedOrigin(asset.Location))
            {
                return Failure(InvalidRequestError);
            }

            // The key covers both scope and absolute URI, so the same URL requested under two
            // scopes is cached and fetched separately.
            CacheKey key = CacheKey.FromRequest(asset);
            CancellationTokenSource scope;
            Task<ResolutionResult<MediaPayload>>? pending;
            lock (_gate)
            {
                if (_cancellationSource is null || generation != _generation)
                {
                    return Failure(ChatMessageImageStates.Unavailable);
                }

                // The source is captured so the check after awaiting can tell whether Remove ran
                // in between.
                scope = _cancellationSource;
                if (_entries.TryGetValue(key, out CacheEntry? cached))
                {
                    Touch(cached);
                    pending = Task.FromResult(Success(cached.ToResult()));
                }
                else if (!_inFlight.TryGetValue(key, out pending))
                {
                    // The fetch uses the generation's token rather than the caller's, so one
                    // caller giving up does not cancel the shared fetch for the others.
                    CancellationToken scopeToken = scope.Token;
                    pending = FetchNewAsync(generation, key, asset.Location, scopeToken);
                    _inFlight.Add(key, pending);
                    // Cleanup is started without being awaited; it removes the task from _inFlight
                    // once it finishes, whatever the outcome.
                    _ = RemoveCompletedAsync(key, pending);
                }
            }

            try
            {
                // WaitAsync lets this caller stop waiting on its own token while the shared fetch
                // keeps running; that cancellation is caught below and reported as Unavailable.
                ResolutionResult<MediaPayload> result = await pending.WaitAsync(cancellationToken);
                Func<Task>? hook = FetchCompletedHook;
                if (hook is not null)
                {
                    await hook().WaitAsync(cancellationToken);
                }

                lock (_gate)
                {
                    // This check is repeated after the await. If Remove has swapped or cancelled
                    // the source, the generation has changed, or the caller has cancelled, a
                    // result fetched for the older state is not handed out.
                    if (!ReferenceEquals(_cancellationSource, scope) ||
                        scope.IsCancellationRequested ||
                        generation != _generation ||
                        cancellationToken.IsCancellationRequested)
                    {
                        return Failure(ChatMessageImageStates.Unavailable);
                    }
                    // Each caller gets its own byte array, so callers awaiting the same task never
                    // share a buffer.
                    return Copy(result);
                }
            }
            catch (OperationCanceledException)
            {
                return Failure(ChatMessageImageStates.Unavailable);
            }
        }

        /// <summary>
        /// Fetches, decodes and caches one image. A failed fetch returns its error as is, and a
        /// decode failure returns its own code. Cancellation becomes Unavailable, and any other
        /// exception becomes image_fetch_failed.
        /// </summary>
        private async Task<ResolutionResult<MediaPayload>> FetchNewAsync(
            Guid generation,
            CacheKey key,
            Uri uri,
            CancellationToken cancellationToken)
        {
            try
            {
                // Each attempt made by the retry executor creates and asynchronously disposes its
                // own feed client.
                ResolutionResult<ContentSnapshot> fetched = await _retryExecutor.ExecuteAsync(
                    false,
                    async token =>
                    {
                        await using IFeedClient client = _providerFactory.CreateProvider();
                        return await client.FetchFeedAsync(uri, token);
                    },
                    cancellationToken);
                if (!fetched.IsSuccess || fetched.Value is null)
                {
                    return new ResolutionResult<MediaPayload>(false, null, fetched.Error);
                }

                ResolutionResult<MediaPayload> decoded = DecodeImage(fetched.Value);
                if (!decoded.IsSuccess || decoded.Value is null)
                {
                    return decoded;
                }

                // The payload is tagged with an OriginAcceptance only when the fetch reports
                // evidence that is unused, has no Cookie header and has a count of zero; otherwise
                // AcceptanceEvidence stays null as DecodeImage left it.
                CookieState? evidence = fetched.Value.Evidence;
                if (evidence is not null && evidence.IsUnused() && !evidence.HasCookieHeader && evidence.GetCount() == 0)
                {
                    MediaPayload accepted = decoded.Value with
                    {
                        AcceptanceEvidence = new OriginAcceptance(generation, uri.IdnHost, decoded.Value.Payload.Length, true)
                    };
                    decoded = Success(accepted);
                }

                // The payload is stored only while the generation that started the fetch is still
                // current, so a fetch that outlives a Remove cannot refill the new generation's
                // cache.
                lock (_gate)
                {
                    if (_cancellationSource is null ||
                        _cancellationSource.IsCancellationRequested ||
                        generation != _generation ||
                        cancellationToken.IsCancellationRequested)
                    {
                        return Failure(ChatMessageImageStates.Unavailable);
                    }
                    Store(key, decoded.Value);
                }
                // Store made its own array, and this copy gives the shared task result a separate
                // one, so the cache and its readers never alias.
                return Copy(decoded);
            }
            catch (OperationCanceledException)
            {
                return Failure(ChatMessageImageStates.Unavailable);
            }
            catch
            {
                return Failure(FetchFailedError);
            }
        }

        /// <summary>
        /// Exceptions are ignored because only completion matters here. The reference check stops
        /// an old task from removing a newer task for the same key that was added after Remove
        /// cleared _inFlight.
        /// </summary>
        private async Task RemoveCompletedAsync(CacheKey key, Task<ResolutionResult<MediaPayload>> pending)
        {
            try { await pending; }
            catch { }

            lock (_gate)
            {
                if (_inFlight.TryGetValue(key, out Task<ResolutionResult<MediaPayload>>? current) &&
                    ReferenceEquals(current, pending))
                {
                    _inFlight.Remove(key);
                }
            }
        }

        private bool IsAllowedOrigin(Uri? uri)
        {
            if (uri is null ||
                !uri.IsAbsoluteUri ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }
            string host = uri.IdnHost;
            return host.Length > 0 &&
                string.Equals(host, host.ToLowerInvariant(), StringComparison.Ordinal) &&
                !string.Equals(host, LoopbackHostName, StringComparison.Ordinal) &&
                !IPAddress.TryParse(host, out _) &&
                _hosts.Contains(host);
        }

        /// <summary>
        /// Each rejection zeroes the private copy before returning. The order of checks is size,
        /// declared media type, dimensions read from the header, pixel limits, then a full decode
        /// whose first frame must match the header size.
        /// </summary>
        private static ResolutionResult<MediaPayload> DecodeImage(ContentSnapshot snapshot)
        {
            ReadOnlyMemory<byte> frozen = snapshot.Body;
            int length = frozen.Length;
            // An empty body fails as unsupported and one over 16 MiB as too large; the inner test
            // tells the two cases apart.
            if (length <= 0 || length > MaximumEncodedImageBytes)
            {
                if (frozen.Length <= MaximumEncodedImageBytes)
                {
                    return Failure(UnsupportedImageError);
                }
                return Failure(OversizeImageError);
            }

            // The work is done on a private array, so the snapshot's own memory is neither zeroed
            // nor kept by the cache.
            byte[] copy = frozen.ToArray();
            if (!TryRequireMediaType(snapshot.ContentType, out string mediaType))
            {
                CryptographicOperations.ZeroMemory(copy);
                return Failure(UnsupportedImageError);
            }
            if (!TryReadDimensions(mediaType, copy, out int width, out int height))
            {
                CryptographicOperations.ZeroMemory(copy);
                return Failure(UnsupportedImageError);
            }
            long pixels = checked((long)width * height);
            // The limits are checked again here because the PNG and JPEG readers return raw
            // values. A PNG declaring a width of 40000 fails on its width, and one declaring 20000
            // x 20000 fails on the total of 400,000,000 pixels.
            if (width < 1 || width > MaximumDimension || height < 1 || height > MaximumDimension || pixels > MaximumPixels)
            {
                CryptographicOperations.ZeroMemory(copy);
                return Failure(UnsupportedImageError);
            }

            try
            {
                using MemoryStream stream = new(copy, false);
                // OnLoad makes the decoder read the whole image while the stream is still open, so
                // the stream can be disposed on return. If the first frame's size differs from the
                // header's, the image is rejected even though WPF decoded it.
                BitmapDecoder decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count < 1 || decoder.Frames[0].PixelWidth != width ||
                    decoder.Frames[0].PixelHeight != height)
                {
                    CryptographicOperations.ZeroMemory(copy);
                    return Failure(UnsupportedImageError);
                }
                return Success(new MediaPayload(mediaType, copy, width, height, null));
            }
            catch
            {
                // Any decoder exception is reported as unsupported instead of propagating.
                CryptographicOperations.ZeroMemory(copy);
                return Failure(UnsupportedImageError);
            }
        }

        /// <summary>
        /// Returns header dimensions for the normalized media type. A PNG needs the eight-byte
        /// signature followed by an IHDR chunk, with width and height read as big-endian signed
        /// integers at offsets 16 and 20. GIF and JPEG have their own parsers, and any other type
        /// returns false.
        /// </summary>
        private static bool TryReadDimensions(
            string mediaType,
            ReadOnlySpan<byte> bytes,
            out int width,
            out int height)
        {
            width = 0;
            height = 0;
            if (string.Equals(mediaType, ImageContract.PngMediaType, StringComparison.Ordinal) &&
                bytes.Length >= 24 &&
                bytes.Slice(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
                bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
            {
                width = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(16, 4));
                height = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(20, 4));
                return true;
            }
            if (string.Equals(mediaType, ImageContract.GifMediaType, StringComparison.Ordinal))
            {
                return TryReadGifDimensions(bytes, out width, out height);
            }
            return string.Equals(mediaType, ImageContract.JpegMediaType, StringComparison.Ordinal) &&
                TryReadJpegDimensions(bytes, out width, out height);
        }

        /// <summary>
        /// Compares the whole content type, ignoring case, with each of the three supported types
        /// and returns the matching ImageContract constant, so later ordinal comparisons succeed;
        /// anything extra, such as parameters, makes it fail.
        /// </summary>
        private static bool TryRequireMediaType(string mediaType, out string ownedMediaType)
        {
            ownedMediaType = string.Empty;
            if (string.Equals(mediaType, ImageContract.PngMediaType, StringComparison.OrdinalIgnoreCase))
            {
                ownedMediaType = ImageContract.PngMediaType;
                return true;
            }
            if (string.Equals(mediaType, ImageContract.JpegMediaType, StringComparison.OrdinalIgnoreCase))
            {
                ownedMediaType = ImageContract.JpegMediaType;
                return true;
            }
            if (string.Equals(mediaType, ImageContract.GifMediaType, StringComparison.OrdinalIgnoreCase))
            {
                ownedMediaType = ImageContract.GifMediaType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the whole GIF structure, not just the header. The logical screen must fit the
        /// limits, and only one image descriptor is allowed, whose frame lies inside the screen and
        /// whose LZW data decodes to exactly its pixel count. Only graphic control, plain text,
        /// application and comment extensions may appear, and the trailer must be the last byte.
        /// </summary>
        private static bool TryReadGifDimensions(ReadOnlySpan<byte> bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            // The 14 bytes are the six-byte signature, the seven-byte logical screen descriptor
            // and at least one more byte.
            if (bytes.Length < 14 ||
                !bytes.Slice(0, 6).SequenceEqual("GIF87a"u8) &&
                !bytes.Slice(0, 6).SequenceEqual("GIF89a"u8))
            {
                return false;
            }
            width = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(6, 2));
            height = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(8, 2));
            if (width < 1 || width > MaximumDimension || height < 1 || height > MaximumDimension ||
                (long)width * height > MaximumPixels)
            {
                return false;
            }

            // Byte 10 carries the global color table flag in its top bit and the table's size in
            // its low three bits; the blocks begin at offset 13.
            int index = 13;
            if ((bytes[10] & 0x80) != 0 && !TrySkipGifColorTable(bytes, bytes[10], ref index))
            {
                return false;
            }
            int frames = 0;
            long decodedPixels = 0;
            while (index < bytes.Length)
            {
                byte introducer = bytes[index++];
                // A trailer is valid only after exactly one frame and with no bytes after it.
                if (introducer == 0x3B) { return frames == 1 && index == bytes.Length; }
                if (introducer == 0x2C)
                {
                    // An image descriptor needs nine more bytes (position, size and packed flags),
                    // and a second descriptor fails.
                    if (++frames > 1 || index > bytes.Length - 9) { return false; }
                    int left = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index, 2));
                    int top = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index + 2, 2));
                    int frameWidth = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index + 4, 2));
                    int frameHeight = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index + 6, 2));
                    byte packed = bytes[index + 8];
                    index += 9;
                    long framePixels = (long)frameWidth * frameHeight;
                    // The frame must lie inside the logical screen: left 10 with width 100 on a
                    // 100-wide screen fails because 110 > 100.
                    if (frameWidth < 1 || frameWidth > MaximumDimension || frameHeight < 1 || frameHeight > MaximumDimension ||
                        left + frameWidth > width || top + frameHeight > height || framePixels > MaximumPixels ||
                        decodedPixels > MaximumPixels - framePixels)
                    {
                        return false;
                    }
                    decodedPixels += framePixels;
                    if ((packed & 0x80) != 0 && !TrySkipGifColorTable(bytes, packed, ref index)) { return false; }
                    if (index >= bytes.Length) { return false; }
                    // The LZW minimum code size must be 2..8; the frame's sub-blocks are then
                    // gathered and decoded against framePixels.
                    int lzwMinimumCodeSize = bytes[index++];
                    if (lzwMinimumCodeSize is < 2 or > 8 ||
                        !TrySkipGifDataSubBlocks(bytes, ref index, lzwMinimumCodeSize, framePixels))
                    {
                        return false;
                    }
                    continue;
                }
                // Anything other than an extension introducer at this point fails, as does input
                // that ends right after it.
                if (introducer != 0x21 || index >= bytes.Length) { return false; }
                byte extension = bytes[index++];
                // A graphic control extension needs a block-size byte of 4, four data bytes and
                // then a zero terminator; the bounds test covers all six bytes.
                if (extension == 0xF9)
                {
                    if (index > bytes.Length - 6 || bytes[index++] != 4) { return false; }
                    index += 4;
                    if (bytes[index++] != 0) { return false; }
                    continue;
                }
                // Each of the other allowed labels opens with a fixed-size block whose size byte
                // must equal the listed length (none for 0xFE). Any other label fails.
                int requiredFirstBytes = extension switch
                {
                    0x01 => 12,
                    0xFF => 11,
                    0xFE => 0,
                    _ => -1
                };
                if (requiredFirstBytes < 0) { return false; }
                if (requiredFirstBytes > 0)
                {
                    if (index >= bytes.Length || bytes[index++] != requiredFirstBytes || index > bytes.Length - requiredFirstBytes) { return false; }
                    index += requiredFirstBytes;
                }
                if (!TrySkipGifDataSubBlocks(bytes, ref index)) { return false; }
            }
            // Running out of bytes before the trailer fails.
            return false;
        }

        /// <summary>
        /// Table size is 3 bytes times 2^(n+1), where n is the low three bits; n = 7 gives 3 * 256
        /// = 768 bytes.
        /// </summary>
        private static bool TrySkipGifColorTable(ReadOnlySpan<byte> bytes, byte packed, ref int index)
        {
            int length = 3 * (1 << ((packed & 0x07) + 1));
            if (index > bytes.Length - length) { return false; }
            index += length;
            return true;
        }

        /// <summary>
        /// Skips length-prefixed sub-blocks through the zero terminator. When requireData is set,
        /// at least one non-empty block is required, and a missing terminator fails.
        /// </summary>
        private static bool TrySkipGifDataSubBlocks(ReadOnlySpan<byte> bytes, ref int index, bool requireData = false)
        {
            bool sawData = false;
            while (index < bytes.Length)
            {
                int size = bytes[index++];
                if (size == 0) { return !requireData || sawData; }
                if (index > bytes.Length - size) { return false; }
                sawData = true;
                index += size;
            }
            return false;
        }

        /// <summary>
        /// This overload is for image data. It joins the sub-block payloads so the LZW stream can
        /// be checked across block boundaries, and it fails when a frame carries no data.
        /// </summary>
        private static bool TrySkipGifDataSubBlocks(
            ReadOnlySpan<byte> bytes,
            ref int index,
            int minimumCodeSize,
            long expectedPixels)
        {
            ArrayBufferWriter<byte> data = new();
            while (index < bytes.Length)
            {
                int size = bytes[index++];
                if (size == 0)
                {
                    return data.WrittenCount > 0 && ValidateLzwDataStream(data.WrittenSpan, minimumCodeSize, expectedPixels);
                }
                if (index > bytes.Length - size) { return false; }
                bytes.Slice(index, size).CopyTo(data.GetSpan(size));
                data.Advance(size);
                index += size;
            }
            return false;
        }

        /// <summary>
        /// Walks the LZW code stream without producing pixels; for each table entry it tracks only
        /// the length of the string that entry stands for. The stream must begin with a clear code,
        /// may use only defined codes, and must reach the end code with exactly expectedPixels
        /// decoded. Caps on codes read and clear codes seen limit the work on bad input.
        /// </summary>
        private static bool ValidateLzwDataStream(ReadOnlySpan<byte> data, int minimumCodeSize, long expectedPixels)
        {
            // With a minimum code size of 8, the clear code is 256, the end code 257, the first
            // new entry 258, and codes start 9 bits wide.
            int clearCode = 1 << minimumCodeSize;
            int endCode = clearCode + 1;
            Span<int> suffixes = stackalloc int[4096];
            int bitsConsumed = 0;
            long decoded = 0;
            bool hasReset = false;
            int codes = 0;
            int errors = 0;
            // The code cap is the smallest of the global cap, one more than the number of
            // starting-width codes the data holds, and eight codes per expected pixel plus 64; 100
            // bytes at minimum size 8 allow 100*8/9+1 = 89 codes.
            int maximumCodes = (int)Math.Min(MaximumLzwCodes, Math.Min(data.Length * 8L / (minimumCodeSize + 1) + 1, checked(expectedPixels * 8 + 64)));
            // Clear codes allowed: twice the pixel count plus 8, capped at the code cap.
            int maximumErrorResyncs = (int)Math.Min(maximumCodes, checked(expectedPixels * 2 + 8));
            suffixes.Clear();
            // Each root code stands for one pixel; the clear, end and later slots start at zero
            // length, which marks them as undefined.
            for (int value = 0; value < clearCode; value++) { suffixes[value] = 1; }
            ResetLzw(endCode, minimumCodeSize, out int codeSize, out int next, out int previous);

            while (TryReadLzwCode(data, ref bitsConsumed, codeSize, out int code))
            {
                codes++;
                if (codes > maximumCodes)
                {
                    ErrorObserver?.Invoke(SniffingErrorKeys.SecurityLimit, codes);
                    return false;
                }

                if (code == clearCode)
                {
                    errors++;
                    if (errors > maximumErrorResyncs)
                    {
                        ErrorObserver?.Invoke(SniffingErrorKeys.SecurityLimit, codes);
                        return false;
                    }
                    ResetLzw(endCode, minimumCodeSize, out codeSize, out next, out previous);
                    hasReset = true;
                    continue;
                }
                // A code that arrives before the first clear code fails.
                if (!hasReset)
                {
                    return false;
                }
                if (code == endCode)
                {
                    return decoded == expectedPixels;
                }

                int length;
                if (previous < 0)
                {
                    // The first code after a reset must be a root code, and it yields one pixel.
                    if (code < 0 || code >= clearCode)
                    {
                        return false;
                    }
                    length = 1;
                }
                else if (code < next && code < suffixes.Length && suffixes[code] > 0)
                {
                    // An entry that is already defined adds its stored length.
                    length = suffixes[code];
                }
                else if (code == next && next < suffixes.Length)
                {
                    // The code being defined right now stands for the previous string plus one
                    // more pixel.
                    length = suffixes[previous] + 1;
                }
                else
                {
                    return false;
                }

                decoded += length;
                // Decoding stops as soon as the running total passes the frame's pixel count.
                if (decoded > expectedPixels) { return false; }
                // After the first code following a reset, each code defines one new entry, one
                // longer than the previous string. The width grows when next reaches 2^codeSize,
                // up to 12 bits, and the table stops growing at 4096 entries.
                if (previous >= 0 && next < suffixes.Length)
                {
                    suffixes[next++] = suffixes[previous] + 1;
                    if (next == 1 << codeSize && codeSize < 12) { codeSize++; }
                }
                previous = code;
            }
            // Running out of codes before the end code fails.
            return false;
        }

        /// <summary>
        /// Restores the starting width, the first free slot and the absence of a previous code. Old
        /// lengths stay in suffixes but cannot be reached, because codes above next are rejected
        /// and the code equal to next is rewritten before it is used again.
        /// </summary>
        private static void ResetLzw(int endCode, int minimumCodeSize, out int codeSize, out int next, out int previous)
        {
            codeSize = minimumCodeSize + 1;
            next = endCode + 1;
            previous = -1;
        }

        /// <summary>
        /// Reads codeSize bits starting at bitOffset, least-significant bit first as GIF packs
        /// them. Up to three bytes are gathered, enough for 12 bits at any shift (7 + 12 = 19
        /// bits). If fewer than codeSize bits remain, it fails without advancing.
        /// </summary>
        private static bool TryReadLzwCode(ReadOnlySpan<byte> data, ref int bitOffset, int codeSize, out int code)
        {
            code = 0;
            if (codeSize is < 2 or > 12 || bitOffset > data.Length * 8 - codeSize) { return false; }
            int byteOffset = bitOffset >> 3, shift = bitOffset & 7;
            int available = Math.Min(3, data.Length - byteOffset), value = 0;
            for (int offset = 0; offset < available; offset++) { value |= data[byteOffset + offset] << (offset * 8); }
            code = (value >> shift) & ((1 << codeSize) - 1);
            bitOffset += codeSize;
            return true;
        }

        /// <summary>
        /// Scans the markers after the start-of-image bytes until the first start-of-frame segment,
        /// whose height and width are read big-endian at offsets 3 and 5 past the length field.
        /// Reaching end-of-image or start-of-scan first fails.
        /// </summary>
        private static bool TryReadJpegDimensions(ReadOnlySpan<byte> bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            {
                return false;
            }

            int index = 2;
            while (index < bytes.Length)
            {
                // Bytes between segments are skipped up to the next 0xFF, and runs of 0xFF fill
                // bytes are collapsed.
                while (index < bytes.Length && bytes[index] != 0xFF)
                {
                    index++;
                }
                while (index < bytes.Length && bytes[index] == 0xFF)
                {
                    index++;
                }
                if (index >= bytes.Length)
                {
                    return false;
                }
                byte marker = bytes[index++];
                // These markers have no length field, so they are passed over.
                if (marker == 0x01 || marker == 0xD8 || marker is >= 0xD0 and <= 0xD7)
                {
                    continue;
                }
                if (marker is 0xD9 or 0xDA || index + 2 > bytes.Length)
                {
                    return false;
                }
                int segmentLength = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index, 2));
                // The segment length includes its own two bytes, so it must be at least 2 and must
                // fit in the remaining data.
                if (segmentLength < 2 || index > bytes.Length - segmentLength)
                {
                    return false;
                }
                // Frame headers use 0xC0..0xCF, except 0xC4, 0xC8 and 0xCC, which the JPEG
                // standard assigns to other segments.
                if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                {
                    // Seven bytes cover the length, precision, height and width.
                    if (segmentLength < 7)
                    {
                        return false;
                    }
                    height = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 3, 2));
                    width = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 5, 2));
                    return true;
                }
                index += segmentLength;
            }
            return false;
        }

        /// <summary>
        /// Called with _gate held. Keeps its own copy of the bytes and skips any payload larger
        /// than the whole capacity. It replaces an existing entry for the key and puts the new
        /// entry at the front, then evicts from the back until the total fits. For example, with a
        /// 10 MiB capacity holding 4 MiB and 5 MiB entries, storing 3 MiB makes 12 MiB; if the 4
        /// MiB entry is least recent, it goes and the total falls to 8 MiB.
        /// </summary>
        private void Store(CacheKey key, MediaPayload payload)
        {
            byte[] owned = payload.Payload.ToArray();
            if (owned.Length > _capacityBytes)
            {
                CryptographicOperations.ZeroMemory(owned);
                return;
            }

            if (_entries.Remove(key, out CacheEntry? existing))
            {
                _recency.Remove(existing.GetLruNode());
                _cachedBytes -= existing.GetBytes().Length;
                existing.Wipe();
            }
            LinkedListNode<CacheKey> node = _recency.AddFirst(key);
            CacheEntry entry = new(payload.MediaType, owned, payload.Width, payload.Height, payload.AcceptanceEvidence, node);
            _entries.Add(key, entry);
            _cachedBytes += owned.Length;
            // The new entry is at the front and alone fits the capacity, so eviction stops before
            // reaching it.
            while (_cachedBytes > _capacityBytes && _recency.Last is not null)
            {
                CacheKey oldest = _recency.Last.Value;
                _recency.RemoveLast();
                CacheEntry evicted = _entries[oldest];
                _entries.Remove(oldest);
                _cachedBytes -= evicted.GetBytes().Length;
                evicted.Wipe();
            }
        }

        /// <summary>
        /// The same node is moved to the front, so the reference the entry holds stays valid.
        /// </summary>
        private void Touch(CacheEntry entry)
        {
            _recency.Remove(entry.GetLruNode());
            _recency.AddFirst(entry.GetLruNode());
        }

        /// <summary>
        /// Called with _gate held. Zeroes every cached buffer before dropping the references.
        /// </summary>
        private void Clear()
        {
            foreach (CacheEntry entry in _entries.Values)
            {
                entry.Wipe();
            }
            _entries.Clear();
            _recency.Clear();
            _cachedBytes = 0;
        }

        /// <summary>
        /// Returns a success holding a fresh byte array, or a failure that keeps the error but has
        /// no value.
        /// </summary>
        private static ResolutionResult<MediaPayload> Copy(ResolutionResult<MediaPayload> result)
        {
            if (!result.IsSuccess || result.Value is null)
            {
                return new ResolutionResult<MediaPayload>(false, null, result.Error);
            }
            MediaPayload value = result.Value;
            return Success(new MediaPayload(
                value.MediaType,
                value.Payload.ToArray(),
                value.Width,
                value.Height,
                value.AcceptanceEvidence));
        }

        private static ResolutionResult<MediaPayload> Success(MediaPayload payload)
        {
            return new ResolutionResult<MediaPayload>(true, payload, null);
        }

        private static ResolutionResult<MediaPayload> Failure(string reason)
        {
            return new ResolutionResult<MediaPayload>(false, null, new ErrorInfo(reason, null, null));
        }

        /// <summary>
        /// Global cap on LZW codes read per frame, one of the limits in ValidateLzwDataStream.
        /// </summary>
        private const int MaximumLzwCodes = 4_000_000;

        /// <summary>
        /// The key is the hex SHA-256 of scope, a newline and the absolute URI, so the raw URL is
        /// not kept as the key, and ToString shows a fixed placeholder.
        /// </summary>
        private sealed class CacheKey : IEquatable<CacheKey>
        {
            private readonly string _value;

            private CacheKey(string value)
            {
                _value = value;
            }

            internal static CacheKey FromRequest(MediaAssetContract asset)
            {
                byte[] material = Encoding.UTF8.GetBytes(asset.Scope + "\n" + asset.Location.AbsoluteUri);
                // The hash input buffer is zeroed once hashing is done, even if hashing throws.
                try
                {
                    return new CacheKey(Convert.ToHexString(SHA256.HashData(material)));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(material);
                }
            }

            public bool Equals(CacheKey? other)
            {
                return other is not null && string.Equals(_value, other._value, StringComparison.Ordinal);
            }

            public override bool Equals(object? obj)
            {
                return Equals(obj as CacheKey);
            }

            public override int GetHashCode()
            {
                return StringComparer.Ordinal.GetHashCode(_value);
            }

            public override string ToString()
            {
                return "[cache-key]";
            }
        }

        /// <summary>
        /// A cached image whose byte array belongs only to this entry and is zeroed on eviction,
        /// replacement or clear. The entry also holds its node in the recency list, so it can be
        /// moved or unlinked without a search.
        /// </summary>
        private sealed class CacheEntry
        {
            private readonly string _mediaType;
            private readonly byte[] _bytes;
            private readonly int _width;
            private readonly int _height;
            private readonly OriginAcceptance? _acceptanceEvidence;
            private readonly LinkedListNode<CacheKey> _node;

            internal CacheEntry(
                string mediaType,
                byte[] bytes,
                int width,
                int height,
                OriginAcceptance? acceptanceEvidence,
                LinkedListNode<CacheKey> node)
            {
                _mediaType = mediaType;
                _bytes = bytes;
                _width = width;
                _height = height;
                _acceptanceEvidence = acceptanceEvidence;
                _node = node;
            }

            /// <summary>
            /// Returns the media type.
            /// </summary>
            internal string GetKey()
            {
                return _mediaType;
            }

            internal byte[] GetBytes()
            {
                return _bytes;
            }

            internal int GetWidth()
            {
                return _width;
            }

            internal int GetHeight()
            {
                return _height;
            }

            internal OriginAcceptance? AcceptanceEvidence => _acceptanceEvidence;

            internal LinkedListNode<CacheKey> GetLruNode()
            {
                return _node;
            }

            /// <summary>
            /// Returns a clone, so a caller cannot change the cached array and a later Wipe does
            /// not zero the caller's copy.
            /// </summary>
            internal MediaPayload ToResult()
            {
                return new MediaPayload(GetKey(), (byte[])GetBytes().Clone(), GetWidth(), GetHeight(), AcceptanceEvidence);
            }

            /// <summary>
            /// Zeroes the buffer in place; each caller also unlinks the entry from _entries and
            /// _recency.
            /// </summary>
            internal void Wipe()
            {
                CryptographicOperations.ZeroMemory(GetBytes());
            }
        }
    }
}
