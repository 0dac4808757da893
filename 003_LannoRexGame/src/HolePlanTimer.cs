/*
 * Records a planning run as named steps, each timed from the previous Step call or, for the first,
 * from construction, with an optional count, and Describe joins them into one report line.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LannoRex.Game
{
    public sealed class HolePlanTimer
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly List<KeyValuePair<string, double>> _steps = new List<KeyValuePair<string, double>>();
        private readonly List<int> _counts = new List<int>();
        /// <summary>
        /// Elapsed time at the last Step, which is also the sum of all recorded steps.
        /// </summary>
        private double _last;

        public IReadOnlyList<KeyValuePair<string, double>> Steps { get { return _steps; } }
        public double ElapsedMilliseconds { get { return _watch.Elapsed.TotalMilliseconds; } }
        /// <summary>
        /// This can trail ElapsedMilliseconds by the time since the last Step.
        /// </summary>
        public double StepsMilliseconds { get { return _last; } }

        public void Step(string name, int count = -1)
        {
            var now = ElapsedMilliseconds;
            _steps.Add(new KeyValuePair<string, double>(name, now - _last));
            _counts.Add(count);
            _last = now;
        }

        public string Describe()
        {
            var description = new StringBuilder();
            for (var i = 0; i < _steps.Count; i++)
            {
                if (i > 0) description.Append(", ");
                description.Append(_steps[i].Key).Append(' ').Append(Milliseconds(_steps[i].Value));
                // The default count of -1 leaves the bracket out, so a step reads e.g. "Paths 12"
                // or "Paths 12 (1,234)".
                if (_counts[i] >= 0) description.Append(" (").Append(_counts[i].ToString("N0", CultureInfo.InvariantCulture)).Append(')');
            }
            return description.ToString();
        }

        public static string Milliseconds(double milliseconds)
        {
            // Rounds to whole milliseconds with invariant group separators, so 1234.6 gives
            // "1,235".
            return System.Math.Round(milliseconds).ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
