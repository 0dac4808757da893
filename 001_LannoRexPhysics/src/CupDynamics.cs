/*
 * Takes a ball that reaches the cup from ground play, simulates it at a fine step, and returns
 * either a ball on the cup floor or an exit state at the rim. TryEnter finds where a step first
 * crosses the opening. Trace then switches among three modes: free flight under gravity, rolling
 * over the rim's edge in angle coordinates integrated with RK4 through RimDerivative, and rolling
 * down the wall. It moves between them as contact is gained or lost. Apart from two refusals at
 * the start, every ending goes through FinishHole or FinishExit, which fill in the Result and
 * append a last sample.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Physics inside the cup: rolling around its rim, down its wall, onto its floor and the
    /// lip-outs, traced at the trajectory cadence rather than folded into the coarse ball state.
    /// </summary>
    public static class CupDynamics
    {
        /// <summary>
        /// The ball centre can come no closer to the cup axis's wall than Radius minus the ball
        /// radius, which Trace uses as its wall limit.
        /// </summary>
        public const double Radius = 0.054;
        /// <summary>
        /// A ball whose lowest point reaches cup.Y minus Depth while inside the wall is holed.
        /// </summary>
        public const double Depth = 0.102;
        /// <summary>
        /// Used as the ratio of the ball's moment of inertia to mass times radius squared, so
        /// rolling straight down the wall accelerates at gravity divided by 1.4.
        /// </summary>
        const double Inertia = 0.4;
        /// <summary>
        /// Fraction of the normal speed kept when a falling ball bounces off the rim's edge below
        /// rim height.
        /// </summary>
        const double RimRestitution = 0.32;
        /// <summary>
        /// Cap on simulated time in the cup; a trace still running at this point is settled by the
        /// code after the loop.
        /// </summary>
        const double MaxCupTime = 3.0;

        /// <summary>
        /// Position is the ball's lowest point, one ball radius below its centre, and Phase tells
        /// which mode produced the point.
        /// </summary>
        public readonly struct Sample
        {
            public Sample(double time, Vec3 position, Vec3 velocity, BallPhase phase)
            {
                Time = time;
                Position = position;
                Velocity = velocity;
                Phase = phase;
            }

            public double Time { get; }
            public Vec3 Position { get; }
            public Vec3 Velocity { get; }
            public BallPhase Phase { get; }
        }

        /// <summary>
        /// ResultKind stays Miss, the enum's default, only when Trace refuses the ball at the
        /// start; ExitState is then the incoming state and Samples is empty.
        /// </summary>
        public sealed class Result
        {
            public Outcome ResultKind { get; internal set; }
            public GroundState ExitState { get; internal set; }
            public double Duration { get; internal set; }
            /// <summary>
            /// Set once the ball reaches the wall, from the rim or from flight; on leaving it
            /// decides between HoleLipOut and RimLipOut.
            /// </summary>
            public bool EnteredHole { get; internal set; }
            public bool Captured => ResultKind == Outcome.Holed;
            public List<Sample> Samples { get; } = new List<Sample>(128);
        }

        public enum Outcome
        {
            Miss,
            Holed,
            RimLipOut,
            HoleLipOut,
            OverCup
        }

        /// <summary>
        /// Whether the step from <paramref name="before"/> to <paramref name="after"/> crosses into
        /// the cup opening while moving inward near rim height, with the crossing fraction.
        /// </summary>
        public static bool TryEnter(Vec3 before, Vec3 after, Vec3 cup, out double fraction)
        {
            fraction = 0;
            double ax = before.X - cup.X;
            double az = before.Z - cup.Z;
            double bx = after.X - before.X;
            double bz = after.Z - before.Z;
            // Solves |offset + f·step|² = Radius² in the horizontal plane as a f² + b f + c = 0,
            // where offset is before relative to the cup.
            double a = bx * bx + bz * bz;
            double b = 2 * (ax * bx + az * bz);
            double c = ax * ax + az * az - Radius * Radius;
            // No horizontal motion, a start already on or inside the circle (c at or below zero),
            // or a step not closing on the axis (b at or above zero) cannot enter.
            if (a < 1e-14 || c <= 0.0 || b >= 0.0)
                return false;
            double discriminant = b * b - 4.0 * a * c;
            if (discriminant < 0.0)
                return false;
            // The smaller root is the first crossing: a ball 0.1 from the centre stepping 0.1
            // straight in gives a 0.01, b -0.02, c 0.007084, discriminant 0.00011664 and fraction
            // (0.02 - 0.0108) / 0.02 = 0.46, which is 0.054 from the centre.
            fraction = (-b - Math.Sqrt(discriminant)) / (2.0 * a);
            // Also rejects a crossing whose interpolated height is a ball radius or more from rim
            // height.
            return fraction >= 0.0 && fraction <= 1.0
                && Math.Abs(before.Y + (after.Y - before.Y) * fraction - cup.Y) < GolfBall.Radius;
        }

        /// <summary>
        /// Runs the ball through the cup from where it is handed over: rolling on the rim, falling
        /// through the opening, riding the wall and either settling on the floor or leaving again.
        /// </summary>
        public static Result Trace(GroundState incoming, Vec3 cup, double gravity, double timeStep, double sampleInterval)
        {
            var result = new Result();
            double b = GolfBall.Radius;
            // Whatever timeStep is passed, the step is clamped to between 1/10000 and 1/1000.
            double dt = Math.Min(1.0 / 1000.0, Math.Max(1.0 / 10000.0, timeStep));

            Vec3 direction = (incoming.Position - cup).Horizontal.Normalized;
            // A ball on the axis gives no usable unit direction, so the incoming state is returned
            // as a Miss.
            if (direction.SqrMagnitude < 0.5)
            {
                result.ExitState = incoming;
                return result;
            }
            Vec3 tangent = new Vec3(-direction.Z, 0, direction.X);
            double heading = Math.Atan2(direction.Z, direction.X);
            // phi is radial speed over the ball radius, negative when moving toward the axis;
            // theta is sideways speed over the ball radius with its sign flipped.
            double phi = Vec3.Dot(incoming.Velocity, direction) / b;
            double theta = -Vec3.Dot(incoming.Velocity, tangent) / b;
            double omegaZ = incoming.Spin.Y;
            // A ball not moving inward is handed back untouched, again a Miss with no samples.
            if (phi >= 0.0)
            {
                result.ExitState = incoming;
                return result;
            }

            // angle places the centre around the rim's edge: pi/2 is straight above it and 0 is
            // level with it against the wall, so the trace starts on top of the rim.
            double angle = Math.PI / 2.0;
            double time = 0;
            double nextSample = 0;
            // onRim true is the wall mode, sampled as CupWall; onRim and falling both false is
            // rolling over the edge.
            bool onRim = false;
            bool falling = false;
            bool hitsLip = false;
            // position holds the ball centre, one radius above the incoming ground point.
            Vec3 position = incoming.Position + Vec3.Up * b;
            Vec3 velocity = incoming.Velocity;
            // On top of the edge contact holds only while gravity exceeds the centripetal need
            // b·phi², so a ball with speed squared over radius above gravity starts in flight.
            double crossing = gravity - b * phi * phi;
            if (crossing <= 0.0)
                falling = true;
            Record(result, 0, incoming.Position, incoming.Velocity, falling ? BallPhase.Flight : BallPhase.CupRim);
            while (time < MaxCupTime)
            {
                time += dt;
                if (falling)
                {
                    // Exact update for constant gravity; no drag acts in the cup.
                    position += velocity * dt - Vec3.Up * (0.5 * gravity * dt * dt);
                    velocity -= Vec3.Up * (gravity * dt);
                    Vec3 fromCenter = (position - cup).Horizontal;
                    double horizontalDistance = fromCenter.Magnitude;
                    Vec3 outward = horizontalDistance > 1e-9 ? fromCenter / horizontalDistance : direction;
                    // Largest horizontal distance the centre can reach without overlapping the
                    // wall.
                    double limit = Radius - b;
                    if (position.Y <= cup.Y && horizontalDistance >= limit)
                    {
                        Vec3 tangentNow = new Vec3(-outward.Z, 0, outward.X);
                        if (Math.Abs(Vec3.Dot(velocity, tangentNow)) < 0.05)
                        {
                            // Little sideways motion: turn back the outward push and keep the
                            // ball inside the wall.
                            double into = Vec3.Dot(velocity, outward);
                            if (into > 0.0)
                                velocity -= outward * (1.15 * into);
                            // Pinned just inside the limit, so the next step's >= test sees the
                            // ball inside unless it moves outward again.
                            position = cup + outward * (limit - 1e-5) + Vec3.Up * (position.Y - cup.Y);
                            if (time >= nextSample)
                            {
                                Record(result, time, position - Vec3.Up * b, velocity, BallPhase.Flight);
                                nextSample += sampleInterval;
                            }
                        }
                        else
                        {
                            // Otherwise the ball takes to the cup wall.
                            heading = Math.Atan2(outward.Z, outward.X);
                            // Wall mode keeps the centre's height over the rim as b·tan(angle), so
                            // this angle matches the current height; phi becomes vertical speed
                            // over the ball radius.
                            angle = Math.Atan((position.Y - cup.Y) / b);
                            phi = velocity.Y / b;
                            theta = -Vec3.Dot(velocity, tangentNow) / b;
                            onRim = true;
                            falling = false;
                            result.EnteredHole = true;
                            position = cup + outward * limit + Vec3.Up * (b * Math.Tan(angle));
                            Record(result, time, position - Vec3.Up * b,
                                tangentNow * (-b * theta) + Vec3.Up * (b * phi), BallPhase.CupWall);
                        }
                    }
                    else
                    {
                        // Above the opening or outside the wall: test contact with the rim's edge.
                        double angleFromRimCenter = Math.Sqrt(
                            (horizontalDistance - Radius) * (horizontalDistance - Radius)
                            + (position.Y - cup.Y) * (position.Y - cup.Y));
                        // angleFromRimCenter is the distance from the centre to the rim edge in
                        // the vertical plane through the ball, so b or less is contact; inbound is
                        // true when moving away from the axis.
                        bool inbound = Vec3.Dot(velocity, outward) > 0.0;
                        // Only the first edge contact is handled; hitsLip also gates the knock-off
                        // exit further down.
                        if (inbound && angleFromRimCenter <= b && !hitsLip)
                        {
                            hitsLip = true;
                            if (position.Y >= cup.Y)
                            {
                                // Striking the edge at or above rim height: the ball lips out.
                                Vec3 exit = cup + outward * (Radius + b * 0.05);
                                Vec3 outboundNow = velocity.Horizontal;
                                return FinishExit(result, time, exit, outboundNow * 0.78, Vec3.Zero,
                                    Outcome.RimLipOut);
                            }
                            // Below rim height the ball reflects off the edge point: the normal
                            // component is reversed and scaled by RimRestitution, then the centre
                            // is put exactly one ball radius away.
                            Vec3 center = cup + outward * Radius;
                            Vec3 away = (position - center).Normalized;
                            double inwardSpeed = Vec3.Dot(velocity, away);
                            if (inwardSpeed < 0.0)
                                velocity -= away * ((1.0 + RimRestitution) * inwardSpeed);
                            position = center + away * b;
                        }
                        // The lowest point reaching the floor inside the wall holes the ball.
                        if (position.Y - b <= cup.Y - Depth && horizontalDistance <= limit + 1e-4)
                            return FinishHole(result, time, cup, position, velocity);
                        // Moving outward clear of the rim and above it: the ball passes over the cup.
                        if (horizontalDistance > Radius + b * 0.25 && position.Y >= cup.Y + b && inbound)
                        {
                            Vec3 over = new Vec3(position.X, cup.Y, position.Z);
                            return FinishExit(result, time, over, new Vec3(velocity.X, 0, velocity.Z), incoming.Spin,
                                Outcome.OverCup);
                        }
                        // Knocked off the rim's edge and carried past it: the ball lips out.
                        if (horizontalDistance > Radius + b && hitsLip && position.Y < cup.Y + b)
                        {
                            Vec3 over = new Vec3(position.X, cup.Y, position.Z);
                            return FinishExit(result, time, over, new Vec3(velocity.X, 0, velocity.Z) * 0.6, Vec3.Zero,
                                Outcome.RimLipOut);
                        }
                        if (time >= nextSample)
                        {
                            Record(result, time, position - Vec3.Up * b, velocity, BallPhase.Flight);
                            nextSample += sampleInterval;
                        }
                    }
                }
                else
                {
                    if (!onRim)
                    {
                        // Classic RK4 on the five rim coordinates, in the order RimState stores
                        // them.
                        var state = new RimState(heading, angle, phi, omegaZ, theta);
                        RimState k1 = RimDerivative(state, gravity);
                        RimState k2 = RimDerivative(state + k1 * (dt * 0.5), gravity);
                        RimState k3 = RimDerivative(state + k2 * (dt * 0.5), gravity);
                        RimState k4 = RimDerivative(state + k3 * dt, gravity);
                        RimState next = state + (k1 + k2 * 2.0 + k3 * 2.0 + k4) * (dt / 6.0);
                        heading = next.A;
                        angle = next.B;
                        phi = next.W1;
                        omegaZ = next.W2;
                        theta = next.W3;
                        // Rolled back over the top while moving outward: the ball leaves at the
                        // rim with speed from phi and theta and only its vertical spin.
                        if (angle >= Math.PI / 2.0 && phi > 0.0)
                        {
                            Vec3 outward = new Vec3(Math.Cos(heading), 0, Math.Sin(heading));
                            Vec3 outboundTangent = new Vec3(-outward.Z, 0, outward.X);
                            Vec3 outboundVelocity = outward * (b * phi) - outboundTangent * (b * theta);
                            return FinishExit(result, time, cup + outward * Radius, outboundVelocity,
                                Vec3.Up * omegaZ, result.EnteredHole ? Outcome.HoleLipOut : Outcome.RimLipOut);
                        }
                        // At angle 0 the centre is level with the edge and touching the wall,
                        // where wall mode takes over.
                        if (angle <= 0.0)
                        {
                            angle = 0.0;
                            onRim = true;
                            result.EnteredHole = true;
                        }
                        else
                        {
                            double cradleRadius = Radius - b * Math.Cos(angle);
                            // Net inward pull on the edge from gravity and circling, less the
                            // centripetal need b·phi²; at zero or below the contact cannot hold,
                            // so position and velocity are rebuilt from the rim coordinates and
                            // the ball flies.
                            double inwardAcceleration = gravity * Math.Sin(angle) - b * phi * phi
                                + b * b * theta * theta * Math.Cos(angle) / cradleRadius;
                            if (inwardAcceleration <= 0.0)
                            {
                                Vec3 outward = new Vec3(Math.Cos(heading), 0, Math.Sin(heading));
                                Vec3 across = new Vec3(-outward.Z, 0, outward.X);
                                position = cup + outward * cradleRadius + Vec3.Up * (b * Math.Sin(angle));
                                velocity = outward * (b * phi * Math.Sin(angle)) - across * (b * theta)
                                    + Vec3.Up * (b * phi * Math.Cos(angle));
                                falling = true;
                            }
                        }
                    }
                    else
                    {
                        double radialDistance = Radius - b;
                        // Gravity alone gives a vertical acceleration of gravity/1.4 here, and the
                        // omegaZ·theta term couples vertical spin to the circling speed.
                        double inwardAcceleration = -Inertia * b * omegaZ * theta / (1.0 + Inertia) / radialDistance
                            - gravity / (b * (1.0 + Inertia));
                        double angularAcceleration = b * phi * theta / radialDistance;
                        phi += inwardAcceleration * dt;
                        omegaZ += angularAcceleration * dt;
                        // heading turns by the sideways speed b·theta over the circle radius
                        // Radius - b.
                        heading += -b * theta / radialDistance * dt;
                        // Adding phi·dt to tan(angle) moves the centre height b·tan(angle) by
                        // b·phi·dt.
                        angle = Math.Atan(Math.Tan(angle) + phi * dt);
                        // Rising back to rim height returns the ball to rolling over the edge.
                        if (angle >= 0.0 && phi > 0.0)
                        {
                            angle = 0;
                            onRim = false;
                        }
                        // The centre one radius above the floor means the lowest point has landed.
                        if (b * Math.Tan(angle) <= -Depth + b)
                        {
                            Vec3 center = cup + new Vec3(Math.Cos(heading), 0, Math.Sin(heading))
                                * radialDistance + Vec3.Up * (-Depth + b);
                            return FinishHole(result, time, cup, center, Vec3.Zero);
                        }
                    }
                    // Contact-mode samples are rebuilt from the coordinates with the same formulas
                    // the mode switches use.
                    if (time >= nextSample)
                    {
                        double radial = onRim ? Radius - b : Radius - b * Math.Cos(angle);
                        double height = onRim ? b * Math.Tan(angle) : b * Math.Sin(angle);
                        Vec3 outward = new Vec3(Math.Cos(heading), 0, Math.Sin(heading));
                        Vec3 across = new Vec3(-outward.Z, 0, outward.X);
                        Vec3 sampleVelocity = onRim
                            ? (across * (-b * theta) + Vec3.Up * (b * phi))
                            : (outward * (b * phi * Math.Sin(angle)) - across * (b * theta)
                               + Vec3.Up * (b * phi * Math.Cos(angle)));
                        Record(result, time, cup + outward * radial + Vec3.Up * (height - b),
                            sampleVelocity, onRim ? BallPhase.CupWall : BallPhase.CupRim);
                        nextSample += sampleInterval;
                    }
                }
            }
            // Time ran out: a ball held on the wall below the rim counts as holed, and any other
            // leaves at the rim with no speed.
            if (onRim && angle < 0.0)
            {
                Vec3 outward = new Vec3(Math.Cos(heading), 0, Math.Sin(heading));
                Vec3 center = cup + outward * (Radius - b) + Vec3.Up * (b * Math.Tan(angle));
                return FinishHole(result, time, cup, center, Vec3.Zero);
            }
            Vec3 exitDirection = new Vec3(Math.Cos(heading), 0, Math.Sin(heading));
            return FinishExit(result, time, cup + exitDirection * Radius, Vec3.Zero, Vec3.Zero,
                result.EnteredHole ? Outcome.HoleLipOut : Outcome.RimLipOut);
        }

        private static Result FinishHole(Result result, double elapsed, Vec3 cup, Vec3 center, Vec3 velocity)
        {
            // The lowest point is set on the floor under the last horizontal position.
            Vec3 center2 = new Vec3(center.X, cup.Y - Depth, center.Z);
            result.ResultKind = Outcome.Holed;
            result.Duration = elapsed;
            result.EnteredHole = true;
            Record(result, elapsed, center2, velocity, BallPhase.CupBottom);
            // Only the position is set; velocity and spin keep their defaults.
            result.ExitState = new GroundState { Position = center2 };
            return result;
        }

        private static Result FinishExit(Result result, double elapsed, Vec3 position, Vec3 velocity,
            Vec3 spin, Outcome outcome)
        {
            result.ResultKind = outcome;
            result.Duration = elapsed;
            result.ExitState = new GroundState { Position = position, Velocity = velocity, Spin = spin };
            // The last sample is tagged Roll whatever the outcome.
            Record(result, elapsed, position, velocity, BallPhase.Roll);
            return result;
        }

        private static void Record(Result result, double time, Vec3 position, Vec3 velocity, BallPhase phase)
        {
            result.Samples.Add(new Sample(time, position, velocity, phase));
        }

        /// <summary>
        /// A is heading around the cup, B the angle about the edge, W1 phi, W2 omegaZ and W3 theta;
        /// the operators give RK4 its vector arithmetic.
        /// </summary>
        private readonly struct RimState
        {
            public readonly double A;
            public readonly double B;
            public readonly double W1;
            public readonly double W2;
            public readonly double W3;

            public RimState(double a, double b, double w1, double w2, double w3)
            {
                A = a;
                B = b;
                W1 = w1;
                W2 = w2;
                W3 = w3;
            }

            public static RimState operator +(RimState x, RimState y)
                => new RimState(x.A + y.A, x.B + y.B, x.W1 + y.W1, x.W2 + y.W2, x.W3 + y.W3);

            public static RimState operator *(RimState x, double f)
                => new RimState(x.A * f, x.B * f, x.W1 * f, x.W2 * f, x.W3 * f);
        }

        /// <summary>
        /// r is the centre's horizontal distance from the cup axis at angle B.
        /// </summary>
        private static RimState RimDerivative(RimState s, double g)
        {
            double b = GolfBall.Radius;
            double sin = Math.Sin(s.B);
            double cos = Math.Cos(s.B);
            double r = Radius - b * cos;
            double da = -b * s.W3 / r;
            double dw1 = b * s.W3 * ((1.0 + Inertia) * s.W3 * sin - Inertia * s.W2 * cos) / ((1.0 + Inertia) * r)
                - g * cos / (b * (1.0 + Inertia));
            double dw2 = Radius * s.W1 * s.W3 / r;
            double dw3 = -s.W1 * s.W3 * sin * b / r - Inertia * s.W1 * s.W2 / (1.0 + Inertia);
            // The rate of B is W1 itself, which makes phi the rate of angle.
            return new RimState(da, s.W1, dw1, dw2, dw3);
        }
    }
}
