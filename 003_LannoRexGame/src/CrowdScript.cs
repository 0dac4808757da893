namespace LannoRex.Game
{
    using System;
    using System.Collections.Generic;
    using LannoRex.Core;
    using LannoRex.Physics;

    /// <summary>
    /// The crowd's reaction to a shot, worked out ahead of time from the shot's own result.
    /// <para>
    /// This is computed once, up front, from the trajectory — <i>how loud the crowd swells, over
    /// time</i>, plus whether and when it groans — and the sounds are planned against it.
    /// </para>
    /// <para>
    /// As a pure function of an ordered sample, so every edge can be tested without a device.
    /// The recording is the seam — <see cref="From"/> takes the distances it would otherwise read off
    /// the ball, so a test asserts against numbers rather than a simulation.
    /// </para>
    /// </summary>
    public sealed class CrowdScript
    {
        /// <summary>The seconds a place in the recording stands for.</summary>
        public const double Step = 0.05;

        /// <summary>
        /// How close, in metres, a putt has to be before the crowd's notice of it swells.
        /// </summary>
        public const double PuttReach = 3.0;

        /// <summary>
        /// How close a <i>non-putt</i> has to come for the crowd to notice it at all.
        /// </summary>
        public const double ApproachReach = 10.0;

        /// <summary>
        /// From this far away, in metres, a shot that is not a putt is one the crowd follows at all.
        /// </summary>
        public const double ApproachFromMeters = 6.0;

        /// <summary>The height, in metres and cup-relative, at or above which a ball is in the air rather than down on the ground.</summary>
        public const double GroundHeight = 0.4;

        /// <summary>
        /// How close, in metres, the closest a ball got to the cup must have been for a groan as it
        /// slides past. A ball that ran off well past the cup did not slide <i>by</i> it.
        /// </summary>
        public const double SlideByMeters = 0.15;

        /// <summary>
        /// How far, in metres, a ball has to have ended up past its nearest point for it to be heard
        /// as gone past rather than as stopping there.
        /// </summary>
        public const double RanOnMeters = 0.05;

        /// <summary>
        /// The cue timings: an ~350 ms rise onto a shot that is hitting its line, and a ~600 ms fall
        /// off a near miss.
        /// </summary>
        public const double RiseSeconds = 0.35;

        /// <summary>
        /// As <see cref="RiseSeconds"/>: the fall.
        /// </summary>
        public const double FallSeconds = 0.6;

        /// <summary>
        /// The swell at or above which the crowd's air-time "ooo" is due.
        /// </summary>
        public const float OohFrom = 0.5f;

        /// <summary>
        /// How long after a lip-out the crowd's groan is heard, in seconds.
        /// </summary>
        public const double LipOutGroanDelay = 0.15;

        /// <summary>
        /// How long after the ball's nearest pass the crowd's groan for a slide-by is heard, in
        /// seconds: the crowd only knows the ball ran <i>past</i> once it has actually gone past.
        /// </summary>
        public const double SlideByGroanDelay = 0.30;

        /// <summary>
        /// Nothing in a shot is longer than this. It bounds the array, and is what a catastrophic
        /// trajectory is clamped to rather than being allowed to ask for a half-hour of crowd.
        /// </summary>
        public const double LongestSeconds = 60.0;

        /// <summary>
        /// How much closer a ball has to be than the step before it did to count as <i>approaching</i>
        /// rather than <i>sitting</i>, in metres.
        /// <para>
        /// A ball rolling to a stop crosses a point one sample at a time and gets closer each time,
        /// and so would keep the crowd's notice of it swelling long past the cup. The swell has to be
        /// allowed to decay into a ball that has not closed in on the cup at all.
        /// </para>
        /// </summary>
        private const double ClosingPerStep = 1e-3;

        /// <summary>The slack, in seconds, allowed on an event or capture that falls on the cut-off itself.</summary>
        private const double EventEpsilon = 1e-9;

        private readonly float[] _swell;

        private CrowdScript(float[] swell, double? groanAt, GroanCause groan, double? oohAt)
        {
            _swell = swell;
            GroanAt = groanAt;
            Groan = groan;
            OohAt = oohAt;
        }

        /// <summary>
        /// When the crowd's groan is due, in seconds; null if it does not groan at all (the ball was
        /// holed, or it never came near).
        /// </summary>
        public double? GroanAt { get; }

        /// <summary>
        /// Which cause the crowd's groan is for: `LipOut` for a lip-out, `SlidBy` for a ball that slid
        /// past the cup.
        /// </summary>
        public GroanCause Groan { get; }

        /// <summary>
        /// When the crowd's air-time "ooo" is due, in seconds: the first step the swell reaches
        /// <see cref="OohFrom"/>.
        /// </summary>
        public double? OohAt { get; }

        /// <summary>
        /// The loudest the crowd swells, 0..1, over the whole of the shot.
        /// </summary>
        public float Peak
        {
            get
            {
                float peak = 0f;
                foreach (float value in _swell)
                    peak = Math.Max(peak, value);
                return peak;
            }
        }

        /// <summary>
        /// The crowd's swell, 0..1, at <paramref name="time"/> seconds, linearly between the steps it
        /// was worked out at. Zero for a time that is not a number.
        /// </summary>
        public float SwellAt(double time)
        {
            int count = _swell.Length;
            if (count == 0 || double.IsNaN(time)) return 0f;
            // Any negative time holds the first sample.
            if (time <= 0.0) return _swell[0];

            double exact = time / Step;
            int index = (int)Math.Floor(exact);
            // This also covers times past the end, and a single sample. Those hold the last value,
            // so index + 1 below never goes past the array.
            if (index >= count - 1) return _swell[count - 1];

            // For example, with Step 0.05 a time of 0.125 gives exact 2.5. That is halfway between
            // samples 2 and 3.
            float fraction = (float)(exact - index);
            return _swell[index] + (_swell[index + 1] - _swell[index]) * fraction;
        }

        /// <summary>
        /// Worked out from a shot's result and the cup it was struck at — the trajectory resampled
        /// every <see cref="Step"/> seconds.
        /// </summary>
        /// <param name="endTime">Where to cut the shot off; it is never taken past the shot's own
        /// end, nor past <see cref="LongestSeconds"/>.</param>
        public static CrowdScript For(ShotResult result, Vec3 cup, bool putt, double? endTime)
        {
            if (result == null) return Empty;

            double end = endTime.HasValue
                ? Math.Min(endTime.Value, result.TotalTime)
                : result.TotalTime;
            // The negated test turns a negative or NaN end into 0. One sample is then still taken
            // at time zero.
            if (!(end > 0.0)) end = 0.0;
            end = Math.Min(end, LongestSeconds);

            // There is one sample per Step, including both ends. An end of 60 s gives 1201
            // samples.
            int count = (int)Math.Floor(end / Step) + 1;
            double[] distance = new double[count];
            double[] height = new double[count];
            for (int i = 0; i < count; i++)
            {
                Vec3 position = result.PositionAt(i * Step);
                distance[i] = (position - cup).HorizontalMagnitude;
                height[i] = position.Y - cup.Y;
            }

            double? lipOutAt = null, pastLineAt = null;
            foreach (TrajectoryEvent e in result.Events)
            {
                // Events just past the cut-off are dropped. EventEpsilon keeps an event that lands
                // exactly on it.
                if (e.Time > end + EventEpsilon) continue;
                // Only the first lip counts. The last CupMiss wins.
                if (e.Type == TrajectoryEventType.CupLipOut && lipOutAt == null) lipOutAt = e.Time;
                else if (e.Type == TrajectoryEventType.CupRim) pastLineAt = e.Time;
            }

            bool holed = result.CupOutcome == CupDynamics.Outcome.Holed
                      || result.CupOutcome == CupDynamics.Outcome.Holed;
            // A holed ball with no lip event borrows the last miss time as its lip time.
            if (lipOutAt == null && holed) lipOutAt = pastLineAt;

            // A capture after the cut-off is treated as not captured, so a groan can still be
            // planned.
            bool captured = result.CupCaptureTime.HasValue && result.CupCaptureTime.Value <= end + EventEpsilon;
            double fromMeters = (cup - result.StartPosition).HorizontalMagnitude;

            return From(distance, height, Step, putt, fromMeters, captured, lipOutAt, end);
        }

        /// <summary>
        /// Worked out from one shot's sampled distances to the cup and heights above it.
        /// <para>
        /// The swell rises for a ball on the ground, closing on the cup, within reach —
        /// <see cref="PuttReach"/> for a putt, <see cref="ApproachReach"/> otherwise — and falls away
        /// when it is not. Only a shot struck from far enough out is followed at all. A shot that did
        /// not go in groans after a lip-out, or when it came within <see cref="SlideByMeters"/> and
        /// then ran on by more than <see cref="RanOnMeters"/>.
        /// </para>
        /// </summary>
        public static CrowdScript From(
            IReadOnlyList<double> distance,
            IReadOnlyList<double> height,
            double step,
            bool putt,
            double fromMeters,
            bool captured,
            double? lipOutAt,
            double endTime)
        {
            int count = distance == null || height == null
                ? 0 : Math.Min(distance.Count, height.Count);
            if (count == 0 || !(step > 0.0)) return Empty;

            // A putt is followed from 2 m out, and any other shot only from ApproachFromMeters.
            bool isApproach = fromMeters >= (putt ? 2.0 : ApproachFromMeters);
            // Only a shot struck from at least this far out gets a groan at all.
            bool toResult = fromMeters >= 2.0;

            // These are per-step smoothing factors for a one-pole rise and fall. With a 0.05 s
            // step, the rise covers about 13% of the gap each sample and the fall about 8%.
            double closeness = 1.0 - Math.Exp(-step / RiseSeconds);
            double decay = 1.0 - Math.Exp(-step / FallSeconds);

            float[] swell = new float[count];
            double level = 0.0;
            double? ooh = null;
            double? groanAt = null;
            GroanCause groan = GroanCause.None;
            double nearest = double.MaxValue;
            int nearestIndex = -1;
            for (int i = 0; i < count; i++)
            {
                double d = distance[i];
                bool atRest = height[i] < GroundHeight;
                // Sample 0 never counts as closing in, so the swell always starts toward zero.
                bool closingIn = i > 0 && distance[i - 1] - d > ClosingPerStep;
                // An airborne shot carries no swell at all while it is up there.
                double target = isApproach && atRest && closingIn && d < (putt ? PuttReach : ApproachReach)
                    ? Closeness(d / (putt ? PuttReach : ApproachReach))
                    : 0.0;
                // It moves toward the target with the rise factor when going up and the fall
                // factor when going down. The level therefore never jumps, and it stays within
                // 0..1.
                level += (target - level) * (target > level ? closeness : decay);
                swell[i] = (float)level;

                // This records only the first sample that reaches OohFrom, and only for a followed
                // shot.
                if (isApproach && ooh == null && level >= OohFrom) ooh = i * step;

                // Only samples on the ground compete for the nearest point. A ball flying over the
                // cup therefore cannot count as sliding by it.
                if (atRest && d < nearest)
                {
                    nearest = d;
                    nearestIndex = i;
                }
            }

            if (toResult && !captured)
            {
                // A lip-out takes priority over a slide-by.
                if (lipOutAt.HasValue)
                {
                    groanAt = lipOutAt.Value + LipOutGroanDelay;
                    groan = GroanCause.LipOut;
                }
                else if (nearestIndex >= 0
                    && nearest <= SlideByMeters
                    && distance[count - 1] - nearest > RanOnMeters)
                {
                    groanAt = nearestIndex * step + SlideByGroanDelay;
                    groan = GroanCause.SlidBy;
                }
            }

            // The groan is pulled back to the cut-off so that it falls within the shot. A negative
            // end clamps it to 0.
            if (groanAt.HasValue) groanAt = Math.Min(groanAt.Value, Math.Max(0.0, endTime));

            return new CrowdScript(swell, groanAt, groan, ooh);
        }

        /// <summary>A distance share in 0..1, as far in it as that and no further: a smooth step
        /// that flattens towards the hole.</summary>
        private static double Closeness(double share)
        {
            // The share is clamped, so a share of 0 (at the cup) gives 1 and a share of 1 or more
            // gives 0. At share 0.5 the result is 0.5.
            double far = 1.0 - Math.Max(0.0, Math.Min(1.0, share));
            return far * far * (3.0 - 2.0 * far);
        }

        /// <summary>An empty script: no swell, no groan and no "ooo".</summary>
        public static readonly CrowdScript Empty = new CrowdScript(
            new float[0], null, GroanCause.None, null);
    }
}
