/*
 * Runs a caller-supplied loader on a thread-pool task for each report query, where starting a new
 * load cancels the previous one and advances a generation counter. When a load ends, its
 * generation is compared with the current one. A load from an older generation returns Superseded,
 * or Cancelled if Cancel invalidated it, and leaves IsLoading, LastQuery, LastResult and
 * StateChanged untouched. Only the current generation updates that state and raises StateChanged.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportLoadController<TResult> : IReportLoadController, IDisposable
    {
        private readonly Func<ReportQuery, CancellationToken, TResult> _loader;
        private CancellationTokenSource _cts;
        private int _generation;
        private bool _disposed;

        // A user Cancel records the in-flight generation, so its invalidated
        // load reports Cancelled instead of Superseded.
        private int _cancelledGeneration = -1;

        public string BusyMessage { get; set; } = Messages.MessageTexts.aLD();

        public ReportLoadController(Func<ReportQuery, CancellationToken, TResult> loader)
        {
            _loader = loader ?? throw new ArgumentNullException(Localization2.UiStrings.fZD());
        }

        public event Action<ReportLoadStatus> StateChanged;

        public bool IsLoading { get; private set; }
        public int Generation { get { return _generation; } }
        public ReportQuery LastQuery { get; private set; }
        public TResult LastResult { get; private set; }

        public async Task<ReportLoadOutcome<TResult>> LoadAsync(ReportQuery query)
        {
            if (query == null) throw new ArgumentNullException(Localization2.UiStrings.LjE());
            // A disposed controller returns Cancelled at once, without raising StateChanged or
            // advancing the generation.
            if (_disposed)
            {
                return new ReportLoadOutcome<TResult>(
                    ReportLoadStatus.Cancelled, query, default(TResult), null, TimeSpan.Zero, _generation);
            }

            // Cancelling the previous source first makes an older load's token fire, and the
            // increment below then marks that load as stale.
            CancelCurrent();
            var cts = new CancellationTokenSource();
            _cts = cts;
            // For example, the first load gets 1 and a second load raises the counter to 2, so
            // when the first load finishes, 1 != 2 sends it to StaleOutcome.
            int generation = ++_generation;
            var stopwatch = Stopwatch.StartNew();
            IsLoading = true;
            OnStateChanged(ReportLoadStatus.Started);

            try
            {
                var token = cts.Token;
                // Passing the token to Task.Run cancels the task without running the delegate if
                // cancellation comes first. The check after the loader catches a cancellation that
                // the loader did not itself throw on.
                TResult result = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    TResult value = _loader(query, token);
                    token.ThrowIfCancellationRequested();
                    return value;
                }, token);

                // A stale load does not reset IsLoading, because the newer load or Cancel now owns
                // that flag.
                if (generation != _generation || _disposed)
                {
                    return StaleOutcome(query, stopwatch, generation);
                }

                LastQuery = query;
                LastResult = result;
                IsLoading = false;
                OnStateChanged(ReportLoadStatus.Completed);
                return new ReportLoadOutcome<TResult>(
                    ReportLoadStatus.Completed, query, result, null, stopwatch.Elapsed, generation);
            }
            catch (OperationCanceledException)
            {
                if (generation != _generation || _disposed)
                {
                    return StaleOutcome(query, stopwatch, generation);
                }
                IsLoading = false;
                OnStateChanged(ReportLoadStatus.Cancelled);
                return new ReportLoadOutcome<TResult>(
                    ReportLoadStatus.Cancelled, query, default(TResult), null, stopwatch.Elapsed, generation);
            }
            catch (Exception ex)
            {
                // Awaiting rethrows the loader's own exception, and UnwrapAggregate strips any
                // remaining single-inner AggregateException or TargetInvocationException wrappers.
                if (generation != _generation || _disposed)
                {
                    return StaleOutcome(query, stopwatch, generation);
                }
                IsLoading = false;
                OnStateChanged(ReportLoadStatus.Failed);
                return new ReportLoadOutcome<TResult>(
                    ReportLoadStatus.Failed, query, default(TResult),
                    UnwrapAggregate(ex), stopwatch.Elapsed, generation);
            }
            finally
            {
                // _cts is cleared only if it is still this call's source, since a newer load may
                // already have replaced it. This call created the source, so it always disposes
                // it.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when no load is running. StateChanged(Cancelled) is raised immediately
        /// rather than when the task ends.
        /// </summary>
        public void Cancel()
        {
            if (!IsLoading) return;
            // Example: with generation 3 in flight, _cancelledGeneration becomes 3 and _generation
            // becomes 4. When the load returns, 3 != 4 and 3 == _cancelledGeneration, so it
            // reports Cancelled.
            _cancelledGeneration = _generation;
            _generation++;
            CancelCurrent();
            IsLoading = false;
            OnStateChanged(ReportLoadStatus.Cancelled);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Cancel runs before _disposed is set and before the handlers are cleared, so
            // subscribers still receive the final Cancelled event.
            Cancel();
            _disposed = true;
            StateChanged = null;
        }

        private ReportLoadOutcome<TResult> StaleOutcome(ReportQuery query, Stopwatch stopwatch, int generation)
        {
            return new ReportLoadOutcome<TResult>(
                generation == _cancelledGeneration ? ReportLoadStatus.Cancelled : ReportLoadStatus.Superseded,
                query, default(TResult), null, stopwatch.Elapsed, generation);
        }

        private void CancelCurrent()
        {
            CancellationTokenSource current = _cts;
            if (current == null) return;
            try
            {
                current.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The task may complete between the read and cancellation.
            }
        }

        private void OnStateChanged(ReportLoadStatus status)
        {
            StateChanged?.Invoke(status);
        }

        /// <summary>
        /// Repeats until neither wrapper applies. An AggregateException with several inner
        /// exceptions is returned as it is.
        /// </summary>
        private static Exception UnwrapAggregate(Exception ex)
        {
            Exception current = ex;
            while (true)
            {
                if (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    current = aggregate.InnerExceptions[0];
                }
                else if (current is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
                {
                    current = tie.InnerException;
                }
                else
                {
                    break;
                }
            }
            return current;
        }
    }
}
