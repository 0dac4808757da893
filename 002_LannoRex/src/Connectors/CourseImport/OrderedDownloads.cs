using System;
using System.Threading;
using System.Threading.Tasks;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Runs a batch of downloads a few at a time but hands the results over one at a time,
    /// always in the order they were listed. There is never more than the allotted number in
    /// flight; once the taker declines a result, whatever is still running is cancelled and
    /// awaited.
    /// </summary>
    public static class OrderedDownloads
    {
        /// <summary>
        /// Failed fetches never throw here: each arrives at take as an outcome carrying its error.
        /// Only the caller's own cancellation is rethrown.
        /// </summary>
        public static async Task RunAsync<T>(
            int count,
            int atOnce,
            Func<int, CancellationToken, Task<T>> fetch,
            Func<int, DownloadOutcome<T>, bool> take,
            CancellationToken cancellation)
        {
            if (fetch == null) throw new ArgumentNullException("fetch");
            if (take == null) throw new ArgumentNullException("take");
            if (count <= 0) return;
            atOnce = Math.Max(1, atOnce);

            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                var running = new Task<DownloadOutcome<T>>[count];
                int started = 0;
                try
                {
                    for (int next = 0; next < count; next++)
                    {
                        // Keeps the window at most atOnce wide. For example, with atOnce 3, items
                        // 0 to 2 are running while result 0 is awaited, and item 3 starts only
                        // once result 0 has been taken.
                        while (started < count && started < next + atOnce)
                        {
                            running[started] = Capture(started, fetch, stop.Token);
                            started++;
                        }

                        var outcome = await running[next].ConfigureAwait(false);
                        // Cleared so the finally block does not await a result that was already
                        // taken.
                        running[next] = null;
                        // A cancelled fetch becomes an exception only when the caller's token
                        // fired; otherwise it goes to take like any other failure.
                        if (outcome.Error is OperationCanceledException)
                            cancellation.ThrowIfCancellationRequested();
                        if (!take(next, outcome)) break;
                    }
                }
                finally
                {
                    // Cancels before awaiting, so leftover fetches are asked to stop. Awaiting
                    // them cannot throw, because Capture catches everything.
                    stop.Cancel();
                    for (int i = 0; i < started; i++)
                        if (running[i] != null) await running[i].ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Turns every exception into an outcome, so the returned task never faults.
        /// </summary>
        private static async Task<DownloadOutcome<T>> Capture<T>(
            int index,
            Func<int, CancellationToken, Task<T>> fetch,
            CancellationToken token)
        {
            try
            {
                var value = await fetch(index, token).ConfigureAwait(false);
                return new DownloadOutcome<T>(value, null);
            }
            catch (Exception ex)
            {
                return new DownloadOutcome<T>(default(T), ex);
            }
        }
    }
}
