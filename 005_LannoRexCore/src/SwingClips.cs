using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    // One angle of a recorded swing.
    public sealed class SwingClipView
    {
        /// <summary>
        /// Frames may be null; it becomes an empty list so Width, Height and the pose array never
        /// see null. ImpactIndex is clamped into the frames, e.g. 40 on a 30-frame view becomes 29,
        /// and is -1 only when there are no frames.
        /// </summary>
        public SwingClipView(SwingAngle angle, List<SwingFrame> frames, int impactIndex)
        {
            Angle = angle;
            Frames = frames ?? new List<SwingFrame>();
            ImpactIndex = Frames.Count == 0
                ? -1
                : Math.Max(0, Math.Min(Frames.Count - 1, impactIndex));
            // Same length as Frames, so a pose is looked up by the frame's own index; every entry
            // starts null.
            Poses = new BodyPose[Frames.Count];
        }

        public SwingAngle Angle { get; }   // does not change once made
        public List<SwingFrame> Frames { get; }
        public int ImpactIndex { get; }

        // One per frame, empty until something fills them in.
        public BodyPose[] Poses { get; }

        public int Width => Frames.Count > 0 ? Frames[0].Width : 0;
        public int Height => Frames.Count > 0 ? Frames[0].Height : 0;
        /// <summary>
        /// Measured from the frames' timestamps, not a requested rate; 30 when there are fewer than
        /// two frames.
        /// </summary>
        public double FramesPerSecond => SwingClipTiming.FramesPerSecond(Frames);
    }

    // One saved clip: the same swing, filmed from every angle available.
    //
    // The views begin at different times. They share one clock, and each view
    // plays its own frames at its own frame rate.
    public sealed class SwingClip
    {
        /// <summary>
        /// A null name becomes empty and null views become an empty list; the views are copied into
        /// a new list.
        /// </summary>
        public SwingClip(string name, double impactTime, bool impactSeen, SwingLink link,
                         IEnumerable<SwingClipView> views)
        {
            Name = name ?? string.Empty;
            ImpactTime = impactTime;
            ImpactSeen = impactSeen;
            Link = link;
            Views = new List<SwingClipView>(views ?? new SwingClipView[0]);
        }

        public string Name { get; set; }
        public double ImpactTime { get; }
        public bool ImpactSeen { get; }
        public SwingLink Link { get; }
        public List<SwingClipView> Views { get; }

        // What body tracking measured, and:
        //   - which views those numbers were measured from. A number is never
        //     computed from one angle and shown under another
        //   - whether those numbers are body tracking's at all: without it the
        //     strip says so instead of printing a zero
        public SwingBodyNumbers Numbers { get; set; }
        /// <summary>
        /// Meaningful only while Numbers is set; SwingClipInfo.Of writes it out only then.
        /// </summary>
        public SwingAngle NumbersFrom { get; set; }
        public bool Tracked { get; set; }

        // The view a given camera filmed. Null for an angle this shot has no video of.
        public SwingClipView View(SwingAngle angle)
        {
            // The first view with the angle wins, so a second view of the same angle is never
            // returned.
            foreach (var v in Views)
                if (v.Angle == angle) return v;
            return null;
        }

        // The view with the most frames.
        public SwingClipView Longest
        {
            get
            {
                SwingClipView best = null;
                // Ties keep the earlier view because only a strictly longer one replaces it. Null
                // when there are no views.
                foreach (var v in Views)
                    if (best == null || v.Frames.Count > best.Frames.Count) best = v;
                return best;
            }
        }

        // How much footage there is: the longest view.
        public double Seconds
        {
            get
            {
                double s = 0;
                // A view needs two frames to have a span; views of one frame or none add nothing,
                // so this is 0 for them.
                foreach (var v in Views)
                    if (v.Frames.Count > 1)
                        s = Math.Max(s, v.Frames[v.Frames.Count - 1].Time - v.Frames[0].Time);
                return s;
            }
        }

        // The frame a view has at an instant, given in seconds from the start of
        // the clip. Every view is matched on the same clock, measured from the
        // earliest frame of any view, because each one began filming at a different time.
        public int FrameAt(SwingClipView view, double secondsIn)
        {
            // -1 when the view is null or empty, the same as NearestFrame on an empty list.
            if (view == null || view.Frames.Count == 0) return -1;
            var start = StartTime;
            return SwingClipTiming.NearestFrame(view.Frames, start + secondsIn);
        }

        public double StartTime
        {
            get
            {
                // With no frames in any view the start falls back to BeforeImpact seconds before
                // the impact, so ImpactSecondsIn is then 2.5.
                double start = double.MaxValue;
                foreach (var v in Views)
                    if (v.Frames.Count > 0) start = Math.Min(start, v.Frames[0].Time);
                // The fallback is used only when no view has a frame.
                return start == double.MaxValue ? ImpactTime - SwingClipTiming.BeforeImpact : start;
            }
        }

        /// <summary>
        /// Seconds from the shared start to the impact, e.g. impact at 12.0 and earliest frame at
        /// 9.4 gives 2.6.
        /// </summary>
        public double ImpactSecondsIn => ImpactTime - StartTime;
    }

    // Everything BUT the footage, saved next to each video as a plain .json file:
    // the clip's name, its link, what was measured, and where in each angle the impact was.
    //
    // Deliberately not a binary serialisation of the clip - this is meant to be
    // legible in five years without this program.
    [Serializable]
    public sealed class SwingClipInfo
    {
        public string name = string.Empty;
        public string link = string.Empty;
        public bool impactSeen;
        public double framesPerSecond;
        public int faceOnImpactFrame = -1;
        public int downTheLineImpactFrame = -1;

        public bool tracked;
        public string numbersFrom = string.Empty;     // which angle the numbers came from
        public double? headMoveMeters;
        public double? spineTiltChangeDegrees;
        public double? hipSlideMeters;

        public static SwingClipInfo Of(SwingClip clip)
        {
            // 30 fps is written when the clip has no views. An angle the clip lacks writes -1 as
            // its impact frame.
            var info = new SwingClipInfo
            {
                name = clip.Name,
                link = clip.Link.ToString(),
                impactSeen = clip.ImpactSeen,
                framesPerSecond = Math.Round(clip.Longest != null ? clip.Longest.FramesPerSecond : 30.0, 2),
                faceOnImpactFrame = clip.View(SwingAngle.FaceOn)?.ImpactIndex ?? -1,
                downTheLineImpactFrame = clip.View(SwingAngle.DownTheLine)?.ImpactIndex ?? -1,
                tracked = clip.Tracked
            };
            // Without numbers, numbersFrom stays empty and the three measurements stay null, so
            // they are absent rather than zero.
            if (clip.Numbers != null)
            {
                info.numbersFrom = clip.NumbersFrom.ToString();
                // Lengths are kept to 4 decimals of a metre (0.1 mm); degrees to 2.
                info.headMoveMeters = Math.Round(clip.Numbers.HeadMoveMeters, 4);
                info.spineTiltChangeDegrees = Math.Round(clip.Numbers.SpineTiltChangeDegrees, 2);
                info.hipSlideMeters = Math.Round(clip.Numbers.HipSlideMeters, 4);
            }
            return info;
        }
    }
}
