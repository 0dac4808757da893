/*
 * Models inflatable targets as concentric tube rings, an optional arch offset from the centre
 * along a forward direction, and a cushioning floor disc as wide as the first ring. AddTarget
 * appends each part to flat lists tagged with its target number. Interact resolves the one ring or
 * arch tube the ball overlaps most deeply with a soft, speed-dependent bounce, and tries the floor
 * cushion only when no tube overlaps. TryFind reports the nearest part within a small gap without
 * changing state.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
namespace LannoRex.Physics {
    public sealed class InflatableField : IObstacleField {
        const double VinylRestitution = 0.2;
        const double VinylSoftSpeed = 4;
        const double VinylTangentialKeep = 0.15;
        const double VinylKnockSpeed = 0.5;
        const double RollOffLevel = 0.9986;
        const double RollOffPush = 0.1;
        const double FloorKeep = 0.12;
        const double FloorSpinKeep = 0.2;
        const double FloorFrom = 3;
        const double FloorDescent = 0.2;
        const double RefusalReach = 0.05;
        /// <summary>
        /// Each target owns a block of 16 obstacle ids: rings use their layout index within the
        /// block, the arch uses 8 and the floor 9, so target 2's arch reports 2 * 16 + 8 = 40.
        /// </summary>
        const int IdsPerTarget = 16;
        const int ArchId = 8;
        const int FloorId = 9;
        readonly Func<double, double, double>  _groundHeight;
        readonly List<Ring>  _rings = new List<Ring>();
        readonly List<Arch>  _arches = new List<Arch>();
        readonly List<Floor>  _floors = new List<Floor>();
        public InflatableField(Func<double, double, double>  groundHeight) => _groundHeight =  groundHeight ?? throw new ArgumentNullException(nameof(groundHeight));
        public int TargetCount  { get; private set; }
        public int AddTarget(double x, double z, double baseY, double radius, double forwardX, double forwardZ) {
            int target = TargetCount++;
            for (int index = 0; index < InflatableLayout.Rings.Length; index++) {
                InflatableRing ring = InflatableLayout.Rings[index];
                _rings.Add(new Ring { Target = target, Index = index, X = x, Z = z, Core = radius * ring.Share, Tube = ring.Tube });
            }
            _floors.Add(new Floor { Target = target, X = x, Z = z, Radius = radius * InflatableLayout.Rings[0].Share });
            double length = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // A forward vector shorter than 1e-9 gives no direction to place the arch, so that
            // target gets rings and floor only.
            if (length > 1e-9) {
                forwardX /= length;
                forwardZ /= length;
                double setBack = InflatableLayout.ArchSetBack(radius);
                // Right is the unit forward turned a quarter turn in the ground plane, so forward
                // (1, 0) gives right (0, -1); the arch spans along this axis.
                _arches.Add(new Arch {
                    Target = target, X = x + forwardX * setBack, Z = z + forwardZ * setBack, BaseY = baseY,
                    RightX = forwardZ, RightZ = -forwardX, Radius = InflatableLayout.ArchRadius(radius), Tube = InflatableLayout.ArchTube(radius)
                });
            }
            return target;
        }
        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            Vec3 ball = state.Position + new Vec3(0, GolfBall.Radius, 0);
            double deepestOverlap = 0;
            Vec3 nearest = Vec3.Zero, normal = Vec3.Zero, inward = Vec3.Zero;
            double partReach = 0;
            int obstacleId = -1;
            foreach (Ring candidate in _rings) {
                double dx = ball.X - candidate.X, dz = ball.Z - candidate.Z;
                double radialDistance = Math.Sqrt(dx * dx + dz * dz);
                double ballReach = candidate.Tube + GolfBall.Radius;
                // Positions mark the bottom of the ball, so the centre is lifted by its radius. A
                // ring is skipped when that centre's plan distance from the centreline exceeds
                // tube plus ball radius, or when it sits over the ring centre, where no radial
                // direction exists.
                if (radialDistance < 1e-6 || Math.Abs(radialDistance - candidate.Core) > ballReach) continue;
                double cx = candidate.X + (dx / radialDistance) * candidate.Core;
                double cz = candidate.Z + (dz / radialDistance) * candidate.Core;
                // The nearest centreline point lies toward the ball at the core radius, at ground
                // height there plus the tube radius, so each tube rests on the terrain.
                Vec3 core = new Vec3(cx, _groundHeight(cx, cz) + candidate.Tube, cz);
                Vec3 radial = new Vec3(-(dx / radialDistance), 0, -(dz / radialDistance));
                Consider(ball, core, ballReach, candidate.Target * IdsPerTarget + candidate.Index, radial, ref deepestOverlap, ref nearest, ref normal, ref partReach, ref inward, ref obstacleId);
            }
            foreach (Arch arch in _arches) {
                double dx = ball.X - arch.X, dz = ball.Z - arch.Z;
                double across = dx * arch.RightX + dz * arch.RightZ;
                double rise = ball.Y - (arch.BaseY + arch.Tube);
                double ballReach = arch.Tube + GolfBall.Radius;
                // This cross term is the ball's offset along the forward axis, out of the arch's
                // plane; a ball farther than tube plus ball radius from that plane cannot touch
                // the arch.
                if (Math.Abs(dx * arch.RightZ - dz * arch.RightX) > ballReach) continue;
                // Rise is clamped at zero so a ball below the base tube centre is measured against
                // the foot: rise 0 with positive across gives angle 0 and a core at the foot on
                // the right side.
                double angle = Math.Atan2(Math.Max(0, rise), across);
                Vec3 core = new Vec3(arch.X + arch.RightX * arch.Radius * Math.Cos(angle), arch.BaseY + arch.Tube + arch.Radius * Math.Sin(angle), arch.Z + arch.RightZ * arch.Radius * Math.Cos(angle));
                Vec3 sideways = new Vec3(arch.RightZ, 0, -arch.RightX);
                Consider(ball, core, ballReach, arch.Target * IdsPerTarget + ArchId, sideways, ref deepestOverlap, ref nearest, ref normal, ref partReach, ref inward, ref obstacleId);
            }
            if (obstacleId >= 0) {
                double speedBefore = state.Velocity.Magnitude;
                double intoNormal = Math.Max(0, -Vec3.Dot(state.Velocity, normal));
                // Restitution falls as impact speed rises: 0.2 at zero speed into the surface, and
                // 0.2 / (1 + 4 / 4) = 0.1 at speed 4.
                double restitution = VinylRestitution / (1 + intoNormal / VinylSoftSpeed);
                // Below 0.5 into the surface the tangential velocity is kept whole; harder hits
                // keep 15 percent of it.
                bool hardHit = intoNormal >= VinylKnockSpeed;
                if (!SolidBounce.Apply(ref state, normal, restitution, hardHit ? VinylTangentialKeep : 1)) return false;
                // A soft contact with a normal within about 3 degrees of straight up means the
                // ball is on a tube's crown; it gets a 0.1 push along that part's inward
                // direction.
                if (!hardHit && normal.Y > RollOffLevel) state.Velocity += inward * RollOffPush;
                Vec3 centerAfter = nearest + normal * partReach;
                // The ball centre is set exactly at contact distance from the core along the
                // normal, clearing the overlap, then lowered back to a bottom-of-ball position.
                state.Position = centerAfter - new Vec3(0, GolfBall.Radius, 0);
                contact = new ObstacleContact(ObstacleKind.Inflatable, obstacleId, state.Position, speedBefore);
                return true;
            }
            return Cushion(previousPosition, ref state, out contact);
        }
        bool Cushion(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            double speedBefore = state.Velocity.Magnitude;
            if (speedBefore < FloorFrom || state.Velocity.Y > -FloorDescent) return false;
            foreach (Floor floor in _floors) {
                double dx = state.Position.X - floor.X, dz = state.Position.Z - floor.Z;
                if (dx * dx + dz * dz > floor.Radius * floor.Radius) continue;
                double reach = state.Position.Y - _groundHeight(state.Position.X, state.Position.Z);
                double drop = previousPosition.Y - state.Position.Y;
                // The ball must sit above ground by at most 1.5 times this step's drop plus 1e-4:
                // a 0.2 drop allows up to 0.3001. Failing this returns false without trying later
                // floors.
                if (reach <= 0 || reach > Math.Max(drop, 0) * 1.5 + 1e-4) return false;
                state.Velocity *= FloorKeep;
                state.SpinRate *= FloorSpinKeep;
                contact = new ObstacleContact(ObstacleKind.SoftFloor, floor.Target * IdsPerTarget + FloorId, state.Position, speedBefore);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A part replaces the running best only when its overlap, reach minus core-to-centre
        /// distance, is positive and strictly deeper, so on a tie the earlier part wins and rings
        /// beat arches. A centre lying on the core is skipped since no normal can be formed.
        /// </summary>
        static void Consider(Vec3 center, Vec3 core, double partReach, int partId, Vec3 partInward, ref double deepest, ref Vec3 nearest, ref Vec3 normal, ref double reach, ref Vec3 inward, ref int id) {
            Vec3 toward = center - core;
            double distance = toward.Magnitude;
            double overlap = partReach - distance;
            if (overlap <= 0 || overlap <= deepest || distance < 1e-9) return;
            deepest = overlap;
            nearest = core;
            normal = toward / distance;
            reach = partReach;
            inward = partInward;
            id = partId;
        }
        public bool TryFind(Vec3 position, out int target, out InflatablePart part, out int ring) {
            Vec3 ball = position + new Vec3(0, GolfBall.Radius, 0);
            target = -1; part = InflatablePart.Ring; ring = -1;
            double best = double.MaxValue;
            foreach (Ring candidate in _rings) {
                double dx = ball.X - candidate.X, dz = ball.Z - candidate.Z;
                double radial = Math.Sqrt(dx * dx + dz * dz);
                double rise = ball.Y - (_groundHeight(ball.X, ball.Z) + candidate.Tube);
                // Distance from the ball centre to the ring's centreline circle in the
                // radial-height plane, minus tube and ball radius: a ball level with the tube
                // centre at core + tube + ball radius + 0.03 gives 0.03 and is accepted.
                double needsPutter = Math.Sqrt((radial - candidate.Core) * (radial - candidate.Core) + rise * rise) - candidate.Tube - GolfBall.Radius;
                if (needsPutter >= RefusalReach || needsPutter >= best) continue;
                best = needsPutter;
                target = candidate.Target; part = InflatablePart.Ring; ring = candidate.Index;
            }
            foreach (Arch arch in _arches) {
                double dx = ball.X - arch.X, dz = ball.Z - arch.Z;
                double across = dx * arch.RightX + dz * arch.RightZ;
                double sideways = dx * arch.RightZ - dz * arch.RightX;
                double tubeHeight = Math.Max(0, ball.Y - (arch.BaseY + arch.Tube));
                double legWall = Math.Sqrt(across * across + tubeHeight * tubeHeight) - arch.Radius;
                // LegWall is the in-plane distance from the arch's semicircular centreline and
                // sideways the distance out of that plane; together they give the tube distance.
                double needsPutter = Math.Sqrt(legWall * legWall + sideways * sideways) - arch.Tube - GolfBall.Radius;
                if (needsPutter >= RefusalReach || needsPutter >= best) continue;
                best = needsPutter;
                target = arch.Target; part = InflatablePart.Arch; ring = -1;
            }
            return target >= 0;
        }
        struct Ring { public int Target; public int Index; public double X, Z, Core, Tube; }
        struct Arch { public int Target; public double X, Z, BaseY, RightX, RightZ, Radius, Tube; }
        struct Floor { public int Target; public double X, Z, Radius; }
    }
}
