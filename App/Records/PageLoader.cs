/*
 * Reads a paged source offset by offset, checks that the source answers consistently, and gathers
 * de-duplicated items into a `PageLoadResult` whose `SearchScope` says how far the scan got.
 * `LoadPagesAsync` drives a series of probes: offset 0 twice, offset 1, the offset right after the
 * first page, and then sequential pages until an empty page ends the scan. Every probe goes
 * through one `PageCollector`, which holds the shared offset, fetch count, limits and seen-key set
 * and turns each stopping point into a result. A probe that fails maps to Failed, an inconsistent
 * answer maps to Rejected, and a hit fetch or item limit maps to Unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acceptance;

namespace App.Records
{
    /// <summary>
    /// Stateless; all per-call state lives in the `PageCollector` created by each `LoadPagesAsync`
    /// call.
    /// </summary>
    internal sealed class PageLoader
    {
        /// <summary>
        /// `fetchPage` receives an item offset and must return at most `pageSize` scanned entries
        /// from that position. A full run needs at least five fetches (0, 0, 1, anchor, then the
        /// empty page), so a `maxPages` below that ends in Unavailable.
        /// </summary>
        internal static async Task<PageLoadResult<T>> LoadPagesAsync<T>(
            Func<int, CancellationToken, Task<ResolutionResult<ResultPage<T>>>> fetchPage,
            Func<T, string> keySelector,
            int pageSize,
            int maxPages,
            int maxItems,
            Priority requestContext,
            ProbeStatus policy,
            CancellationToken cancellation)
        {
            // The collector is filled field by field, so every field must be set before the first
            // `FetchAsync` or `Accept` call.
            PageCollector<T> collector = new PageCollector<T>();
            collector.Cancellation = cancellation;
            collector.MaxPages = maxPages;
            collector.MaxItems = maxItems;
            collector.FetchPage = fetchPage;
            collector.PageSize = pageSize;
            collector.KeySelector = keySelector;
            collector.Collected = new List<T>();
            // Keys are compared ordinally throughout, so keys that differ only in case or culture
            // count as distinct items.
            collector.SeenKeys = new HashSet<string>(StringComparer.Ordinal);
            collector.Offset = 0;
            collector.FetchCount = 0;
            // Invalid limits or missing delegates fail before any fetch, with `FetchCount` 0 and
            // nothing collected.
            if (collector.PageSize <= 0 || collector.MaxPages <= 0 || collector.MaxItems <= 0 || collector.FetchPage == null || collector.KeySelector == null)
            {
                return collector.Fail(new ErrorInfo("sns_recovery_request_invalid"));
            }

            // Offset 0 is fetched twice; a source that returns a different first page on the
            // second call is treated as unstable.
            PageResult<T> first = await collector.FetchAsync(0).ConfigureAwait(false);
            if (first.IsEndOfStream)
            {
                return collector.Abort();
            }
            if (first.Failure != null)
            {
                return collector.Fail(first.Failure);
            }
            ResultPage<T> firstPage = first.Page;
            string[] firstKeys;
            if (!collector.TryGetKeys(firstPage, out firstKeys))
            {
                return collector.Fail(new ErrorInfo("sns_recovery_failed"));
            }

            PageResult<T> repeat = await collector.FetchAsync(0).ConfigureAwait(false);
            if (repeat.IsEndOfStream)
            {
                return collector.Abort();
            }
            if (repeat.Failure != null)
            {
                return collector.Fail(repeat.Failure);
            }
            ResultPage<T> repeatPage = repeat.Page;
            string[] repeatKeys;
            if (!collector.TryGetKeys(repeatPage, out repeatKeys))
            {
                return collector.Fail(new ErrorInfo("sns_recovery_failed"));
            }
            // Both scanned counts and the ordered key lists must match. Any difference, including
            // a reorder, rejects the run.
            if (firstPage.GetScannedCount() != repeatPage.GetScannedCount() || !Enumerable.SequenceEqual(firstKeys, repeatKeys, StringComparer.Ordinal))
            {
                return collector.Finish();
            }
            // Both reads agree there is nothing at offset 0. The request then ends as Empty, with
            // no items accepted.
            if (firstPage.GetScannedCount() == 0)
            {
                return collector.Build(SearchScope.Empty, null, null, new ScanTrace("continuationGuard", requestContext.SiteAccountId, policy, false, false, true, repeatPage.GetCursor()));
            }
            // Only the first read is accepted. The repeat read serves only as a check, so it does
            // not advance `Offset`.
            if (collector.Accept(firstPage, firstKeys) == AcceptResult.Full)
            {
                return collector.Abort();
            }

            // A short first page should be the whole source. One more fetch just past it must come
            // back empty to confirm that.
            if (firstPage.GetScannedCount() < collector.PageSize)
            {
                int tailOffset;
                // Start is 0 and the count is already validated as non-negative, so this cannot
                // overflow in practice; the check mirrors the later offset steps.
                if (!TryAdd(0, firstPage.GetScannedCount(), out tailOffset))
                {
                    return collector.Abort();
                }
                PageResult<T> tail = await collector.FetchAsync(tailOffset).ConfigureAwait(false);
                if (tail.IsEndOfStream)
                {
                    return collector.Abort();
                }
                if (tail.Failure != null)
                {
                    return collector.Fail(tail.Failure);
                }
                // A non-empty page after a short one means the source kept data past a short page,
                // so the run is rejected instead of marked Complete.
                return IsEmptyPage(tail.Page)
                    ? collector.Build(SearchScope.Complete, null, null, new ScanTrace("continuationGuard", requestContext.SiteAccountId, policy, false, false, true, tail.Page.GetCursor()))
                    : collector.Finish();
            }

            // The scanned count equals `PageSize`, but fewer keys means the page dropped entries.
            // The shift check below needs one key per scanned slot.
            if (firstKeys.Length != collector.PageSize)
            {
                return collector.Finish();
            }

            // Offset 1 must return the first page moved by one. For example, with `PageSize` 3,
            // first keys [a,b,c] need shifted keys [b,c,x], and x is the first item past the first
            // page.
            PageResult<T> shifted = await collector.FetchAsync(1).ConfigureAwait(false);
            if (shifted.IsEndOfStream)
            {
                return collector.Abort();
            }
            if (shifted.Failure != null)
            {
                return collector.Fail(shifted.Failure);
            }
            ResultPage<T> shiftedPage = shifted.Page;
            string[] shiftedKeys;
            if (!collector.TryGetKeys(shiftedPage, out shiftedKeys))
            {
                return collector.Fail(new ErrorInfo("sns_recovery_failed"));
            }
            if (shiftedPage.GetScannedCount() != collector.PageSize || shiftedKeys.Length != collector.PageSize)
            {
                return collector.Finish();
            }
            // Compares shifted[i] with first[i+1] for i from 0 to `PageSize`-2. The last shifted
            // key is left out and checked against the next page instead.
            for (int index = 0; index < collector.PageSize - 1; index++)
            {
                if (!StringComparer.Ordinal.Equals(shiftedKeys[index], firstKeys[index + 1]))
                {
                    return collector.Finish();
                }
            }

            // `anchor` equals `PageSize` here, because the first page was full and key-complete.
            int anchor = firstPage.GetScannedCount();
            PageResult<T> next = await collector.FetchAsync(anchor).ConfigureAwait(false);
            if (next.IsEndOfStream)
            {
                return collector.Abort();
            }
            if (next.Failure != null)
            {
                return collector.Fail(next.Failure);
            }
            ResultPage<T> nextPage = next.Page;
            string[] nextKeys;
            if (!collector.TryGetKeys(nextPage, out nextKeys))
            {
                return collector.Fail(new ErrorInfo("sns_recovery_failed"));
            }
            // The page at `anchor` must begin with the key that the shifted page showed at that
            // position. In the earlier example it must start with x. Its other keys must not
            // repeat keys from the probe pages.
            if (nextKeys.Length == 0
                || !StringComparer.Ordinal.Equals(nextKeys[0], shiftedKeys[shiftedKeys.Length - 1])
                || ContainsForeignRepeat(nextKeys, firstKeys, shiftedKeys))
            {
                return collector.Finish();
            }

            // The tag is attached only to a Verified result; it is created here but used after the
            // loop ends.
            RequestTag tag = new RequestTag("continuationGuard", requestContext.SiteAccountId, policy, ProviderKind.Default);
            // Advances `collector.Offset` by the page's scanned count. That keeps `Offset` equal
            // to the local `offset` computed next.
            AcceptResult accepted = collector.Accept(nextPage, nextKeys);
            if (accepted == AcceptResult.Full)
            {
                return collector.Abort();
            }
            // A full page that adds no new keys means the source is replaying data the loader has
            // already seen. The run stops as Partial, with the items gathered so far.
            if (nextPage.GetScannedCount() == collector.PageSize && accepted == AcceptResult.Unchanged)
            {
                return collector.Build(SearchScope.Partial, new ErrorInfo("sns_recovery_reached_without_full_scan"), null, null);
            }
            int offset;
            // The fetch position moves by the scanned count, not the item count, so skipped or
            // duplicate entries still consume offsets.
            if (!TryAdd(anchor, nextPage.GetScannedCount(), out offset))
            {
                return collector.Abort();
            }
            // A short page is allowed only as the last non-empty page; the loop then expects an
            // empty page right after it.
            bool shortPage = nextPage.GetScannedCount() < collector.PageSize;

            while (true)
            {
                PageResult<T> current = await collector.FetchAsync(offset).ConfigureAwait(false);
                if (current.IsEndOfStream)
                {
                    return collector.Abort();
                }
                if (current.Failure != null)
                {
                    return collector.Fail(current.Failure);
                }
                ResultPage<T> currentPage = current.Page;
                // An empty page is the only normal way out of the loop, and it is checked before
                // the short-page rule so that a short page can be followed by its terminating
                // empty page.
                if (IsEmptyPage(currentPage))
                {
                    return collector.Build(SearchScope.Verified, null, tag, new ScanTrace("continuationGuard", requestContext.SiteAccountId, policy, true, true, true, currentPage.GetCursor()));
                }
                // The previous page was short, yet this one has data, so the source is rejected
                // and this page is not accepted.
                if (shortPage)
                {
                    return collector.Finish();
                }
                string[] currentKeys;
                if (!collector.TryGetKeys(currentPage, out currentKeys))
                {
                    return collector.Fail(new ErrorInfo("sns_recovery_failed"));
                }
                // Each loop page can end the run here. Full or overflow gives Unavailable, and a
                // full but unchanged page gives Partial.
                AcceptResult currentAccepted = collector.Accept(currentPage, currentKeys);
                if (currentAccepted == AcceptResult.Full)
                {
                    return collector.Abort();
                }
                if (currentPage.GetScannedCount() == collector.PageSize && currentAccepted == AcceptResult.Unchanged)
                {
                    return collector.Build(SearchScope.Partial, new ErrorInfo("sns_recovery_reached_without_full_scan"), null, null);
                }
                // On overflow the out value is 0, but the method returns immediately, so that
                // value is never fetched.
                if (!TryAdd(offset, currentPage.GetScannedCount(), out offset))
                {
                    return collector.Abort();
                }
                shortPage = currentPage.GetScannedCount() < collector.PageSize;
            }
        }

        /// <summary>
        /// `FetchAsync` guarantees that a zero scanned count goes with zero items, so both tests
        /// agree for validated pages.
        /// </summary>
        private static bool IsEmptyPage<T>(ResultPage<T> page)
        {
            return page.GetScannedCount() == 0 && page.GetItems().Count == 0;
        }

        /// <summary>
        /// Returns false when `start + count` exceeds `int.MaxValue`. The `sum &gt;= start` test
        /// also rejects a negative count.
        /// </summary>
        private static bool TryAdd(int start, int count, out int sum)
        {
            try
            {
                sum = checked(start + count);
                return sum >= start;
            }
            catch (OverflowException)
            {
                sum = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns true when any key after index 0 differs from `keys[0]` and also appears in
        /// either probe page. Keys equal to `keys[0]` are skipped. For example, next keys [x,b,y]
        /// with first [a,b,c] return true, because b repeats.
        /// </summary>
        private static bool ContainsForeignRepeat(IReadOnlyList<string> keys, IReadOnlyList<string> firstKeys, IReadOnlyList<string> shiftedKeys)
        {
            for (int index = 1; index < keys.Count; index++)
            {
                string key = keys[index];
                if (!StringComparer.Ordinal.Equals(key, keys[0]))
                {
                    if (firstKeys.Contains(key, StringComparer.Ordinal) || shiftedKeys.Contains(key, StringComparer.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exactly one of three states: a validated page, a failure with a non-null error, or end
        /// of stream (a fetch or item limit reached).
        /// </summary>
        private sealed record PageResult<T0>(ResultPage<T0> Page, ErrorInfo Failure, bool IsEndOfStream)
        {
            internal static PageResult<T0> FromPage(ResultPage<T0> page)
            {
                return new PageResult<T0>(page, null, false);
            }

            internal static PageResult<T0> FromFailure(ErrorInfo failure)
            {
                // A null failure, such as from a response without an error, becomes the generic
                // failed code.
                return new PageResult<T0>(null, failure ?? new ErrorInfo("sns_recovery_failed"), false);
            }

            internal static PageResult<T0> EndOfStream()
            {
                return new PageResult<T0>(null, null, true);
            }
        }

        /// <summary>
        /// Holds the running state of one load, shared by every probe and page of that call.
        /// </summary>
        private sealed class PageCollector<T0>
        {
            /// <summary>
            /// Accepted items in first-seen order; `Build` copies this list into each result.
            /// </summary>
            public List<T0> Collected;

            /// <summary>
            /// Sum of scanned counts of accepted pages only; probe pages that are not accepted do
            /// not add to it.
            /// </summary>
            public int Offset;

            /// <summary>
            /// Counts every fetch attempt, including failed ones, and is checked against
            /// `MaxPages`.
            /// </summary>
            public int FetchCount;

            public CancellationToken Cancellation;

            public int MaxPages;

            public int MaxItems;

            public Func<int, CancellationToken, Task<ResolutionResult<ResultPage<T0>>>> FetchPage;

            public int PageSize;

            public Func<T0, string> KeySelector;

            /// <summary>
            /// Ordinal set of every accepted key, used across pages to drop repeats.
            /// </summary>
            public HashSet<string> SeenKeys;

            /// <summary>
            /// Snapshots the collected items, so later changes to the collector do not alter a
            /// returned result.
            /// </summary>
            internal PageLoadResult<T0> Build(SearchScope scope, ErrorInfo failure = null, RequestTag tag = null, ScanTrace trace = null)
            {
                return new PageLoadResult<T0>(this.Collected.ToArray(), scope, tag, this.Offset, this.FetchCount, failure, trace);
            }

            internal PageLoadResult<T0> Fail(ErrorInfo failure)
            {
                return this.Build(SearchScope.Failed, failure ?? new ErrorInfo("sns_recovery_failed"), null, null);
            }

            internal PageLoadResult<T0> Finish()
            {
                return this.Build(SearchScope.Rejected, new ErrorInfo("sns_recovery_result_denied"), null, null);
            }

            internal PageLoadResult<T0> Abort()
            {
                return this.Build(SearchScope.Unavailable, new ErrorInfo("sns_recovery_source_unavailable"), null, null);
            }

            /// <summary>
            /// Cancellation is checked before the call, after the response, and after copying. A
            /// cancel at any point becomes a canceled failure instead of an exception.
            /// </summary>
            internal async Task<PageResult<T0>> FetchAsync(int offset)
            {
                if (this.Cancellation.IsCancellationRequested)
                {
                    return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_canceled"));
                }
                // Reaching either limit returns end of stream without calling the source, and
                // callers turn that into Unavailable.
                if (this.FetchCount >= this.MaxPages)
                {
                    return PageResult<T0>.EndOfStream();
                }
                if (this.Collected.Count >= this.MaxItems)
                {
                    return PageResult<T0>.EndOfStream();
                }
                // Counted before the await, so an attempt that throws still uses up one of the
                // `MaxPages` slots.
                this.FetchCount++;
                try
                {
                    ResolutionResult<ResultPage<T0>> response = await this.FetchPage(offset, this.Cancellation).ConfigureAwait(false);
                    if (response == null || !response.IsSuccess)
                    {
                        return PageResult<T0>.FromFailure(response?.Error);
                    }
                    if (this.Cancellation.IsCancellationRequested)
                    {
                        return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_canceled"));
                    }
                    ResultPage<T0> page = response.Value;
                    if (page?.GetItems() == null)
                    {
                        return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_failed"));
                    }
                    try
                    {
                        int count = page.GetItems().Count;
                        // Rejects pages that break the contract: the scanned count must be in
                        // 0..`PageSize`, items must not exceed it, and zero scanned must go with
                        // zero items.
                        if (page.GetScannedCount() < 0 || page.GetScannedCount() > this.PageSize || count < 0 || count > page.GetScannedCount() || (page.GetScannedCount() == 0) != (count == 0))
                        {
                            return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_failed"));
                        }
                        // Items are copied into a fresh array and a new `ResultPage`, so later key
                        // and accept steps read this copy rather than the source's page.
                        T0[] items = new T0[count];
                        for (int index = 0; index < count; index++)
                        {
                            items[index] = page.GetItems()[index];
                        }
                        if (this.Cancellation.IsCancellationRequested)
                        {
                            return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_canceled"));
                        }
                        return PageResult<T0>.FromPage(new ResultPage<T0>(items, page.GetScannedCount(), page.GetCursor()));
                    }
                    catch (OperationCanceledException) when (this.Cancellation.IsCancellationRequested)
                    {
                        return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_canceled"));
                    }
                    catch
                    {
                        return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_failed"));
                    }
                }
                catch (OperationCanceledException) when (this.Cancellation.IsCancellationRequested)
                {
                    return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_canceled"));
                }
                catch
                {
                    return PageResult<T0>.FromFailure(new ErrorInfo("sns_recovery_source_unavailable"));
                }
            }

            /// <summary>
            /// Maps each item to its key by position, so `keys[i]` belongs to item i. On failure
            /// the out array is empty.
            /// </summary>
            internal bool TryGetKeys(ResultPage<T0> page, out string[] keys)
            {
                keys = new string[page.GetItems().Count];
                try
                {
                    for (int index = 0; index < page.GetItems().Count; index++)
                    {
                        string key = this.KeySelector(page.GetItems()[index]);
                        // A null or empty key makes the whole page unusable, not just that item.
                        if (string.IsNullOrEmpty(key))
                        {
                            keys = Array.Empty<string>();
                            return false;
                        }
                        keys[index] = key;
                    }
                    return true;
                }
                catch
                {
                    keys = Array.Empty<string>();
                    return false;
                }
            }

            /// <summary>
            /// Returns Full either when the offset sum overflows or when a new key arrives with
            /// `MaxItems` already collected. Items added earlier in the same page stay collected.
            /// </summary>
            internal AcceptResult Accept(ResultPage<T0> page, string[] keys)
            {
                try
                {
                    // The offset advances before any item is added, even if the page later turns
                    // out to be Full.
                    this.Offset = checked(this.Offset + page.GetScannedCount());
                }
                catch (OverflowException)
                {
                    return AcceptResult.Full;
                }
                int added = 0;
                // Keys seen earlier, including duplicates within this same page, are skipped, so
                // only the first item for each key is kept.
                for (int i = 0; i < keys.Length; i++)
                {
                    if (!this.SeenKeys.Contains(keys[i]))
                    {
                        if (this.Collected.Count >= this.MaxItems)
                        {
                            return AcceptResult.Full;
                        }
                        this.SeenKeys.Add(keys[i]);
                        this.Collected.Add(page.GetItems()[i]);
                        added++;
                    }
                }
                if (added != 0)
                {
                    return AcceptResult.Added;
                }
                return AcceptResult.Unchanged;
            }
        }

        /// <summary>
        /// Outcome of `Accept`: Added if it kept at least one new item, Unchanged if every key was
        /// already seen, and Full if the `MaxItems` limit or offset overflow stopped it.
        /// </summary>
        private enum AcceptResult
        {
            Added,
            Unchanged,
            Full
        }
    }
}
