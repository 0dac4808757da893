using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Asks the services again when a connection fell when it was made or a
    /// place said it was not coping that moment - and never asks a place
    /// again once it has answered.
    /// </summary>
    public sealed partial class RetryingWebClient : IWebClient
    {
        /// <summary>
        /// What a place may ask for a pause, and no more than that.
        /// </summary>
        private static readonly TimeSpan MaxServerWait = TimeSpan.FromSeconds(20);

        private readonly IWebClient _inner;
        private readonly Func<TimeSpan, CancellationToken, Task> _wait;

        /// <summary>
        /// How often a request is asked again before the place is spoken of
        /// as being there no longer.
        /// </summary>
        public int Retries { get; set; } = 2;

        /// <summary>
        /// How long the first wait is.
        /// </summary>
        public TimeSpan FirstWait { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// How long a place gets to answer a request whose answer is picture
        /// bytes - a survey, a canopy, a picture to paint from.
        /// </summary>
        public TimeSpan BytesTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public RetryingWebClient(
            IWebClient inner,
            Func<TimeSpan, CancellationToken, Task> wait = null)
        {
            // The wait can be replaced, for example by one that returns at once; otherwise it is
            // Task.Delay, which honours cancellation.
            _inner = inner ?? throw new ArgumentNullException("inner");
            _wait = wait ?? ((delay, cancellation) => Task.Delay(delay, cancellation));
        }

        public Task<string> GetStringAsync(string url, CancellationToken cancellation)
        {
            // Strings and form posts run with no time limit of their own, so a cancellation there
            // is never retried.
            return RunAsync(
                url,
                token => _inner.GetStringAsync(url, token),
                limit: null,
                timeoutsPass: false,
                cancellation: cancellation);
        }

        public Task<string> PostFormAsync(string url, string form, CancellationToken cancellation)
        {
            return RunAsync(
                url,
                token => _inner.PostFormAsync(url, form, token),
                limit: null,
                timeoutsPass: false,
                cancellation: cancellation);
        }

        public Task<byte[]> GetBytesAsync(string url, CancellationToken cancellation)
        {
            return RunAsync(
                url,
                token => _inner.GetBytesAsync(url, token),
                limit: BytesTimeout,
                timeoutsPass: true,
                cancellation: cancellation);
        }

        /// <summary>
        /// Whether an attempt that failed is one worth asking again: the ones
        /// a place was still coping with, and the ones that gave up before
        /// they were answered. <paramref name="timeoutsPass"/> is what an
        /// answer that takes as long as it is allowed counts as.
        /// Cancellation is never one - whoever cancelled was not told yes.
        /// </summary>
        public static bool MayPass(Exception failure, bool timeoutsPass, CancellationToken cancellation)
        {
            var status = failure as WebStatusException;
            if (status != null)
            {
                // 429 always passes, whatever timeoutsPass says.
                if (status.Status == 429)
                {
                    return true;
                }

                // Of the 5xx codes, 504 is retried only when timeouts pass; every other 5xx is
                // retried.
                return status.Status >= 500 && (status.Status != 504 || timeoutsPass);
            }

            if (failure is HttpRequestException || failure is System.IO.IOException)
            {
                // A connection that could not be made, and one that fell as
                // it was made.
                return true;
            }

            if (failure is OperationCanceledException)
            {
                // This separates our own deadline firing from the caller's cancellation: only the
                // first may be retried.
                return timeoutsPass && !cancellation.IsCancellationRequested;
            }

            return false;
        }

        private async Task<T> RunAsync<T>(
            string url,
            Func<CancellationToken, Task<T>> send,
            TimeSpan? limit,
            bool timeoutsPass,
            CancellationToken cancellation)
        {
            int attempt = 0;
            for (;;)
            {
                // This checks before every attempt, so a caller's cancellation stops the loop even
                // after a failure that would be retried.
                cancellation.ThrowIfCancellationRequested();

                CancellationTokenSource deadline = null;
                try
                {
                    CancellationToken token = cancellation;
                    if (limit != null)
                    {
                        // The deadline is linked to the caller's token, so either one cancels the
                        // attempt; a new one is made for each attempt so each gets the whole
                        // limit.
                        deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                        deadline.CancelAfter(limit.Value);
                        token = deadline.Token;
                    }

                    return await send(token).ConfigureAwait(false);
                }
                catch (Exception failure) when (MayPass(failure, timeoutsPass, cancellation))
                {
                    // With Retries = 2 a request is sent at most three times.
                    if (attempt >= Retries)
                    {
                        // When the last attempt ran out of time, the cancellation is reported as
                        // an HttpRequestException that names the host and the limit.
                        if (failure is OperationCanceledException && limit != null)
                        {
                            throw new HttpRequestException(HostOf(url) + " did not answer within " +
                                limit.Value.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds", failure);
                        }

                        throw;
                    }

                    GolfLog.Info("Courses", "Asking " + HostOf(url) + " again (" + failure.Message.TrimEnd('.', ' ') + ").");
                    // The wait observes the caller's token, so cancelling during a pause ends the
                    // retries at once.
                    await _wait(WaitBefore(attempt + 1, url, failure), cancellation).ConfigureAwait(false);
                }
                finally
                {
                    if (deadline != null)
                    {
                        deadline.Dispose();
                    }
                }

                // Reached only after a failure that was retried; a success returns and any other
                // failure throws.
                attempt++;
            }
        }

        public static string HostOf(string url)
        {
            Uri uri;
            // Unparsable or null URLs are named generically so that log and error text can still
            // be built.
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) ? uri.Host : "The server";
        }

        /// <summary>
        /// A code for a line of text that is the same from run to run.
        /// </summary>
        private static int StableHash(string text)
        {
            // string.GetHashCode may differ from run to run, so this fixed 23/31 hash is used
            // where the same text must give the same code.
            int hash = 23;
            string characters = text ?? string.Empty;
            for (int i = 0; i < characters.Length; i++)
            {
                hash = hash * 31 + characters[i];
            }

            // The mask clears the sign bit of an overflowed hash, so the code is never negative.
            return hash & int.MaxValue;
        }
    }
}
