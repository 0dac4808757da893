/*
 * Pushes humanoid upper arms out of an ellipsoid that stands in for the torso by rotating each
 * clavicle forward about the torso's up axis. Each call rebuilds a torso frame from the current
 * clavicle and neck positions in root space. For each arm it scores candidate angles by rebuilding
 * the elbow from the arm segment lengths and a given wrist target, summing how deep points on the
 * upper arm sit inside the ellipsoid. It writes the best angle to the clavicle bone and records
 * it. Lead then trail are processed, with opposite rotation signs.
 */
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Keeps the upper arms outside the UMA torso after the swing pose has been
    /// applied. For each arm the clavicle is rotated about the torso's up axis by
    /// an angle found with a coarse search followed by a ternary search, using an
    /// ellipsoid torso and an elbow rebuilt from the arm lengths and wrist target.
    /// </summary>
    public sealed class UmaShoulderClearance
    {
        /// <summary>
        /// Upper bound in degrees for the clavicle rotation search.
        /// </summary>
        private const float MaximumProtraction = 35f;

        /// <summary>
        /// Angles applied by the latest Apply call; both are reset to 0 at its start and stay 0
        /// when it exits early.
        /// </summary>
        public float LeadDegrees { get; private set; }
        public float TrailDegrees { get; private set; }
        private readonly Transform _root;
        private readonly Transform _neck;
        private readonly Arm _lead;
        private readonly Arm _trail;

        public UmaShoulderClearance(Animator body)
        {
            if (body == null || !body.isHuman) return;
            _root = body.transform;
            _neck = body.GetBoneTransform(HumanBodyBones.Neck);
            _lead = new Arm(body, true);
            _trail = new Arm(body, false);
        }

        /// <summary>
        /// Wrist targets are in root-local space; Apply should run after the swing pose is set,
        /// since it reads the current bone positions.
        /// </summary>
        public void Apply(Vector3 leadWristRoot, Vector3 trailWristRoot)
        {
            LeadDegrees = TrailDegrees = 0f;
            if (_root == null || _neck == null || _lead == null || _trail == null ||
                !_lead.Valid || !_trail.Valid) return;
            // Root units per metre; Point returns root-local coordinates, so metre constants are
            // multiplied by this.
            float metres = 1f / Mathf.Max(1e-5f, Mathf.Abs(_root.lossyScale.x));
            Vector3 lead = Point(_lead.Clavicle);
            Vector3 trail = Point(_trail.Clavicle);
            Vector3 centre = (lead + trail) * 0.5f;
            Vector3 up = (Point(_neck) - centre).normalized;
            // Right points from the lead clavicle toward the trail clavicle, kept perpendicular to
            // up.
            Vector3 right = Vector3.ProjectOnPlane(trail - lead, up).normalized;
            Vector3 forward = Vector3.Cross(right, up).normalized;
            if (up.sqrMagnitude < 0.5f || right.sqrMagnitude < 0.5f ||
                forward.sqrMagnitude < 0.5f) return;
            // The ellipsoid centre sits 14.5 cm below the clavicle midpoint and 5.2 cm forward.
            // Its right radius is 92 percent of half the upper-arm spacing plus 3 cm, and its up
            // and forward radii are 23.8 cm and 16.5 cm.
            Torso torso = new Torso
            {
                centre = centre - up * (0.145f * metres) + forward * (0.052f * metres),
                right = right, up = up, forward = forward,
                radii = new Vector3(Vector3.Distance(Point(_lead.Upper), Point(_trail.Upper)) *
                        0.5f * 0.92f + 0.030f * metres,
                    0.238f * metres, 0.165f * metres)
            };
            LeadDegrees = Protract(_lead, torso, 1f, metres, leadWristRoot);
            // Lead rotates with +1 and trail with -1 about the same up axis, so both clavicles
            // turn the same way relative to their own side. The lead is rotated first, so the
            // trail arm's bones are read after that change.
            TrailDegrees = Protract(_trail, torso, -1f, metres, trailWristRoot);
        }

        private Vector3 Point(Transform bone) { return _root.InverseTransformPoint(bone.position); }

        private float Protract(Arm arm, Torso torso, float sign, float metres,
            Vector3 wristTarget)
        {
            // The pose is captured before any rotation. Segment lengths and the bend-plane normal
            // come from the current shoulder, elbow and hand bones, while the wrist end is the
            // supplied target.
            Pose pose = new Pose
            {
                pivot = Point(arm.Clavicle),
                shoulder = Point(arm.Upper),
                elbow = Point(arm.Lower),
                wrist = wristTarget
            };
            Vector3 hand = Point(arm.Hand);
            pose.first = Vector3.Distance(pose.shoulder, pose.elbow);
            pose.second = Vector3.Distance(pose.elbow, hand);
            pose.normal = Vector3.Cross(pose.elbow - pose.shoulder, hand - pose.elbow);
            if (pose.first < 0.0001f || pose.second < 0.0001f) return 0f;
            float best = 0f;
            float bestCost = Cost(0f, pose, torso, sign, metres);
            // Coarse pass over 5, 10, … 35 degrees against the unrotated cost; ties keep the
            // smaller angle.
            for (float yaw = 5f; yaw <= MaximumProtraction; yaw += 5f)
            {
                float cost = Cost(yaw, pose, torso, sign, metres);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = yaw;
                }
            }
            /// Refine around the best coarse angle; the refined angle is only
            /// taken when it lowers the cost.
            float low = Mathf.Max(0f, best - 5f);
            float high = Mathf.Min(MaximumProtraction, best + 5f);
            // A ternary search over a window of at most 10 degrees; 16 rounds shrink it by
            // (2/3)^16, about 0.0015, to roughly 0.015 degrees.
            for (int iteration = 0; iteration < 16; iteration++)
            {
                float a = Mathf.Lerp(low, high, 1f / 3f);
                float b = Mathf.Lerp(low, high, 2f / 3f);
                if (Cost(a, pose, torso, sign, metres) < Cost(b, pose, torso, sign, metres))
                    high = b; else low = a;
            }
            float refinedYaw = (low + high) * 0.5f;
            if (Cost(refinedYaw, pose, torso, sign, metres) < bestCost)
                best = refinedYaw;
            // Angles below 0.05 degrees leave the clavicle untouched.
            if (best < 0.05f) return 0f;
            // The rotation is built in root space: root-relative clavicle and parent rotations let
            // the torso-up rotation be applied there and converted back to a local rotation under
            // the parent.
            Quaternion worldClavicle = (_root.worldToLocalMatrix *
                arm.Clavicle.localToWorldMatrix).rotation;
            Quaternion worldParent = (_root.worldToLocalMatrix *
                arm.Clavicle.parent.localToWorldMatrix).rotation;
            arm.Clavicle.localRotation = Quaternion.Inverse(worldParent) *
                Quaternion.AngleAxis(sign * best, torso.up) * worldClavicle;
            return best;
        }

        /// <summary>
        /// Rotates the shoulder about the clavicle pivot, rebuilds the elbow for the wrist target,
        /// and returns summed squared ellipsoid overlap plus a small angle penalty. An unreachable
        /// or degenerate wrist scores float.MaxValue.
        /// </summary>
        private static float Cost(float degrees, Pose pose, Torso torso,
            float sign, float metres)
        {
            Quaternion rotation = Quaternion.AngleAxis(sign * degrees, torso.up);
            Vector3 shoulder = pose.pivot + rotation *
                (pose.shoulder - pose.pivot);
            Vector3 toWrist = pose.wrist - shoulder;
            float distance = toWrist.magnitude;
            if (distance < 1e-5f) return float.MaxValue;
            /// The wrist must be reachable by the two arm segments.
            if (distance > pose.first + pose.second - 0.0002f * metres ||
                distance < Mathf.Abs(pose.first - pose.second) + 0.00001f * metres)
                return float.MaxValue;
            Vector3 axis = toWrist / distance;
            // Law of cosines distance from shoulder to the elbow's foot on the shoulder–wrist
            // line; for first 0.3, second 0.25 and distance 0.4 it is 0.1875 / 0.8 = 0.234,
            // leaving an offset of sqrt(0.09 - 0.0549) ≈ 0.187.
            float alongShoulder = (pose.first * pose.first - pose.second * pose.second +
                distance * distance) / (2f * distance);
            // The elbow bends perpendicular to the wrist line within the rotated bend plane; if
            // the plane normal is parallel to that line, the rotated current elbow direction is
            // used instead.
            Vector3 side = Vector3.Cross(axis, rotation * pose.normal);
            if (side.sqrMagnitude < 1e-8f)
                side = Vector3.ProjectOnPlane(rotation * (pose.elbow - pose.shoulder), axis);
            if (side.sqrMagnitude < 1e-8f) return float.MaxValue;
            Vector3 modelledElbow = shoulder + axis * alongShoulder +
                side.normalized * Mathf.Sqrt(Mathf.Max(0f,
                    pose.first * pose.first - alongShoulder * alongShoulder));
            float penetration = 0f;
            // Five points at 1/6 to 5/6 along the upper arm; a point at normalized ellipsoid
            // radius r < 1 adds (1 - r)^2.
            for (int sample = 1; sample <= 5; sample++)
            {
                Vector3 point = Vector3.Lerp(shoulder, modelledElbow, sample / 6f);
                Vector3 local = point - torso.centre;
                float x = Vector3.Dot(local, torso.right) / torso.radii.x;
                float y = Vector3.Dot(local, torso.up) / torso.radii.y;
                float z = Vector3.Dot(local, torso.forward) / torso.radii.z;
                float ellipsoid = Mathf.Sqrt(x * x + y * y + z * z);
                float overlap = Mathf.Max(0f, 1f - ellipsoid);
                penetration += overlap * overlap;
            }
            // The angle penalty is at most 0.003 at the 35 degree limit, so the search prefers
            // smaller rotations when overlap is equal.
            return penetration + 0.003f * Mathf.Pow(degrees / MaximumProtraction, 2f);
        }

        /// <summary>
        /// Bones of one arm; the lead arm is built with left = true, so it uses the left-side
        /// bones.
        /// </summary>
        private sealed class Arm
        {
            public readonly Transform Clavicle;
            public readonly Transform Upper;
            public readonly Transform Lower;
            public readonly Transform Hand;
            public bool Valid { get { return Clavicle != null && Upper != null && Lower != null && Hand != null; } }

            public Arm(Animator body, bool left)
            {
                Clavicle = body.GetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
                Upper = body.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                Lower = body.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                Hand = body.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            }
        }

        /// <summary>
        /// Root-space arm data shared by every cost evaluation: pivot is the clavicle, normal the
        /// bend-plane normal, and first and second the upper and lower arm lengths.
        /// </summary>
        private struct Pose
        {
            public Vector3 pivot, shoulder, elbow, wrist, normal;
            public float first, second;
        }

        /// <summary>
        /// Ellipsoid centre, unit axes and per-axis radii in root units.
        /// </summary>
        private struct Torso
        {
            public Vector3 centre, right, up, forward, radii;
        }
    }
}
