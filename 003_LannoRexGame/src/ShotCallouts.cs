using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    // What to call out about a shot the instant the ball comes to rest (spec 62).
    //
    // The surface already says where the ball is; a callout carries the
    // context (distance to the pin, the drive's length) and the judgement:
    // on the green in regulation, or which side a drive missed the line.
    public static class ShotCallouts
    {
        // Within this distance of the aim line a ball has missed neither
        // left nor right.
        public const double LeastMissMeters = 1.0;

        // How far a ball may finish from the aim line — sideways — and
        // still be called long rather than left or right (spec 101).
        public const double LongMostAsideMeters = 20.0;

        // Whether the ball reached the green in regulation: at most two
        // strokes short of par.
        public static bool InRegulation(int strokes, int par) => strokes >= 1 && strokes <= par - 2;

        // A callout for this shot as it came to rest, or null when there is
        // nothing to say beyond the surface.
        public static Callout? For(SurfaceType lie, int strokes, int par, bool putt,
            bool counts, string toThePin, string length) =>
            For(lie, strokes, par, putt, counts, toThePin, length, missSide: 0);

        // `missSide` is the side of the aim line the ball finished on
        // (negative left, positive right, 0 on the line or unknown).
        public static Callout? For(SurfaceType lie, int strokes, int par, bool putt,
            bool counts, string toThePin, string length, int missSide) =>
            For(lie, strokes, par, putt, counts, toThePin, length, missSide, strokes == 1);

        // `teeShot`: whether this was the shot off the tee.
        public static Callout? For(SurfaceType lie, int strokes, int par, bool putt,
            bool counts, string toThePin, string length, int missSide, bool teeShot)
        {
            // Putts and shots before the first stroke never get a callout, whatever the lie.
            if (putt || strokes < 1) return null;

            // A null distance reads as just " TO THE PIN" instead of throwing.
            string pin = (toThePin ?? string.Empty).ToUpperInvariant() + " TO THE PIN";
            // A counted shot off the tee of a par 4 or 5 is called as a drive.
            bool teedProper = counts && teeShot && par >= 4;

            switch (lie)
            {
                case SurfaceType.Green:
                    return new Callout("On the green", counts && InRegulation(strokes, par)
                        ? pin + "   ·   IN REGULATION" : pin, good: true);

                case SurfaceType.Bunker:
                    return new Callout("Bunker", pin, good: false);

                case SurfaceType.Fairway:
                    // Only a counted drive on a par 4 or 5 earns a fairway callout; an approach
                    // that finds the fairway says nothing.
                    return teedProper ? new Callout("Fairway", Drive(length) + "   ·   " + pin, good: true) : (Callout?)null;

                case SurfaceType.Rough:
                case SurfaceType.Native:
                    // An uncounted shot into the rough or tall grass gets no callout at all, not
                    // even the lie.
                    if (!counts) return null;

                    string name = lie == SurfaceType.Native ? "Tall grass" : "Rough";
                    if (!teedProper) return new Callout(name, pin, good: false);

                    // A drive that missed the line says which side.
                    if (missSide == 0)
                        return new Callout(name, Drive(length) + "   ·   " + pin, good: false);
                    // The lie moves into the detail here because the title is taken by the miss
                    // side.
                    string suffix = name.ToUpperInvariant() + "   ·   "
                        + Drive(length) + "   ·   " + pin;
                    return new Callout(missSide < 0 ? "Missed left" : "Missed right", suffix, good: false);

                default:
                    return null;
            }
        }

        // Which side of the aim line the ball came to rest on: -1 left,
        // 1 right, 0 when it is on the line or no aim is known.
        public static int MissSide(Vec3 start, Vec3? aimPoint, Vec3 rest)
        {
            if (aimPoint == null) return 0;
            // Only X and Z are used, so height never affects the side; the aim line runs from the
            // start to the aim point on the ground.
            double ax = aimPoint.Value.X - start.X, az = aimPoint.Value.Z - start.Z;
            double alen = System.Math.Sqrt(ax * ax + az * az);
            // A start and aim point closer than a micrometre give no direction, so no side is
            // called.
            if (alen < 1e-6) return 0;
            // Signed sideways distance: the 2D cross product divided by the aim length. With the
            // aim 100 m straight along +Z (ax 0, az 100) and rest at X 5, across is 100·5/100 = 5,
            // so positive, right.
            double across = (az * (rest.X - start.X) - ax * (rest.Z - start.Z)) / alen;
            // Anything within a metre of the line counts as on it: an across of 0.4 gives 0, and
            // 1.0 gives ±1.
            return System.Math.Abs(across) < LeastMissMeters ? 0 : System.Math.Sign(across);
        }

        /// <summary>The callout for a ball out of bounds: one penalty stroke,
        /// hit again from the tee or replayed from the same spot.</summary>
        public static Callout OutOfBounds(string way, bool fromTee) => new Callout(
            string.IsNullOrEmpty(way) ? "Out of bounds" : "Out of bounds · " + way,
            "1 PENALTY STROKE   ·   " + (fromTee ? "HIT AGAIN FROM THE TEE" : "REPLAY FROM THE SAME SPOT"),
            good: false);

        /// <summary>Spec 99: a ball out of bounds that is dropped near the
        /// fairway costs two penalty strokes instead of a replay from the
        /// same place.</summary>
        public static Callout OutOfBounds(string way, bool fromTee, bool droppedNearTheFairway)
        {
            // Without a drop this is the same callout as the two-argument overload.
            if (!droppedNearTheFairway) return OutOfBounds(way, fromTee);
            return new Callout(
                string.IsNullOrEmpty(way) ? "Out of bounds" : "Out of bounds · " + way,
                "2 PENALTY STROKES   ·   DROPPED NEAR THE FAIRWAY",
                good: false);
        }

        /// <summary>Where an out-of-bounds ball went (spec 75): LONG when it
        /// went past where it was aimed by more than it strayed aside, and not
        /// far aside; LEFT or RIGHT from its side of the aim line otherwise;
        /// null when no aim is known or it finished on the line.</summary>
        public static string OutOfBoundsWay(Vec3 start, Vec3? aimedAt, Vec3 rest)
        {
            // Null is the "no direction" answer; OutOfBounds then shows the bare title.
            if (aimedAt == null) return null;
            double ax = aimedAt.Value.X - start.X, az = aimedAt.Value.Z - start.Z;
            double alen = System.Math.Sqrt(ax * ax + az * az);
            if (alen < 1e-6) return null;
            double rx = rest.X - start.X, rz = rest.Z - start.Z;
            // Along is the projection of the rest point onto the aim line, in metres from the
            // start.
            double along = (ax * rx + az * rz) / alen;
            double across = (az * rx - ax * rz) / alen;

            // Long means going on past where it was aimed by more than it
            // strayed to the side, and not far aside.
            if (along >= alen && System.Math.Abs(across) <= LongMostAsideMeters
                && System.Math.Abs(across) < along - alen)
                return "Long";

            // This 1 m band equals LeastMissMeters; a ball within it of the line, but not long,
            // gets no way.
            if (System.Math.Abs(across) < LeastMissMeters) return null;
            return across < 0 ? "Left" : "Right";
        }

        /// <summary>
        /// A null length gives just " DRIVE".
        /// </summary>
        static string Drive(string length) => (length ?? string.Empty).ToUpperInvariant() + " DRIVE";

        /// <summary>
        /// Title is the headline, Detail the capitalised line under it, and Good picks the
        /// favourable style.
        /// </summary>
        public readonly struct Callout
        {
            public readonly string Title;
            public readonly string Detail;
            public readonly bool Good;

            public Callout(string title, string detail, bool good)
            {
                Title = title;
                Detail = detail;
                Good = good;
            }
        }
    }
}
