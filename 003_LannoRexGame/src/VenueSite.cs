using System.Collections.Generic;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where a venue stands: the tee and target, the flat downrange and rightward directions,
    /// the target greens and the ground under them.
    /// </summary>
    internal readonly struct VenueSite
    {
        public readonly Vector3 Tee, Target;
        public readonly Vector3 Forward, Right;     // flat ground, downrange and to the player's right
        public readonly float Radius, Distance;
        /// <summary>The range's target greens.</summary>
        public readonly IReadOnlyList<DrivingRange.TargetGreen> Greens;

        /// <summary>The ground the venue stands on; heights are sampled from it when present.</summary>
        public readonly IGround Ground;

        public VenueSite(Vector3 tee, Vector3 target, float radius,
            IReadOnlyList<DrivingRange.TargetGreen> greens, IGround ground)
        {
            Ground = ground;
            Tee = tee;
            Target = target;
            Radius = radius;
            Greens = greens;
            var flat = target - tee;
            flat.y = 0;
            // When tee and target are within 1 cm horizontally, downrange falls back to world
            // forward.
            Forward = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.forward;
            // Rotating forward 90 degrees clockwise seen from above: forward (0,0,1) gives right
            // (1,0,0).
            Right = new Vector3(Forward.z, 0, -Forward.x);
            // Horizontal distance only; a target 300 m out and 10 m higher gives 300.
            Distance = flat.magnitude;
        }

        /// <summary>
        /// The ground height at the given point, or the tee's height when there is no ground.
        /// </summary>
        public float HeightAt(float x, float z) =>
            Ground == null ? Tee.y : (float)Ground.Sample(x, z).Height;

        public Quaternion Facing => Quaternion.LookRotation(Forward, Vector3.up);

        /// <summary>
        /// Along: toward the target plane. Across: positive to the player's right. Height above the
        /// ground at that point.
        /// </summary>
        public Vector3 At(float along, float across, float up = 0)
        {
            var p = Tee + Forward * along + Right * across;
            return new Vector3(p.x, HeightAt(p.x, p.z) + up, p.z);
        }

        public Vector3 AtLevel(float along, float across, float level)
        {
            // Unlike At, the height is the given level, not sampled from the ground.
            var p = Tee + Forward * along + Right * across;
            return new Vector3(p.x, level, p.z);
        }

        /// <summary>The target's height.</summary>
        public float FieldHeight => Target.y;

        /// <summary>Along-range and across-range of a world point, in metres from the tee.</summary>
        public Vector2 Local(Vector3 point)
        {
            var d = point - Tee;
            // Height differences are ignored since Forward and Right are both flat; this inverts
            // At in x and z.
            return new Vector2(Vector3.Dot(d, Forward), Vector3.Dot(d, Right));
        }
    }
}
