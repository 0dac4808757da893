using System;
using Mathf = UnityEngine.Mathf;
using Vector3 = UnityEngine.Vector3;

namespace LannoRex.Game
{
    /// <summary>
    /// Where a broadcast camera following a shot puts its eye, oriented along the line the ball is taking.
    ///
    /// The camera holds where it stands until the shape sets it off. It then eases along behind the ball's track, partway
    /// across with its drift, and settles behind the ball at rest. Its height is taken over the ground beneath it and lifted
    /// wherever it would come too close to the ground. The places are worked out once, from the trajectory, so every frame
    /// taken from them is the same camera.
    /// </summary>
    public sealed class FairwayFlight
    {
        /// <summary>The flight is sampled this often.</summary>
        public const double Step = 0.02;

        /// <summary>How long after the stroke the camera holds where it stands before it sets off.</summary>
        public const double SetsOff = 0.8;

        /// <summary>How far behind the ball the camera keeps while the ball is in the air.</summary>
        public const float BehindInTheAir = 40f;

        /// <summary>Behind the ball at rest.</summary>
        public const float BehindAtRest = 26f;

        /// <summary>How close the camera may come to the nearest point of the ball's way still ahead.</summary>
        public const float Closest = 14f;

        /// <summary>Height above the ground while the ball is in the air.</summary>
        public const float HeightInTheAir = 12f;

        /// <summary>Height above the ground once the ball is at rest.</summary>
        public const float HeightAtRest = 4.5f;

        /// <summary>How far the eye keeps above the ground.</summary>
        public const float LowestOverGround = 2.5f;

        /// <summary>The fastest the camera travels along the line.</summary>
        public const float TopSpeed = 55f;

        /// <summary>How quickly it reaches that pace.</summary>
        public const float Acceleration = 16f;

        /// <summary>How much of the ball's drift across the line the camera follows.</summary>
        public const float AcrossShare = 0.7f;

        /// <summary>The fastest the camera moves across the line.</summary>
        public const float AcrossSpeed = 12f;

        /// <summary>How quickly it reaches that pace.</summary>
        public const float AcrossAcceleration = 6f;

        /// <summary>The fastest the camera's height changes.</summary>
        public const float UpSpeed = 5f;

        /// <summary>How quickly it reaches that pace.</summary>
        public const float UpAcceleration = 4f;

        /// <summary>The settling toward the rest view begins this long before the ball lands.</summary>
        const double SettleBefore = 0.6;

        /// <summary>And ends this long after it lands.</summary>
        const double SettleAfter = 1.2;

        /// <summary>The span, in seconds either way, the ground under the camera is averaged over.</summary>
        const double GroundSmoothing = 0.5;

        /// <summary>How long the lift off the ground takes to come in after the camera sets off.</summary>
        const double LiftTime = 1d;

        /// <summary>How long the plan runs on past the end of the trajectory.</summary>
        const double LongestAfter = 8d;

        /// <summary>A flagstick this close to the line, across it, is one the camera must not pass over.</summary>
        public const float FlagClearance = 2.5f;

        /// <summary>How far the camera steps to the far side of such a flagstick.</summary>
        public const float FlagSideStep = 2f;

        /// <summary>The distance along the line over which the side step comes in as the camera nears the flagstick.</summary>
        const float FlagSideOver = 4f;

        readonly Vector3[] _places;

        FairwayFlight(Vector3[] places, double setsOff)
        {
            _places = places;
            LeavesAt = setsOff;
        }

        /// <summary>When the camera sets off into its own way - see SetsOff.</summary>
        public double LeavesAt { get; }

        public int Count { get { return _places.Length; } }
        public double Duration { get { return (_places.Length - 1) * Step; } }

        public Vector3 At(double time)
        {
            // Before the start, and for a single place, the first place is returned; past the end,
            // the last place. For example, time 0.05 gives index 2.5, halfway between places 2 and
            // 3.
            if (_places.Length == 1 || time <= 0d) return _places[0];
            double index = time / Step;
            int lower = (int)Math.Floor(index);
            if (lower >= _places.Length - 1) return _places[_places.Length - 1];
            return Vector3.Lerp(_places[lower], _places[lower + 1], (float)(index - lower));
        }

        /// <summary>Works out the camera's places at every step of the flight, and on after it until the camera is still.</summary>
        public static FairwayFlight Plan(Vector3 start, Vector3 rest, Vector3 camera,
            Func<double, Vector3> ballAt, double flightTime, double totalTime,
            Func<Vector3, float> groundAt, Func<Vector3, float> shortOf, Shape shape = null,
            Vector3? flag = null)
        {
            shape = shape ?? Shape.Fairway;
            Vector3 toward = Flat(rest - start);
            // The direction falls back from rest to the landing point, then to the camera's view
            // of the start, then to world forward, so a shot that goes nowhere still has a line.
            if (toward.sqrMagnitude < 1f) toward = Flat(ballAt(flightTime) - start);
            if (toward.sqrMagnitude < 1f) toward = Flat(start - camera);
            if (toward.sqrMagnitude < 1e-6f) toward = Vector3.forward;
            toward.Normalize();
            // A horizontal vector perpendicular to toward, a quarter turn from it, so across
            // measures sideways drift.
            Vector3 across = new Vector3(toward.z, 0f, -toward.x);
            totalTime = Math.Max(totalTime, flightTime);
            // The plan runs LongestAfter past the trajectory so the camera has time to settle. For
            // example, 6 s plus 8 s at 0.02 s gives 700 steps.
            int steps = (int)Math.Ceiling((totalTime + LongestAfter) / Step);
            // A step counts as settled while it is at or before the set-off time. For example, 0.8
            // / 0.02 gives 40 steps.
            int settled = (int)Math.Round(shape.SetsOff / Step);

            // The ball, along the line and across it.
            double[] alongWay = new double[steps + 1], acrossIt = new double[steps + 1];
            for (int index = 0; index <= steps; index++)
            {
                double time = index * Step;
                // After totalTime the ball counts as at rest, and ballAt is not called.
                Vector3 offset = Flat((time < totalTime ? ballAt(time) : rest) - start);
                alongWay[index] = Vector3.Dot(offset, toward);
                acrossIt[index] = Vector3.Dot(offset, across);
            }

            // The nearest the ball comes along the line from each step on, so the camera never passes where the ball will be.
            double[] alongUsed = new double[steps + 1];
            alongUsed[steps] = alongWay[steps];
            // This is a suffix minimum. Capping the camera by it keeps it Closest short of any
            // point the ball has yet to reach, even when the ball rolls back.
            for (int index = steps - 1; index >= 0; index--) alongUsed[index] = Math.Min(alongWay[index], alongUsed[index + 1]);

            Vector3 towardCamera = Flat(camera - start);
            // The starting height is measured over the ground beneath the camera, so all the
            // height targets are heights above ground.
            double heldLine = Vector3.Dot(towardCamera, toward), heldSide = Vector3.Dot(towardCamera, across), heldHeight = camera.y - groundAt(camera);

            // A flagstick close to the line and ahead of the camera caps how far along the camera goes, and steps it
            // to the side away from the stick as it nears that cap.
            float flagSide = 0f;
            double flagFeasible = double.PositiveInfinity;
            if (flag.HasValue)
            {
                Vector3 sideOfIt = Flat(flag.Value - start);
                double sideLine = Vector3.Dot(sideOfIt, toward), sideAcross = Vector3.Dot(sideOfIt, across);
                // Only a stick within FlagClearance of the line and ahead of the camera counts.
                if (Math.Abs(sideAcross) < FlagClearance && sideLine > heldLine)
                {
                    // The cap never falls behind where the camera stands, so the camera is never
                    // sent backward.
                    flagFeasible = Math.Max(heldLine, sideLine - FlagClearance);
                    // The step goes to the side opposite the stick; a stick exactly on the line
                    // sends the camera to the negative side.
                    flagSide = sideAcross >= 0d ? -FlagSideStep : FlagSideStep;
                }
            }

            // Until it sets off the camera holds where it stands. After that it keeps behind the ball, easing from the
            // in-the-air distance and height to the at-rest ones around the landing.
            double[] lineWanted = new double[steps + 1], acrossWanted = new double[steps + 1], heightWanted = new double[steps + 1];
            for (int index = 0; index <= steps; index++)
            {
                if (index <= settled)
                {
                    lineWanted[index] = heldLine;
                    acrossWanted[index] = heldSide;
                    heightWanted[index] = heldHeight;
                    continue;
                }

                // The settle runs from SettleBefore before the landing to SettleAfter after it,
                // which is a 1.8 s ease.
                double towardRest = SmoothStep((index * Step - (flightTime - SettleBefore)) / (SettleBefore + SettleAfter));
                double backFree = shape.BehindInTheAir + (shape.BehindAtRest - shape.BehindInTheAir) * towardRest;
                // The camera never goes behind where it started. Otherwise it takes the lowest of
                // three: backFree behind the ball, Closest short of the ball's remaining way, and
                // the flag cap.
                lineWanted[index] = Math.Max(heldLine, Math.Min(Math.Min(alongWay[index] - backFree, alongUsed[index] - shape.Closest), flagFeasible));
                // The side step grows from 0 to full over the last FlagSideOver before the flag
                // cap. With no flag the cap is infinite, so the term is 0.
                acrossWanted[index] = acrossIt[index] * shape.AcrossShare + flagSide * SmoothStep(1d - (flagFeasible - lineWanted[index]) / FlagSideOver);
                heightWanted[index] = shape.HeightInTheAir + (shape.HeightAtRest - shape.HeightInTheAir) * towardRest;
            }
            double[] line = Follow(lineWanted, heldLine, shape.TopSpeed, shape.Acceleration);
            double[] aside = Follow(acrossWanted, heldSide, shape.AcrossSpeed, shape.AcrossAcceleration);
            double[] rising = Follow(heightWanted, heldHeight, shape.UpSpeed, shape.UpAcceleration);

            // Cut off at the first still step after the trajectory ends.
            int end = steps;
            // The search starts at the end of the trajectory, and not before the camera sets off,
            // so a pause during flight or the hold cannot end the plan early. If nothing stays
            // still, all steps are kept.
            for (int index = Math.Min(steps, Math.Max(settled + 1, (int)Math.Ceiling(totalTime / Step))); index < steps; index++)
            {
                if (Math.Abs(line[index + 1] - line[index]) < 1e-4 && Math.Abs(aside[index + 1] - aside[index]) < 1e-4
                    && Math.Abs(rising[index + 1] - rising[index]) < 1e-4) { end = index; break; }
            }

            // The places over the ground, and the ground beneath each.
            Vector3[] places = new Vector3[end + 1];
            float[] grounds = new float[end + 1];
            for (int index = 0; index <= end; index++)
            {
                places[index] = start + toward * (float)line[index] + across * (float)aside[index];
                grounds[index] = groundAt(places[index]);
            }

            int groundSpan = Math.Max(1, (int)Math.Round(GroundSmoothing / Step));
            // Heights are taken relative to the ground at set-off, so the first held places stay
            // exactly at camera.y.
            float restGround = Smoothed(grounds, settled, groundSpan);
            float[] fallen = new float[end + 1];
            for (int index = 0; index <= end; index++)
            {
                float groundAtBall = index <= settled ? restGround : Smoothed(grounds, index, groundSpan);
                // The ground term is a 0.5 s average either way, which keeps bumps in the terrain
                // from shaking the eye.
                places[index].y = camera.y + (groundAtBall - restGround) + (float)(rising[index] - heldHeight);
                if (index > settled)
                {
                    // How far the eye sits too low, over the ground or by what shortOf reports.
                    fallen[index] = Mathf.Max(0f, Mathf.Max(grounds[index] + shape.LowestOverGround - places[index].y, shortOf(places[index])));
                }
            }
            float[] lifts = HoleFlyover.Lifts(fallen, Math.Max(1, (int)Math.Round(LiftTime / Step)));
            // The lift fades in over LiftTime after set-off, so it does not jump the camera at the
            // moment it sets off.
            for (int index = settled + 1; index <= end; index++) places[index].y += lifts[index] * (float)SmoothStep((index - settled) * Step / LiftTime);

            return new FairwayFlight(places, shape.SetsOff);
        }

        /// <summary>How a place chases what is wanted of it, at no more than a top speed and an acceleration.
        ///
        /// The pace is the fastest that can still stop in time - the square root of twice the acceleration times the
        /// distance still to cover, capped at the top speed.</summary>
        public static double[] Follow(double[] wanted, double from, double topSpeed, double acceleration)
        {
            double[] path = new double[wanted.Length];
            double place = from, velocity = 0d;
            for (int index = 0; index < wanted.Length; index++)
            {
                double gap = wanted[index] - place;
                // v = sqrt(2·a·d) is the speed that can stop in distance d. For example, a = 16
                // and d = 2 gives 8, below the top speed of 55.
                double pace = Math.Min(topSpeed, Math.Sqrt(2d * acceleration * Math.Abs(gap)));
                double wantedVelocity = Math.Sign(gap) * pace;
                double change = acceleration * Step;

                // A place all but there, moving too slowly to carry a step, stops.
                if (Math.Abs(gap) < 1e-3 && Math.Abs(velocity) <= change) { velocity = 0d; place += velocity * Step; path[index] = place; continue; }

                // The velocity change is clamped to acceleration × Step each step, which is 0.32
                // per step at an acceleration of 16.
                velocity += Math.Max(-change, Math.Min(change, wantedVelocity - velocity));
                place += velocity * Step;
                path[index] = place;
            }
            return path;
        }

        static float Smoothed(float[] values, int i, int spread)
        {
            // The window is clipped at both ends, and the average divides by the number of values
            // actually summed.
            int lo = Math.Max(0, i - spread), hi = Math.Min(values.Length - 1, i + spread);
            float sum = 0f;
            for (int k = lo; k <= hi; k++) sum += values[k];
            return sum / (hi - lo + 1);
        }

        /// <summary>
        /// The input is clamped to 0..1, so callers can pass ratios that run past either end.
        /// </summary>
        static double SmoothStep(double t) { t = Math.Max(0d, Math.Min(1d, t)); return t * t * (3d - 2d * t); }
        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        public sealed class Shape
        {
            public double SetsOff;
            public float BehindInTheAir, BehindAtRest, Closest, HeightInTheAir, HeightAtRest, LowestOverGround;
            public float TopSpeed, Acceleration, AcrossShare, AcrossSpeed, AcrossAcceleration, UpSpeed, UpAcceleration;

            /// <summary>A full shot down the fairway.</summary>
            public static readonly Shape Fairway = new Shape { SetsOff = FairwayFlight.SetsOff, BehindInTheAir = FairwayFlight.BehindInTheAir, BehindAtRest = FairwayFlight.BehindAtRest,
                Closest = FairwayFlight.Closest, HeightInTheAir = FairwayFlight.HeightInTheAir, HeightAtRest = FairwayFlight.HeightAtRest, LowestOverGround = FairwayFlight.LowestOverGround,
                TopSpeed = FairwayFlight.TopSpeed, Acceleration = FairwayFlight.Acceleration, AcrossShare = FairwayFlight.AcrossShare, AcrossSpeed = FairwayFlight.AcrossSpeed,
                AcrossAcceleration = FairwayFlight.AcrossAcceleration, UpSpeed = FairwayFlight.UpSpeed, UpAcceleration = FairwayFlight.UpAcceleration };

            /// <summary>A chip, with the distances, heights and speeds scaled down to its size.</summary>
            public static readonly Shape Chip = new Shape { SetsOff = 0.35, BehindInTheAir = 6f, BehindAtRest = 4.5f, Closest = 2.5f,
                HeightInTheAir = 3f, HeightAtRest = 2f, LowestOverGround = 1f, TopSpeed = 14f, Acceleration = 9f, AcrossShare = 0.7f,
                AcrossSpeed = 5f, AcrossAcceleration = 4f, UpSpeed = 1.5f, UpAcceleration = 1.5f };
        }
    }
}
