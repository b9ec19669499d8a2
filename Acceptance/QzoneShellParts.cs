using System.Net.Http;
using System.Net.Http.Headers;
using Acceptance;
using App.Records;
using Auth.Keys;

// The QZone pieces that App.xaml.cs builds: the two command verbs, the report
// fetcher they hand to, and the per-session album query, step runner and request writer.

namespace Acceptance
{
    /// <summary>
    /// The read-back verb: prints the path of the newest report published under this installation's
    /// key for the run named by the argument (the account number the reports are titled with). Exit
    /// code 0 when one is found, 1 otherwise.
    /// </summary>
    internal sealed class QzoneReadBackVerb
    {
        private readonly IPathResolver store;

        internal QzoneReadBackVerb(IPathResolver store, App.DiskPhotos.BinaryIdentity command)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            ArgumentNullException.ThrowIfNull(command);
        }

        internal Task<int> RunAsync(string run, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The run folder is named as PhotoReportPublisher names it: the generation tag of the
            // run's title.
            string attempts = Path.Combine(MediaResolving.CacheKeyBuilder.DataDirectory(), QzonePhotoReportContract.RootDirectoryName,
                "run-" + store.ComputeTag(AliasPurpose.Generation, run, 16), QzonePhotoReportContract.AttemptDirectoryName);
            FileInfo? newest = Directory.Exists(attempts)
                ? new DirectoryInfo(attempts).EnumerateFiles(QzonePhotoReportContract.ReportFileName, SearchOption.AllDirectories).MaxBy(file => file.LastWriteTimeUtc)
                : null;
            if (newest == null)
            {
                return Task.FromResult(1);
            }
            Console.Out.WriteLine(newest.FullName);
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// What the album query and the step runner of one session share: the photos the query has
    /// listed, so that only listed photos are restored.
    /// </summary>
    internal sealed class ListedPhotos
    {
        private readonly HashSet<(string Item, string Group)> listed = new();

        internal void Remember(IEnumerable<AlbumTrack> tracks)
        {
            lock (listed)
            {
                foreach (AlbumTrack track in tracks) listed.Add((track.ItemId(), track.GroupId()));
            }
        }

        internal bool WasListed(string item, string group)
        {
            lock (listed) return listed.Contains((item, group));
        }
    }
}

namespace Sources
{
    /// <summary>
    /// The window verb: opens the QZone photo window for the request id given as the argument and
    /// prints the path of the report it hands back. Exit code 0 on a report, 1 without one, 2 for
    /// an argument that is not a request id.
    /// </summary>
    internal sealed class QzoneWindowVerb
    {
        internal QzoneWindowVerb(IPathResolver store, App.DiskPhotos.BinaryIdentity command)
        {
            ArgumentNullException.ThrowIfNull(store);
            ArgumentNullException.ThrowIfNull(command);
        }

        internal async Task<int> RunAsync(string request, IReportFetcher handler, CancellationToken cancellationToken)
        {
            if (!Guid.TryParse(request, out Guid requestId))
            {
                return 2;
            }
            // No session exists yet in this process: the user signs in inside the window.
            ResolutionResult<RecoveryReport> report = await handler.FetchReport(new RecoverySession(null, requestId), cancellationToken).ConfigureAwait(false);
            if (!report.IsSuccess || report.Value == null)
            {
                Console.Error.WriteLine(report.Error?.Code);
                return 1;
            }
            Console.Out.WriteLine(report.Value.ReportPath);
            return 0;
        }
    }
}

namespace Acceptance
{
    /// <summary>
    /// Fetches a report through a launcher that the plan builder makes for the request, and
    /// disposes the launcher afterwards.
    /// </summary>
    internal sealed class LauncherReportFetcher : IReportFetcher
    {
        private readonly IPlanBuilder planBuilder;

        internal LauncherReportFetcher(IPlanBuilder planBuilder)
        {
            this.planBuilder = planBuilder ?? throw new ArgumentNullException(nameof(planBuilder));
        }

        public async Task<ResolutionResult<RecoveryReport>> FetchReport(RecoverySession descriptor, CancellationToken cancellationToken)
        {
            await using IAsyncReportLoader loader = planBuilder.BuildPlan(descriptor);
            return await loader.FetchReport(descriptor, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The recycle bin of one signed-in session, read page by page through its request client.
    /// </summary>
    internal sealed class RecycleBinQuery : IAlbumQuery
    {
        private const int MaxPages = 2000, MaxItems = 100_000;
        private readonly PhotoRequestClient client;
        private readonly ListedPhotos state;

        internal RecycleBinQuery(PhotoRequestClient client, ListedPhotos state)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.state = state ?? throw new ArgumentNullException(nameof(state));
        }

        public Task<PageLoadResult<AlbumItem>> GetItemsAsync(Priority priority, CancellationToken cancellationToken) =>
            LoadAsync((offset, token) => client.GetPageByNumberAsync(priority, offset, token), item => item.ItemId(), priority, cancellationToken);

        public async Task<PageLoadResult<AlbumTrack>> GetAlbumTracksAsync(Priority priority, string sourceAlbumId, CancellationToken cancellationToken)
        {
            PageLoadResult<AlbumTrack> result = await LoadAsync((offset, token) => client.GetAlbumPageAsync(priority, sourceAlbumId, offset, token),
                track => track.GroupId() + "/" + track.ItemId(), priority, cancellationToken).ConfigureAwait(false);
            state.Remember(result.Items);
            return result;
        }

        public Task<PageLoadResult<Album>> GetAlbumPhotos(Priority priority, CancellationToken cancellationToken) =>
            LoadAsync((offset, token) => client.GetPhotoPageAsync(priority, offset, token), album => album.GetId(), priority, cancellationToken);

        private static Task<PageLoadResult<TItem>> LoadAsync<TItem>(Func<int, CancellationToken, Task<ResolutionResult<ResultPage<TItem>>>> fetchPage,
            Func<TItem, string> key, Priority priority, CancellationToken cancellationToken)
        {
            // The service's page size is the count its requests ask for; paging is checked against it.
            if (!int.TryParse(Localization.UiStrings.PageSizeValue(), out int pageSize))
            {
                return Task.FromResult(new PageLoadResult<TItem>(Array.Empty<TItem>(), SearchScope.Unavailable, null, 0, 0, new ErrorInfo(OutcomeCodes.ProtocolError), null));
            }
            return PageLoader.LoadPagesAsync(fetchPage, key, pageSize, MaxPages, MaxItems, priority, ProbeStatus.Available, cancellationToken);
        }
    }

    /// <summary>
    /// Restores the selected recycled photos into the chosen album (an existing one, or a new one
    /// by name), behind the delivery gate, and publishes the report of the step under the account's
    /// run.
    /// </summary>
    internal sealed class PhotoRestoreStepRunner : IStepRunner
    {
        private const int PhotosPerRequest = 20;
        private readonly PhotoRequestClient client;
        private readonly ListedPhotos state;
        private readonly IAccountSource deliveryClient;
        private readonly IEnvelopeSender sessionStore;
        private readonly TimeProvider timeProvider;

        internal PhotoRestoreStepRunner(TokenSession account, PhotoRequestClient client, ListedPhotos state, IAccountSource deliveryClient, IEnvelopeSender sessionStore, TimeProvider timeProvider)
        {
            ArgumentNullException.ThrowIfNull(account);
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.state = state ?? throw new ArgumentNullException(nameof(state));
            this.deliveryClient = deliveryClient ?? throw new ArgumentNullException(nameof(deliveryClient));
            this.sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
            this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        }

        public async Task<BatchRequest> RunStep(Section section, CancellationToken cancellationToken)
        {
            FlushKind target = section.Link.Page;
            if (section.Items.Count == 0 || section.Items.Any(pair => !state.WasListed(pair.Key, pair.Value)))
            {
                return Result(ExportResultKind.Two, QzonePhotoRecoveryReasonCode.InvalidInput, target, null);
            }
            ResolutionResult<DeliveryLease2> lease = await deliveryClient.GetAccounts().ConfigureAwait(false);
            if (!lease.IsSuccess || lease.Value == null)
            {
                return Result(ExportResultKind.Two, null, target, null);
            }
            int requested = 0, recovered = 0;
            string? albumId = target == FlushKind.Zero ? section.Link.Title : null;
            string? reason = null;
            try
            {
                if (target == FlushKind.One)
                {
                    ResolutionResult<ResolutionRequest> created = await client.GetAlbumAsync(section.Root, section.Link.Url, cancellationToken).ConfigureAwait(false);
                    albumId = created.IsSuccess ? created.Value?.GetAlbumId() : null;
                }
                if (albumId == null)
                {
                    return Result(ExportResultKind.Two, QzonePhotoRecoveryReasonCode.Unknown, target, null);
                }
                foreach (IGrouping<string, LabelPair> group in section.Items.GroupBy(pair => pair.Value, StringComparer.Ordinal))
                {
                    foreach (LabelPair[] chunk in group.Chunk(PhotosPerRequest))
                    {
                        requested += chunk.Length;
                        ResolutionResult<PhotoRecoveryResult> done = await client.GetPhotosAsync(section.Root, albumId, group.Key, chunk.Select(pair => pair.Key).ToArray(), cancellationToken).ConfigureAwait(false);
                        if (done.IsSuccess && done.Value != null) recovered += done.Value.Recovered;
                        else reason ??= QzonePhotoRecoveryReasonCode.Unknown;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                reason = QzonePhotoRecoveryReasonCode.Cancelled;
            }
            ExportResultKind connection = reason == QzonePhotoRecoveryReasonCode.Cancelled ? ExportResultKind.Three
                : recovered == 0 ? ExportResultKind.Two
                : recovered < requested ? ExportResultKind.One : ExportResultKind.Zero;
            if (recovered > 0)
            {
                await deliveryClient.GetAccountsFor(lease.Value).ConfigureAwait(false);
            }
            BatchRequest result = Result(connection, reason, target, albumId);
            DateTimeOffset now = timeProvider.GetUtcNow();
            ResolutionResult<string> published = await sessionStore.Send(new DocumentVersion(Guid.NewGuid(), section.Root.ServerAccountId, now, now), result, CancellationToken.None).ConfigureAwait(false);
            // A step that ran but left no report completes with a warning.
            return published.IsSuccess || connection != ExportResultKind.Zero ? result : Result(ExportResultKind.Four, published.Error?.Code, target, albumId);
        }

        private static BatchRequest Result(ExportResultKind connection, string? reason, FlushKind target, string? albumId) =>
            new(connection, reason, target, albumId, connection is ExportResultKind.Zero or ExportResultKind.One or ExportResultKind.Four, StageKind.Zero, Array.Empty<PageLayout>(), StepState.Zero, null);
    }
}

namespace Acceptance
{
    /// <summary>
    /// Makes the request writer of one session: each QZone request goes out over HTTP with the
    /// session's cookies, its session-filled parameters taken from the claimed session.
    /// </summary>
    internal sealed class HttpWriterFactory : IWriterFactory
    {
        public IBatchWriter CreateWriter(TokenSession session) => new Writer(session);

        private sealed class Writer : IBatchWriter
        {
            private readonly TokenSession session;

            internal Writer(TokenSession session) => this.session = session ?? throw new ArgumentNullException(nameof(session));

            public async Task<ResolutionResult<HttpOutcome>> Write(Priority priority, QzoneCommandPlan payload, CancellationToken cancellationToken)
            {
                ResolutionResult<ApiSession> claim = session.Claim(priority, false);
                if (!claim.IsSuccess || claim.Value == null)
                {
                    return new ResolutionResult<HttpOutcome>(false, null!, claim.Error ?? new ErrorInfo(OutcomeCodes.SessionExpired));
                }
                using ApiSession api = claim.Value;
                // Kind Zero carries its own value; One is the account, Two the request token, Three
                // the page the request is made from, Four the cookies' hash.
                string Fill(QzoneCommandParameter parameter) => parameter.Kind switch
                {
                    BatchKind.Zero => parameter.Value ?? string.Empty,
                    BatchKind.One => api.AccountId,
                    BatchKind.Two => api.Token,
                    BatchKind.Three => payload.Referer,
                    _ => api.Hash,
                };
                string Encode(IEnumerable<QzoneCommandParameter> parameters) =>
                    string.Join("&", parameters.Select(parameter => Uri.EscapeDataString(parameter.Name) + "=" + Uri.EscapeDataString(Fill(parameter))));
                UriBuilder url = new(payload.Url);
                if (payload.Query.Count > 0) url.Query = Encode(payload.Query);
                using HttpClientHandler handler = new() { CookieContainer = api.Container, UseCookies = true };
                using HttpClient http = new(handler);
                using HttpRequestMessage request = new(payload.Method, url.Uri);
                request.Headers.TryAddWithoutValidation("Origin", payload.Origin);
                request.Headers.Referrer = new Uri(payload.Referer);
                if (payload.Body.Count > 0)
                {
                    request.Content = new StringContent(Encode(payload.Body));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(payload.MediaType ?? "application/x-www-form-urlencoded");
                }
                try
                {
                    using HttpResponseMessage response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    return new ResolutionResult<HttpOutcome>(true, new HttpOutcome(response.StatusCode, body, response.Headers.RetryAfter?.Delta), null);
                }
                catch (HttpRequestException)
                {
                    return new ResolutionResult<HttpOutcome>(false, null!, new ErrorInfo(OutcomeCodes.NetworkError));
                }
            }

            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
