using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Where a golfer's feet meet the ground: the hips ride down where a leg
    /// cannot reach its footing, a two-bone solve turns each leg onto it, and
    /// the foot is laid to the ground's slope.
    /// </summary>
    public sealed class FootPlanter
    {
        /// <summary>Whether there is a body with hips and both legs to plant.</summary>
        public bool IsUsable { get { return _root != null && _hips != null && _legs != null; } }

        readonly Transform _root;
        readonly Transform _hips;
        readonly Leg[] _legs;
        bool _stood;

        /// <summary>A planter for a humanoid, measured at the avatar's rest pose.</summary>
        /// <param name="body">The drawn golfer.</param>
        public FootPlanter(Animator body)
        {
            if (body == null || !body.isHuman || body.avatar == null) { return; }
            var hips = body.GetBoneTransform(HumanBodyBones.Hips);
            var left = LegOf(body, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot);
            var right = LegOf(body, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);
            // A rig missing hips or any leg bone leaves the planter unusable: IsUsable is false
            // and every call returns at once.
            if (hips == null || left == null || right == null) { return; }

            _root = body.transform;
            _hips = hips;
            _legs = new[] { left, right };
            Measure(body);
        }

        /// <summary>A planter for bones given outright, with a sole height
        /// given rather than measured.</summary>
        public FootPlanter(Transform root, Transform hips, Transform[] left, Transform[] right, float sole)
        {
            if (root == null || hips == null || left == null || right == null || left.Length < 3 || right.Length < 3)
            {
                return;
            }
            _root = root;
            _hips = hips;
            _legs = new[]
            {
                new Leg { upper = left[0], lower = left[1], foot = left[2], sole = sole },
                new Leg { upper = right[0], lower = right[1], foot = right[2], sole = sole },
            };
            // Sole and knee directions are read from whatever pose the bones are in now, not from
            // a rest pose.
            foreach (var leg in _legs) { Flat(leg); }
        }

        /// <summary>The three bones a leg is a chain of, or nothing where the rig
        /// lacks one of them.</summary>
        static Leg LegOf(Animator body, HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones foot)
        {
            var leg = new Leg
            {
                upper = body.GetBoneTransform(upper),
                lower = body.GetBoneTransform(lower),
                foot = body.GetBoneTransform(foot),
            };
            return leg.upper != null && leg.lower != null && leg.foot != null ? leg : null;
        }

        /// <summary>The sole's up and the knee's ahead, in the bones' own frames,
        /// read off the pose the leg stands in now.</summary>
        void Flat(Leg leg)
        {
            // Both are world up and forward mapped into each bone's frame, so later the sole's up
            // can be compared with the slope whatever the rig's bone axes are.
            leg.soleUp = Quaternion.Inverse(InRoot(leg.foot)) * Vector3.up;
            leg.kneeAhead = Quaternion.Inverse(InRoot(leg.upper)) * Vector3.forward;
        }

        /// <summary>Puts the body in the avatar's rest pose, measures each leg and
        /// its sole there, then puts the pose back.</summary>
        void Measure(Animator body)
        {
            var rest = new Dictionary<string, Quaternion>();
            foreach (var bone in body.avatar.humanDescription.skeleton) { rest[bone.name] = bone.rotation; }
            var bones = body.GetComponentsInChildren<Transform>(true);
            var posed = new Quaternion[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                posed[i] = bones[i].localRotation;
                // The root keeps its rotation so that the rest pose is measured in the root's own
                // frame.
                if (bones[i] != _root && rest.TryGetValue(bones[i].name, out var at)) { bones[i].localRotation = at; }
            }
            try
            {
                foreach (var leg in _legs)
                {
                    Flat(leg);
                    // 9 cm is the sole height kept unless the mesh gives a reading between 3 and
                    // 20 cm.
                    leg.sole = 0.09f;
                }
                Soled(body);
            }
            finally
            {
                // The pose that was there goes back even when the measuring throws.
                for (var i = 0; i < bones.Length; i++)
                {
                    if (bones[i] != null) { bones[i].localRotation = posed[i]; }
                }
            }
        }

        /// <summary>Each sole's height below its ankle, off the rendered mesh:
        /// the lowest vertex weighted mostly to the foot or a bone under it.
        /// A reading outside 3 to 20 cm keeps the default.</summary>
        void Soled(Animator body)
        {
            var lowest = new[] { float.MaxValue, float.MaxValue };
            var baked = new Mesh();
            try
            {
                foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    var mesh = smr.sharedMesh;
                    if (mesh == null || !mesh.isReadable) { continue; }
                    var bones = smr.bones;
                    var leg = new int[bones.Length];
                    var touched = false;
                    for (var i = 0; i < bones.Length; i++)
                    {
                        leg[i] = -1;
                        for (var l = 0; l < _legs.Length && bones[i] != null; l++)
                        {
                            // A bone belongs to a leg when it is that foot or any bone below it;
                            // IsChildOf counts the foot itself.
                            if (bones[i].IsChildOf(_legs[l].foot)) { leg[i] = l; touched = true; }
                        }
                    }
                    if (!touched) { continue; }

                    var weights = mesh.boneWeights;
                    smr.BakeMesh(baked, useScale: true);
                    var points = baked.vertices;
                    // A baked mesh whose vertex count differs from its weights cannot be matched
                    // to them, so that renderer is skipped.
                    if (weights.Length != points.Length) { continue; }
                    // Into the root's space, the renderer's scale already baked in.
                    var bakeSpace = _root.worldToLocalMatrix * Matrix4x4.TRS(
                        smr.transform.position, smr.transform.rotation, Vector3.one);
                    for (var i = 0; i < points.Length; i++)
                    {
                        var weight = weights[i];
                        var foot = weight.boneIndex0 >= 0 && weight.boneIndex0 < leg.Length
                            && weight.weight0 >= 0.5f ? leg[weight.boneIndex0] : -1;
                        if (foot < 0) { continue; }
                        var height = bakeSpace.MultiplyPoint3x4(points[i]).y;
                        if (height < lowest[foot]) { lowest[foot] = height; }
                    }
                }
            }
            finally
            {
                Object.DestroyImmediate(baked);
            }

            for (var l = 0; l < _legs.Length; l++)
            {
                if (lowest[l] == float.MaxValue) { continue; }
                // The sole is the ankle's height over the lowest such vertex, both in the root's
                // frame.
                var up = _root.InverseTransformPoint(_legs[l].foot.position).y - lowest[l];
                if (up > 0.03f && up < 0.2f) { _legs[l].sole = up; }
            }
        }

        /// <summary>Where each foot stands now, and how it lies, in the root's frame.</summary>
        public Standing Read()
        {
            if (!IsUsable) { return default(Standing); }
            var left = _root.InverseTransformPoint(_legs[0].foot.position);
            var right = _root.InverseTransformPoint(_legs[1].foot.position);
            return new Standing
            {
                left = left.y,
                right = right.y,
                leftFoot = InRoot(_legs[0].foot),
                rightFoot = InRoot(_legs[1].foot),
                middle = 0.5f * (left + right),
                measured = true,
            };
        }

        /// <summary>Takes a standing as the rest the planted feet are measured against.</summary>
        public void Stand(Standing standing)
        {
            if (!IsUsable || !standing.measured) { return; }
            Stand(_legs[0], standing.left, standing.leftFoot);
            Stand(_legs[1], standing.right, standing.rightFoot);
            _stood = true;
        }

        static void Stand(Leg leg, float planted, Quaternion stood)
        {
            leg.planted = planted;
            leg.stood = stood;
            // Level is the stood lie turned until the sole faces straight up; the plant builds the
            // foot's lie from it.
            leg.level = Quaternion.FromToRotation(stood * leg.soleUp, Vector3.up) * stood;
        }

        /// <summary>Steepest slope, in degrees, a foot is laid to.</summary>
        public const float MostTilt = 32f;

        /// <summary>Furthest the hips ride down, in metres.</summary>
        public const float MostDrop = 0.14f;

        /// <summary>Share of a leg's full length the solve reaches to.</summary>
        public const float MostReach = 0.995f;

        bool _laid;
        Vector3 _laidHips;

        /// <summary>How far the hips came down in the last plant, in world metres.</summary>
        public float Dropped { get; private set; }

        /// <summary>The soles' heights below the ankles, left then right.</summary>
        public Vector2 Soles
        {
            get { return IsUsable ? new Vector2(_legs[0].sole, _legs[1].sole) : Vector2.zero; }
        }

        /// <summary>Keeps the posed body's feet on the ground. Each foot is moved
        /// to the ground under it, its sole laid to the slope while it is near the
        /// height it stood at; the hips ride down where a leg cannot reach, and each
        /// leg is then solved onto its foot. <paramref name="weight"/> blends from
        /// the pose as it stands to the planted one. Does nothing while the pose
        /// is still the one last laid.</summary>
        public void Plant(GroundAt ground, float weight = 1f)
        {
            if (!IsUsable || ground == null || weight <= 0f) { return; }
            // An exact match of the hips and every leg bone with what was last written means no
            // animation has run since, so planting again would only build on itself.
            if (_laid && Same(_hips.localPosition, _laidHips)
                && AsLaid(_legs[0]) && AsLaid(_legs[1])) { return; }
            // With no standing given, the first plant takes the pose it finds as the rest.
            if (!_stood) { Stand(Read()); }
            Dropped = 0f;
            var scale = Mathf.Max(0.0001f, Mathf.Abs(_root.lossyScale.y));

            foreach (var leg in _legs)
            {
                var foot = _root.InverseTransformPoint(leg.foot.position);
                var lie = InRoot(leg.foot);
                leg.target = foot;
                leg.wanted = lie;

                var at = leg.foot.position;
                if (ground(at, out var here, out var normal))
                {
                    var slope = _root.InverseTransformVector(normal).normalized;
                    // A normal less than 0.3 upright is treated as a wall and the foot stays
                    // level.
                    if (slope.y < 0.3f) { slope = Vector3.up; }
                    var tilt = Vector3.Angle(Vector3.up, slope);
                    // Steeper ground is slerped back to MostTilt, so a 40° normal lays the foot at
                    // 32°.
                    if (tilt > MostTilt) { slope = Vector3.Slerp(Vector3.up, slope, MostTilt / tilt); }

                    // A foot lifted off its stand leans less with the slope.
                    var headroom = Mathf.Max(0f, foot.y - leg.planted);
                    // The grip is full within 4 cm of the stood height and gone by 15 cm. A foot
                    // lifted 10 cm keeps about 0.6 of the slope.
                    var grip = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.15f, headroom));
                    var rate = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, slope), grip);
                    var turned = lie * Quaternion.Inverse(leg.stood);

                    var over = _root.InverseTransformPoint(new Vector3(at.x, here, at.z)).y;
                    // The ankle sits over the ground by the sole height along the tilted sole,
                    // plus whatever lift the pose gave it.
                    var soled = new Vector3(foot.x, over, foot.z) + rate * Vector3.up * leg.sole
                              + Vector3.up * headroom;
                    leg.target = Vector3.Lerp(foot, soled, weight);
                    leg.wanted = Quaternion.Slerp(lie, rate * turned * leg.level, weight);
                }
            }

            var loc = _root.InverseTransformPoint(_hips.position);
            var drop = 0f;
            foreach (var leg in _legs)
            {
                var upper = _root.InverseTransformPoint(leg.upper.position);
                var reach = MostReach * ((Vector3.Distance(upper, _root.InverseTransformPoint(leg.lower.position)))
                                         + Vector3.Distance(_root.InverseTransformPoint(leg.lower.position),
                                            _root.InverseTransformPoint(leg.foot.position)));
                var p = leg.target - upper;
                var flat = p.x * p.x + p.z * p.z;
                // The hips drop only where the target is out of reach and still lies within reach
                // horizontally; if it is farther out sideways, no drop brings it in.
                if (p.sqrMagnitude > reach * reach && flat < reach * reach)
                {
                    // The drop lowers the hip until the target sits on the reach sphere: with
                    // reach 0.9, flat 0.36 and p.y -0.85, it is about 0.115.
                    drop = Mathf.Max(drop, -Mathf.Sqrt(reach * reach - flat) - p.y);
                }
            }
            // The cap is in world metres, so it is divided by the root's scale to work in the
            // root's frame.
            drop = Mathf.Clamp(drop, 0f, MostDrop / scale);
            if (drop > 0f) { _hips.position = _root.TransformPoint(loc - Vector3.up * drop); }
            Dropped = drop * scale;

            foreach (var leg in _legs)
            {
                Solve(leg);
                // Recorded so an untouched pose is known the next time.
                leg.laidUpper = leg.upper.localRotation;
                leg.laidLower = leg.lower.localRotation;
                leg.laidFoot  = leg.foot.localRotation;
            }
            _laidHips = _hips.localPosition;
            _laid = true;
        }

        /// <summary>Two-bone solve: the knee bends to the angle the reach asks
        /// for, about its own bend where it has one, and the thigh then turns
        /// the foot onto the target; the foot takes the wanted lie.</summary>
        void Solve(Leg leg)
        {
            var a = _root.InverseTransformPoint(leg.upper.position);
            var b = _root.InverseTransformPoint(leg.lower.position);
            var c = _root.InverseTransformPoint(leg.foot.position);
            var upper = (b - a).magnitude;
            var lower = (c - b).magnitude;
            var target = leg.target - a;
            if (upper < 0.0001f || lower < 0.0001f || target.sqrMagnitude < 1e-8f) { return; }

            // The reach is clamped between the legs' difference and MostReach of their sum, so the
            // acos below stays defined and the knee never locks straight.
            var reach = Mathf.Clamp(target.magnitude, Mathf.Abs(upper - lower) + 0.0001f, MostReach * (upper + lower));
            var bend = (b - a) / upper;
            var chain = (c - b) / lower;
            var bent = Vector3.Angle(bend, chain);
            var wanted = 180f - Mathf.Acos(Mathf.Clamp((upper * upper + lower * lower - reach * reach)
                                                      / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
            var upperLie = InRoot(leg.upper);
            var lowerLie = InRoot(leg.lower);

            var axis = Vector3.Cross(upperLie * leg.kneeAhead, chain);
            if (axis.sqrMagnitude < 1e-6f) { axis = Vector3.Cross(Vector3.forward, chain); }
            axis.Normalize();
            var own = Vector3.Cross(bend, chain);
            // The leg's own bend is kept as the knee axis when it is more than 3° and roughly
            // agrees with the knee-ahead axis; this stops the knee from flipping.
            if (bent > 3f && Vector3.Dot(own.normalized, axis) > 0.3f) { axis = own.normalized; }

            var knee = Quaternion.AngleAxis(wanted - bent, axis);
            var onto = Quaternion.FromToRotation(b + knee * (c - b) - a, target);
            // The parent is set before the child: Set reads the parent's current rotation, so the
            // order matters.
            Set(leg.upper, onto * upperLie);
            Set(leg.lower, onto * knee * lowerLie);
            Set(leg.foot, leg.wanted);
        }

        /// <summary>Whether the leg still stands as the planter last laid it.</summary>
        bool AsLaid(Leg leg)
        {
            return Same(leg.upper.localRotation, leg.laidUpper)
                && Same(leg.lower.localRotation, leg.laidLower)
                && Same(leg.foot.localRotation, leg.laidFoot);
        }

        Quaternion InRoot(Transform bone)
        {
            var composed = Quaternion.identity;
            // The walk stops at the root; a bone outside the root's hierarchy composes all the way
            // up to the scene.
            for (Transform t = bone; t != null && t != _root; t = t.parent) { composed = t.localRotation * composed; }
            return composed;
        }

        /// <summary>
        /// Sets a bone at a rotation measured in <see cref="_root"/>'s frame.
        /// </summary>
        void Set(Transform bone, Quaternion inRoot)
        {
            bone.localRotation = Quaternion.Inverse(InRoot(bone.parent)) * inRoot;
        }

        static bool Same(Quaternion a, Quaternion b)
        {
            // Exact equality on purpose: any write by the animation, however small, counts as a
            // new pose.
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        static bool Same(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        sealed class Leg
        {
            public Transform upper;
            public Transform lower;
            public Transform foot;
            public float sole;
            public float planted;
            public Vector3 target;
            public Quaternion wanted;
            public Quaternion laidUpper;
            public Quaternion laidLower;
            public Quaternion laidFoot;
            public Vector3 soleUp = Vector3.up;
            public Vector3 kneeAhead = Vector3.forward;
            public Quaternion stood = Quaternion.identity;
            public Quaternion level = Quaternion.identity;
        }

        /// <summary>The ground's height and normal under a world point, if there is ground.</summary>
        public delegate bool GroundAt(Vector3 world, out float height, out Vector3 normal);

        /// <summary>Where the feet stand and how they lie, in the root's frame.</summary>
        public struct Standing
        {
            public float left;
            public float right;
            public Quaternion leftFoot;
            public Quaternion rightFoot;
            public Vector3 middle;
            public bool measured;
        }
    } // class FootPlanter
} // namespace LannoRex.Game
