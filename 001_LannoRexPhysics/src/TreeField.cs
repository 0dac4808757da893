/*
 * Holds trees in a dictionary of 12 m square cells, registering each tree in every cell touched by
 * the bounding square of its trunk or crown padded by the ball radius, so point queries read the
 * single cell under the point. Interact checks each trunk first and bounces the ball off it;
 * otherwise a ball inside a crown with positive density loses speed with depth and path length and
 * gets a scatter kick. The other queries read the same index without changing state.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics {
    /// <summary>
    /// Trees as a solid trunk cylinder and an ellipsoidal crown of foliage that
    /// slows and scatters the ball. Trees are indexed on a 12 m grid so a query
    /// only looks at a handful of them.
    /// </summary>
    public sealed class TreeField : IObstacleField {
        const double CellSize = 12;
        const double FoliageResistance = 0.45;
        const double TrunkRestitution = 0.35;
        const double TrunkTangentialKeep = 0.8;

        struct Tree {
            public double X, Z, BaseY, TrunkRadius, TrunkTop, CrownY, CrownRadius, CrownHalfHeight, Density;
        }
        readonly List<Tree> _trees = new List<Tree>();
        readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public int Count => _trees.Count;

        public void Add(
            double x, double baseY, double z,
            double trunkRadius, double trunkHeight,
            double crownCenterHeight, double crownRadius, double crownHalfHeight,
            double density = 1) {
            // Trunk radius, crown radius and crown half-height are floored at 0.02, 0.1 and 0.1;
            // heights given relative to baseY become absolute.
            var tree = new Tree {
                X = x, Z = z, BaseY = baseY,
                TrunkRadius = Math.Max(0.02, trunkRadius),
                TrunkTop = baseY + Math.Max(0, trunkHeight),
                CrownY = baseY + crownCenterHeight,
                CrownRadius = Math.Max(0.1, crownRadius),
                CrownHalfHeight = Math.Max(0.1, crownHalfHeight),
                Density = Math.Max(0, density)
            };
            int index = _trees.Count;
            _trees.Add(tree);
            double reach = Math.Max(tree.CrownRadius, tree.TrunkRadius) + GolfBall.Radius;
            // A tree at x = 11 with reach 2 spans CellOf(9) = 0 to CellOf(13) = 1, so it is listed
            // in both columns; lists are created on first use.
            for (int cellZ = CellOf(z - reach), high = CellOf(z + reach); cellZ <= high; cellZ++) {
                for (int cellX = CellOf(x - reach), right = CellOf(x + reach); cellX <= right; cellX++) {
                    long key = Key(cellX, cellZ);
                    if (!_cells.TryGetValue(key, out var members)) _cells[key] = members = new List<int>(4);
                    members.Add(index);
                }
            }
        }

        public bool IsInsideCrown(Vec3 point, double margin = 0) {
            if (!_cells.TryGetValue(Key(CellOf(point.X), CellOf(point.Z)), out var members)) return false;
            foreach (int i in members) {
                Tree t = _trees[i];
                double dx = point.X - t.X, dz = point.Z - t.Z, dy = point.Y - t.CrownY;
                double radialWithMargin = t.CrownRadius + margin;
                double verticalWithMargin = t.CrownHalfHeight + margin;
                // Ellipsoid test with the margin added to both semi-axes; the sum must be strictly
                // below 1, so a point exactly at crown radius on the crown's centre height is
                // outside. Density is not checked here.
                if ((dx * dx + dz * dz) / (radialWithMargin * radialWithMargin)
                    + dy * dy / (verticalWithMargin * verticalWithMargin) < 1) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when horizontal (x,z) is within a trunk cylinder's radius,
        /// grown by clearance. Height is ignored.</summary>
        public bool NearTrunk(double x, double z, double clearance) {
            if (!_cells.TryGetValue(Key(CellOf(x), CellOf(z)), out var members)) return false;
            foreach (int i in members) {
                Tree t = _trees[i];
                double dx = x - t.X, dz = z - t.Z;
                double reach = t.TrunkRadius + Math.Max(0, clearance);
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        /// <summary>True when the horizontal point is inside any tree's foliage
        /// circle (density &gt; 0), ignoring height.</summary>
        public bool UnderCrown(double x, double z) {
            if (!_cells.TryGetValue(Key(CellOf(x), CellOf(z)), out var members)) return false;
            foreach (int i in members) {
                Tree t = _trees[i];
                double dx = x - t.X, dz = z - t.Z;
                if (t.Density > 0 && dx * dx + dz * dz < t.CrownRadius * t.CrownRadius) return true;
            }
            return false;
        }

        /// <summary>Segment-against-trunk-cylinder test over the straight path
        /// from one point to another, with the trunk grown by clearance. Only a
        /// trunk the segment crosses within its height range counts.</summary>
        public bool TrunkBetween(Vec3 from, Vec3 to, double clearance) {
            clearance = Math.Max(0, clearance);
            double dx = to.X - from.X, dz = to.Z - from.Z;
            double lengthSquared = dx * dx + dz * dz;
            // The cell range covers the segment's plan bounding box grown by clearance plus 1.
            double pad = clearance + 1.0;
            int minCellX = CellOf(Math.Min(from.X, to.X) - pad);
            int maxCellX = CellOf(Math.Max(from.X, to.X) + pad);
            int minCellZ = CellOf(Math.Min(from.Z, to.Z) - pad);
            int maxCellZ = CellOf(Math.Max(from.Z, to.Z) + pad);
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
                for (int cellX = minCellX; cellX <= maxCellX; cellX++) {
                    if (!_cells.TryGetValue(Key(cellX, cellZ), out var members)) continue;
                    foreach (int i in members) {
                        Tree t = _trees[i];
                        // Projects the trunk centre onto the segment and clamps to [0, 1]; a
                        // zero-length segment uses its start.
                        double t01 = lengthSquared > 1e-9
                            ? Math.Max(0, Math.Min(1, ((t.X - from.X) * dx + (t.Z - from.Z) * dz) / lengthSquared))
                            : 0;
                        double pointX = from.X + dx * t01, pointZ = from.Z + dz * t01;
                        double ex = pointX - t.X, ez = pointZ - t.Z;
                        double reach = t.TrunkRadius + clearance;
                        if (ex * ex + ez * ez >= reach * reach) continue;
                        double heightAtPoint = from.Y + (to.Y - from.Y) * t01;
                        // From (0, 0, 0) to (10, 2, 0) past a trunk at x 5, z 0.1 with radius 0.2:
                        // t01 = 0.5, plan gap 0.1 < 0.2, and height 1 counts if it lies between
                        // the base and the higher of trunk top and crown centre.
                        if (heightAtPoint >= t.BaseY && heightAtPoint <= Math.Max(t.TrunkTop, t.CrownY)) return true;
                    }
                }
            return false;
        }

        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            // Only the cell under the ball's current position is searched.
            if (!_cells.TryGetValue(Key(CellOf(state.Position.X), CellOf(state.Position.Z)), out var members)) return false;
            var position = state.Position;
            foreach (int i in members) {
                Tree t = _trees[i];
                double dx = position.X - t.X, dz = position.Z - t.Z;
                double lateralSquared = dx * dx + dz * dz;
                double trunkReach = t.TrunkRadius + GolfBall.Radius;
                // The trunk test uses the ball's bottom position as is, in plan and between base
                // and trunk top.
                if (lateralSquared < trunkReach * trunkReach && position.Y >= t.BaseY && position.Y <= t.TrunkTop) {
                    double speedBefore = state.Velocity.Magnitude;
                    double distance = Math.Sqrt(lateralSquared);
                    // Normal is horizontal, out from the trunk axis; a ball exactly on the axis
                    // uses its reversed horizontal velocity.
                    Vec3 normal = distance > 1e-6 ? new Vec3(dx / distance, 0, dz / distance) : (state.Velocity.Horizontal * -1).Normalized;
                    SolidBounce.Apply(ref state, normal, TrunkRestitution, TrunkTangentialKeep);
                    // The ball is set just outside the trunk at trunk plus ball radius, keeping
                    // its height.
                    state.Position = new Vec3(t.X + normal.X * trunkReach, position.Y, t.Z + normal.Z * trunkReach);
                    contact = new ObstacleContact(ObstacleKind.Trunk, i, state.Position, speedBefore);
                    return true;
                }
                double verticalFromCrown = position.Y - t.CrownY;
                // CrownShare is 0 at the crown centre and 1 on its surface.
                double crownShare = lateralSquared / (t.CrownRadius * t.CrownRadius) + verticalFromCrown * verticalFromCrown / (t.CrownHalfHeight * t.CrownHalfHeight);
                if (crownShare < 1 && t.Density > 0) {
                    double speedBefore = state.Velocity.Magnitude;
                    double stepLength = (position - previousPosition).Magnitude;
                    // Fraction of speed kept: density 1, at the centre, over a 1 m step gives
                    // e^-0.45, about 0.638.
                    double moving = Math.Exp(-FoliageResistance * t.Density * (1 - crownShare) * stepLength);
                    double lost = speedBefore * (1 - moving);
                    // Part of the lost speed, 0.35 of it, is added back along a scatter vector
                    // whose components lie in [-1, 1] horizontally and [-0.6, 0.6] vertically.
                    state.Velocity = state.Velocity * moving + Scatter(position) * (TrunkRestitution * lost);
                    state.SpinRate *= moving * moving;
                    // The first tree in the cell's list that triggers decides; a later tree's
                    // trunk is not checked once an earlier crown matches.
                    contact = new ObstacleContact(ObstacleKind.Foliage, i, position, speedBefore);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Deterministic scatter direction from a hash of the contact
        /// point, quantised to a quarter metre, so a replay scatters the same way.</summary>
        static Vec3 Scatter(Vec3 position) {
            long x = (long)Math.Floor(position.X * 4);
            long y = (long)Math.Floor(position.Y * 4);
            long z = (long)Math.Floor(position.Z * 4);
            // The three quarter-metre cell coordinates are multiplied, combined with XOR and then
            // bit-mixed, so nearby cells give unrelated values.
            long h = x * 73856093L ^ y * 19349663L ^ z * 83492791L;
            h = unchecked((h ^ (long)((ulong)h >> 33)) * (long)0xff51afd7ed558ccdUL);
            h = unchecked(h ^ (long)((ulong)h >> 33));
            // Three 16-bit fields of the hash are scaled to [-1, 1], one per axis.
            double a = (ulong)(h & 0xffff) / 65535d * 2 - 1;
            double b = (ulong)(h >> 16 & 0xffff) / 65535d * 2 - 1;
            double c = (ulong)(h >> 32 & 0xffff) / 65535d * 2 - 1;
            return new Vec3(a, 0.6 * b, c);
        }

        /// <summary>
        /// Floor division, so negative coordinates go to negative cells: -0.5 gives -1, 11.9 gives
        /// 0.
        /// </summary>
        static int CellOf(double coordinate) => (int)Math.Floor(coordinate / CellSize);
        /// <summary>
        /// Packs cellX into the high 32 bits and cellZ into the low 32; casting cellZ to uint keeps
        /// a negative Z from sign-extending over the X half.
        /// </summary>
        static long Key(int cellX, int cellZ) => ((long)cellX << 32) ^ (uint)cellZ;
    }
}
