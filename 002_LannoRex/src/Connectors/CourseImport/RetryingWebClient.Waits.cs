using System;

namespace LannoRex.Connectors.CourseImport
{
    public sealed partial class RetryingWebClient
    {
        /// <summary>
        /// How long to pause before asking again: what the place asked for, up to
        /// <see cref="MaxServerWait"/>; otherwise <see cref="FirstWait"/> doubled for each attempt,
        /// plus up to a quarter more that is the same for the same address and attempt.
        /// </summary>
        private TimeSpan WaitBefore(int attempt, string url, Exception failure)
        {
            var refused = failure as WebStatusException;
            if (refused != null && refused.RetryAfter.HasValue)
            {
                return refused.RetryAfter.Value < MaxServerWait ? refused.RetryAfter.Value : MaxServerWait;
            }

            double wait = FirstWait.TotalMilliseconds * Math.Pow(2, Math.Max(0, attempt - 1));
            double spread = (StableHash(url + "#" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)) % 1000) / 4000.0;
            return TimeSpan.FromMilliseconds(wait * (1 + spread));
        }
    }
}
