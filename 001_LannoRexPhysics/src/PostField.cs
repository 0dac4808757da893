/*
 * Keeps vertical cylindrical posts and resolves ball contact with them through FlagstickObstacle's
 * Touch and Strike routines. Interact keeps the post with the smallest non-negative swept value
 * from Touch, strikes only that one with fixed restitution and tangential keep, and reports the
 * post's list index as its obstacle id. TryFind picks the nearest post whose side is within 0.05
 * of the ball and whose padded height span holds the ball.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics {
    // Plain cylindrical posts, struck with the flagstick contact routines.
    public sealed class PostField : IObstacleField {
        public const double Restitution = 0.45;
        public const double TangentialKeep = 0.75;
        const double RefusalReach = 0.05;

        struct Post {
            public Vec3 Base;
            public double Height;
            public double Radius;
        }
        readonly List<Post> _posts = new List<Post>();

        public int Count => _posts.Count;
        public void Clear() => _posts.Clear();
        public int Add(Vec3 @base, double height, double radius) {
            // Height is floored at 0.01 and radius at 0.001; the returned list index is the post's
            // obstacle id and stays valid until Clear.
            _posts.Add(new Post { Base = @base, Height = Math.Max(0.01, height), Radius = Math.Max(0.001, radius) });
            return _posts.Count - 1;
        }
        public Vec3 BaseOf(int index) => _posts[index].Base;

        public bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact) {
            contact = default;
            int hit = -1;
            double bestSwept = double.MaxValue;
            for (int i = 0; i < _posts.Count; i++) {
                Post p = _posts[i];
                double swept = FlagstickObstacle.Touch(previousPosition, state, p.Base, p.Height, p.Radius, out _, out _);
                // A negative swept value is taken as no touch; on equal values the lower index is
                // kept.
                if (swept < 0 || swept >= bestSwept) continue;
                bestSwept = swept;
                hit = i;
            }
            if (hit < 0) return false;
            Post chosen = _posts[hit];
            FlagstickObstacle.Strike(previousPosition, ref state, chosen.Base, chosen.Height, chosen.Radius, Restitution, TangentialKeep, out double speedBefore);
            contact = new ObstacleContact(ObstacleKind.Solid, hit, state.Position, speedBefore);
            return true;
        }

        public bool TryFind(Vec3 position, out int post) {
            post = -1;
            double best = double.MaxValue;
            for (int i = 0; i < _posts.Count; i++) {
                Post candidate = _posts[i];
                double dx = position.X - candidate.Base.X, dz = position.Z - candidate.Base.Z;
                double radial = Math.Sqrt(dx * dx + dz * dz);
                // Gap between ball surface and post side in plan, negative when overlapping; a
                // post counts only within 0.05 and only while the ball sits between just below the
                // base and just above the top.
                double needsPutter = radial - candidate.Radius - GolfBall.Radius;
                if (needsPutter > RefusalReach || needsPutter >= best) continue;
                if (position.Y < candidate.Base.Y - GolfBall.Radius - RefusalReach) continue;
                if (position.Y > candidate.Base.Y + candidate.Height + RefusalReach) continue;
                best = needsPutter;
                post = i;
            }
            return post >= 0;
        }
    }
}
