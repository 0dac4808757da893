using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    // Where the impact is in a recorded swing.
    //
    // Launch data arrives after the shot is hit, so a clip is cut around the impact
    // that is *expected* from it: from a little before it until after it. The impact
    // inside the saved clip is then found from how much the frames moved.
    public static class SwingClipTiming
    {
        public const double BeforeImpact = 2.5;   // footage kept before the impact
        public const double AfterImpact = 1.5;    // the follow-through worth keeping
        public const float PeakOverMedian = 2f;   // a frame must be this many times the clip's own median frame-to-frame motion
        public const float SmallestPeak = 0.015f; // ...and at least this much of the frame's levels, to be called an impact

        // How long after the impact a link's data arrives. Zero for any link not listed.
        public static double DelaySeconds(SwingLink link)
        {
            // Delay from the impact to the arrival of a link's launch data.
            switch (link)
            {
                case SwingLink.OpenConnect: return AfterImpact;
                case SwingLink.Mevo: return AfterImpact;
                case SwingLink.R10: return 1.0;
                case SwingLink.Omni: return BeforeImpact;
                default: return 0.0;
            }
        }

        // How far either side of the expected impact to look for it.
        public static double SearchSeconds(SwingLink link)
        {
            // Any link not listed gets 0, and Refine then searches nothing and keeps the expected
            // time.
            switch (link)
            {
                case SwingLink.Omni: return AfterImpact;
                case SwingLink.OpenConnect: case SwingLink.Mevo: case SwingLink.R10: return 0.5;
                default: return 0.0;
            }
        }

        // The instant the impact is expected, from when its data arrived. Arrival is
        // later than the shot, so subtract the delay - then add `nudgeSeconds`, held
        // to a second either way.
        public static double ExpectedImpact(double arrival, SwingLink link, double nudgeSeconds)
        {
            // A NaN nudge counts as none; others are held to ±1 s, e.g. 3.0 becomes 1.0.
            var nudge = double.IsNaN(nudgeSeconds) ? 0.0 : Math.Max(-1.0, Math.Min(1.0, nudgeSeconds));
            // For example, R10 data arriving at 100.0 with a nudge of 0.2 gives an impact expected
            // at 99.2.
            return arrival - DelaySeconds(link) + nudge;
        }

        // How far on the clip runs. Until after the search window has closed.
        public static double CutTime(double expectedImpact, SwingLink link)
            => expectedImpact + SearchSeconds(link) + AfterImpact + 0.25;

        // The frame most likely to be the impact, given only roughly when it is expected:
        // the one within `searchSeconds` of the expectation that moved most, if it stands
        // out from the others. Returns the expected time when nothing convincing is there.
        public static double Refine(IReadOnlyList<SwingFrame> frames, double expected,
                                    double searchSeconds, out bool found)
        {
            found = false;
            // At least three frames are needed for a median to mean anything.
            if (frames == null || frames.Count < 3 || searchSeconds <= 0) return expected;

            // Only frames within the search window, and the median motion they had.
            var excluded = new List<float>();
            SwingFrame best = null;
            foreach (var frame in frames)
            {
                // The window is inclusive on both sides of the expected time.
                if (Math.Abs(frame.Time - expected) > searchSeconds) continue;
                excluded.Add(frame.Motion);
                if (best == null || frame.Motion > best.Motion) best = frame;
            }
            if (best == null || excluded.Count < 3) return expected;

            excluded.Sort();
            // Upper median: with 4 values it is the third smallest.
            var median = excluded[excluded.Count / 2];

            // A peak must be large in itself and against the median.
            if (best.Motion < SmallestPeak || best.Motion < median * PeakOverMedian) return expected;

            found = true;
            return best.Time;
        }

        // The impact, as agreed by every camera that filmed the shot.
        //
        // Every camera is searched, and the impact kept is the one whose frame moved
        // most clearly.
        public static double RefineAll(System.Collections.Generic.IEnumerable<IReadOnlyList<SwingFrame>> cameras,
                                       double expected, double searchSeconds, out bool found)
        {
            found = false;
            var time = expected;
            var evidence = 0f;
            if (cameras == null) return expected;
            foreach (var frames in cameras)
            {
                bool got;
                // Each camera is searched around the same expected time, on its own frames.
                var stamp = Refine(frames, expected, searchSeconds, out got);
                if (!got) continue;
                var mark = MotionAt(frames, stamp);
                // Ties keep the earlier camera. Motion is compared across cameras at face value.
                if (found && mark <= evidence) continue;
                found = true;
                time = stamp;
                evidence = mark;
            }
            // When no camera finds a peak, the expected time comes back with found still false.
            return time;
        }

        // The index whose time is nearest the given one (-1 on an empty list).
        public static int NearestFrame(IReadOnlyList<SwingFrame> frames, double time)
        {
            if (frames == null || frames.Count == 0) return -1;
            int best = 0;
            for (int i = 1; i < frames.Count; i++)
                if (Math.Abs(frames[i].Time - time) < Math.Abs(frames[best].Time - time)) best = i;
            return best;
        }

        // Frames per second of a span of frames: the rate the camera actually saved them
        // at, which is not what was asked for - so each view of a clip records its own.
        public static double FramesPerSecond(IReadOnlyList<SwingFrame> frames)
        {
            if (frames == null || frames.Count < 2) return 30.0;
            var span = frames[frames.Count - 1].Time - frames[0].Time;
            // Count-1 intervals over the span, held to 1..240, e.g. 61 frames over 2.0 s gives 30.
            return span <= 0 ? 30.0 : Math.Max(1.0, Math.Min(240.0, (frames.Count - 1) / span));
        }

        private static float MotionAt(IReadOnlyList<SwingFrame> frames, double time)
        {
            var i = NearestFrame(frames, time);
            // An empty list counts as no motion.
            return i < 0 ? 0f : frames[i].Motion;
        }
    }
}
