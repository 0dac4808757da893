/*
 * Models circular boards as concentric vertical walls with a soft floor disc, plus optional
 * backboard arcs. Each wall is a band at a fixed radius standing on the ground height function,
 * with a half-thickness and an optional depth below ground. Interact bounces the ball off the wall
 * it overlaps most deeply and repositions it, trying the floor cushion only when no wall is
 * touched. LaneSurfaces derives a surface set with green and rough retuned for lanes and felt.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
namespace LannoRex.Physics {
    public sealed class SkeeRingField : IObstacleField {
        /// <summary>
        /// Collision here uses this radius of 0.075 for the ball, not GolfBall.Radius.
        /// </summary>
        public const double BallRadius = 0.075;
        public const double Restitution = 0.42;
        public const double TangentialKeep = 0.8;
        const double KnockSpeed = 0.5;
        const double RollOffLevel = 0.9986;
        const double RollOffPush = 0.12;
        public const double FloorKeep = 0.25;
        public const double FloorSpinKeep = 0.3;
        const double FloorFrom = 3;
        const double FloorDescent = 0.2;
        const int FloorId = 1000;
        readonly Func<double, double, double>  _groundHeight;
        struct Floor {
            public double X, Z, Radius;
        }
        readonly List<Floor>  _floors = new List<Floor>();
        readonly List<Wall>  _walls = new List<Wall>();
        public const double LaneRollingResistance = 0.025;
        public const double FeltRollingResistance = 0.015;
        public const double RollAlongKeep = 0.998;
        public const SurfaceType FeltSurface = SurfaceType.Rough;
        /// <summary>
        /// Builds a new set from clones of each surface in the given set, or in a fresh default set
        /// when it is null; the green gets rolling resistance 0.025.
        /// </summary>
        public static SurfaceSet LaneSurfaces(SurfaceSet from) {
            if (from == null) from = new SurfaceSet();
            SurfaceSet lanes = new SurfaceSet();
            lanes.tee = from.tee.Clone();
            lanes.fairway = from.fairway.Clone();
            lanes.rough = from.rough.Clone();
            lanes.green = from.green.Clone();
            lanes.bunker = from.bunker.Clone();
            lanes.water = from.water.Clone();
            lanes.cartPath = from.cartPath.Clone();
            lanes.native = from.native.Clone();
            lanes.green.rollingResistance = LaneRollingResistance;
            // The rough clone made above is replaced here, so the felt starts from fairway
            // properties with rolling resistance 0.015 and restitution 0.35.
            lanes.rough = from.fairway.Clone();
            lanes.rough.rollingResistance = FeltRollingResistance;
            lanes.rough.restitution = 0.35;
            return lanes;
        }
        public SkeeRingField(Func<double, double, double>  groundHeight) => _groundHeight =  groundHeight ?? throw new ArgumentNullException(nameof(groundHeight));
        public int Count => _walls.Count;
        public void Clear() {
            _walls.Clear();
            _floors.Clear();
        }
        public void AddBoard(double x, double z, double boardRadius, double skirt = 0) {
            double outer = 0;
            foreach (SkeeWall part in SkeeBoardLayout.Walls) outer = Math.Max(outer, boardRadius * part.Share);
            // Only the outermost wall reaches below the ground by the skirt depth.
            foreach (SkeeWall part in SkeeBoardLayout.Walls) {
                double radius = boardRadius * part.Share;
                Add(x, z, radius, part.Height, 0.05, radius >= outer - 1e-9 ? skirt : 0);
            }
            // One floor disc covers the whole board out to its outermost wall.
            _floors.Add(new Floor { X = x, Z = z, Radius = outer });
        }
        public int AddBackboard(double x, double z, double dirX, double dirZ) {
            double length = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            int index = Add(x, z, SkeeBoardLayout.BackRadius, 1.1, 0.1);
            Wall wall = _walls[index];
            // Wall is a struct, so the list returns a copy; the edited copy must be written back
            // to the list afterwards, or the arc settings are lost.
            wall.Arc = length > 1e-9;
            wall.ArcX = length > 1e-9 ? dirX / length : 0;
            wall.ArcZ = length > 1e-9 ? dirZ / length : 0;
            // Only the part of the circle within 105 degrees either side of the direction is
            // solid, a 210 degree arc; a zero-length direction leaves a full circle.
            wall.ArcCos = Math.Cos(105 * Math.PI / 180);
            _walls[index] = wall;
            return index;
        }
        public int Add(double x, double z, double radius, double height, double thickness, double below = 0) {
            _walls.Add(new Wall { X = x, Z = z, Radius = Math.Max(0.05, radius), Height = Math.Max(0.01, height), Half = Math.Max(0.005, thickness * 0.5), Below = Math.Max(0, below) });
            return _walls.Count - 1;
        }
        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            Vec3 ball = state.Position + new Vec3(0, BallRadius, 0);
            Vec3 previous = previousPosition + new Vec3(0, BallRadius, 0);
            int index = -1;
            double deepest = 0;
            Vec3 normal = Vec3.Zero, nearest = Vec3.Zero;
            double reach = 0;
            for (int i = 0; i < _walls.Count; i++) {
                Wall w = _walls[i];
                double wallReach = w.Half + BallRadius;
                double dx = ball.X - w.X, dz = ball.Z - w.Z;
                double radialDistance = Math.Sqrt(dx * dx + dz * dz);
                if (radialDistance < 1e-6 || Math.Abs(radialDistance - w.Radius) > wallReach) continue;
                double cos = dx / radialDistance, sin = dz / radialDistance;
                // A ball whose bearing from the centre lies outside the arc, its cosine to the arc
                // axis below cos 105 degrees, passes through.
                if (w.Arc && cos * w.ArcX + sin * w.ArcZ < w.ArcCos) continue;
                double wx = w.X + cos * w.Radius, wz = w.Z + sin * w.Radius;
                double ground = _groundHeight(wx, wz);
                double centerBottom = ground - w.Below, centerTop = ground + w.Height;
                if (ball.Y > centerTop + wallReach) continue;
                // The wall spans from Below under the ground to Height above it at the nearest
                // wall point; clamping the ball height into that span means a ball above the top
                // is measured against the top edge, giving a rounded rim.
                double cy = Math.Max(centerBottom, Math.Min(centerTop, ball.Y));
                Vec3 core = new Vec3(wx, cy, wz);
                Vec3 toward = ball - core;
                double distance = toward.Magnitude;
                double overlap = wallReach - distance;
                if (overlap <= 0 || overlap <= deepest) continue;
                Vec3 wy;
                if (distance > 1e-9) wy = toward / distance;
                else wy = new Vec3(cos, 0, sin) * ((Math.Sqrt((previous.X - w.X) * (previous.X - w.X) + (previous.Z - w.Z) * (previous.Z - w.Z)) - w.Radius) >= 0 ? 1 : -1);
                deepest = overlap;
                index = i; nearest = core; normal = wy; reach = wallReach;
            }
            if (index < 0) return Cushion(previousPosition, ref state, out contact);
            double speedBefore = state.Velocity.Magnitude;
            bool hardHit = Math.Max(0, -Vec3.Dot(state.Velocity, normal)) >= KnockSpeed;
            if (!SolidBounce.Apply(ref state, normal, Restitution, hardHit ? TangentialKeep : 1)) return false;
            // A soft contact on the wall's top, normal within about 3 degrees of vertical, gets a
            // 0.12 horizontal push away from the wall line, outward when the ball centre is
            // outside the circle.
            if (!hardHit && normal.Y > RollOffLevel) {
                Wall w = _walls[index];
                double dx = ball.X - w.X, dz = ball.Z - w.Z;
                double radialDistance = Math.Max(1e-6, Math.Sqrt(dx * dx + dz * dz));
                double outward = radialDistance >= w.Radius ? 1 : -1;
                state.Velocity += new Vec3(dx / radialDistance, 0, dz / radialDistance) * (RollOffPush * outward);
            }
            Vec3 centerAfter = nearest + normal * reach;
            state.Position = centerAfter - new Vec3(0, BallRadius, 0);
            // Soft contacts also lose 0.2 percent of speed per step, so 1 becomes 0.998.
            if (!hardHit) state.Velocity *= RollAlongKeep;
            // KeepsRoll is set for soft contacts; the obstacle id is the wall's index.
            contact = new ObstacleContact(ObstacleKind.Solid, index, state.Position, speedBefore, !hardHit);
            return true;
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
                // Same landing window as the board floors elsewhere: above ground by at most 1.5
                // times this step's drop plus 1e-4, and the first containing floor decides.
                if (reach <= 0 || reach > Math.Max(drop, 0) * 1.5 + 1e-4) return false;
                state.Velocity *= FloorKeep;
                state.SpinRate *= FloorSpinKeep;
                contact = new ObstacleContact(ObstacleKind.SoftFloor, FloorId, state.Position, speedBefore);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Half is half the thickness and Below the depth under ground; Arc with its unit axis
        /// ArcX, ArcZ and cosine limit ArcCos restricts the wall to an arc.
        /// </summary>
        struct Wall {
            public double X, Z, Radius, Height, Half, Below;
            public bool Arc;
            public double ArcX, ArcZ, ArcCos;
        }
    }
}
