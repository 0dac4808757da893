using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The key moments of a swing as fractions of its length, in the performer
    /// clips' own timebase: 0 is the first frame, 1 the last. Ordered the way a
    /// swing happens.
    /// </summary>
    [System.Serializable]
    public struct SwingKeyTimes
    {
        [Tooltip("Standing over the ball, just before the club starts back.")]
        public float address;
        [Tooltip("Top of the backswing: the club changes direction.")]
        public float top;
        [Tooltip("The club meets the ball.")]
        public float impact;
        [Tooltip("The follow-through has come to rest (or the clip ends).")]
        public float finish;

        public bool IsValid => impact > top && top >= address && finish >= impact;
    }

    /// <summary>
    /// Finds the key moments of a swing from the motion itself, so a clip
    /// needs no tagging: the top is where the hands slow to a stop before
    /// coming down, and the impact is where they reach their top speed.
    /// </summary>
    public static class SwingTiming
    {
        /// <param name="times">Sample times in seconds, across a whole clip.</param>
        /// <param name="path">Hand positions in the ball frame, one per sample.</param>
        public static SwingKeyTimes Detect(float[] times, Vector3[] path)
        {
            var keys = new SwingKeyTimes();
            // Fewer than 5 samples gives all-zero keys, which fail IsValid, since impact is not
            // greater than top.
            int n = times != null && path != null ? Mathf.Min(times.Length, path.Length) : 0;
            if (n < 5) return keys;

            // Speed of the hands along the path.
            var speed = new float[n];
            for (int i = 0; i < n; ++i)
            {
                // Central difference, falling back to a one-sided step at either end of the clip.
                int a = Mathf.Max(0, i - 1), b = Mathf.Min(n - 1, i + 1);
                float dt = times[b] - times[a];
                speed[i] = dt > 1e-6f ? (path[b] - path[a]).magnitude / dt : 0f;
            }

            // Smooth it: the read from an estimated pose is noisy, and the
            // impact must not be a single dropped frame.
            var smooth = new float[n];
            for (int i = 0; i < n; ++i)
            {
                float sum = 0f; int count = 0;
                for (int k = -2; k <= 2; ++k)
                {
                    int j = i + k;
                    if (j < 0 || j >= n) continue;
                    sum += speed[j]; count++;
                }
                // A 5-sample moving average; at the ends fewer samples are averaged, so count is
                // never 0.
                smooth[i] = sum / count;
            }

            // Impact is the first moment the hands reach their top speed.
            int apex = 0;
            for (int i = 1; i < n; ++i) if (smooth[i] > smooth[apex]) apex = i;
            float peak = smooth[apex];
            // A flat clip, or a peak in the first two samples, leaves no room for a backswing; the
            // keys are returned as zeros.
            if (peak < 1e-4f || apex < 2) return keys;

            // The top is the slowest point before impact, searching back until
            // the speed climbs well above it again.
            int topIndex = apex;
            for (int i = apex - 1; i >= 0; --i)
            {
                if (smooth[i] <= smooth[topIndex]) topIndex = i;
                else if (smooth[i] > smooth[topIndex] + 0.12f * peak) break;
            }

            // Address is where the backswing really starts: going back from
            // the top, past the backswing's motion, to where the hands are
            // still again.
            float still = 0.06f * peak;
            int address = 0;
            bool inMotion = false;
            for (int i = topIndex - 1; i >= 0; --i)
            {
                if (!inMotion)
                {
                    // Hysteresis: the hands count as moving above 12 percent of the peak and as
                    // still below 6 percent, so a hover near the threshold does not decide
                    // address.
                    if (smooth[i] > still * 2f) inMotion = true;
                }
                else if (smooth[i] <= still)
                {
                    address = i;
                    break;
                }
            }

            // The finish is where the hands come to rest.
            int finish = n - 1;
            for (int i = apex + 1; i < n; ++i)
            {
                if (smooth[i] <= still * 1.5f) { finish = i; break; }
            }

            keys.address = times[address];
            keys.top = times[topIndex];
            keys.impact = times[apex];
            keys.finish = times[finish];
            return keys;
        }

        /// <summary>
        /// How far through the trail hand's own cycle the swing has come at a
        /// given time, as a 0-1 weight.
        ///
        /// The weight is 0 up to address, rises to 1 at the top, falls back to
        /// 0 through the downswing, and stays 0 from impact on.
        /// </summary>
        public static float TrailHandWeight(SwingKeyTimes keys, float time)
        {
            // Invalid keys give 0 everywhere, so a bad detection turns the trail-hand effect off.
            if (!keys.IsValid || time <= keys.address || time >= keys.impact) return 0f;

            if (time <= keys.top)
            {
                if (keys.top <= keys.address) return 1f;
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(keys.address, keys.top, time));
            }

            // Fade out over the first three quarters of the downswing.
            return 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(keys.top, keys.top + 0.75f * (keys.impact - keys.top), time));
        }

        /// <summary>
        /// Re-reads the impact time from the club head itself: the moment it is
        /// closest to the ball.
        ///
        /// The search is bounded to a window around the estimate.
        /// </summary>
        public static float RefineImpact(float[] times, Vector3[] headPath, Vector3 ball, float estimate, float windowSeconds = 0.12f)
        {
            int n = times != null && headPath != null ? Mathf.Min(times.Length, headPath.Length) : 0;
            float best = estimate, bestSq = float.MaxValue;
            for (int i = 0; i < n; ++i)
            {
                // Only samples within windowSeconds of the estimate are considered. If none fall
                // inside it, the estimate is returned unchanged.
                if (Mathf.Abs(times[i] - estimate) > windowSeconds) continue;
                float d = (headPath[i] - ball).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = times[i]; }
            }
            return best;
        }
    }
}
