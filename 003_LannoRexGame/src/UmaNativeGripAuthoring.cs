/*
 * Poses four finger chains of one hand around a club shaft by coordinate descent over 15 numbers:
 * two offsets that place the shaft centre in the hand, a fixed axis slope, and three flexion
 * angles for each finger. Chain evaluates finger joint positions in hand space for a given set of
 * angles, and FitState scores a parameter set by how far each finger segment sits from the shaft
 * axis and how close the outer joints sit to preferred radii. Each parameter is stepped up and
 * down within Bounds, and a step is kept only when it lowers the score. A fit that still touches
 * the shaft or leaves a finger too far out is rejected before any bone is changed; otherwise the
 * angles are written to the bones.
 */
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Fits the finger joint angles of one UMA hand around a club grip. A local
    /// search over the grip centre offset and the finger flexion angles keeps the
    /// finger segments clear of the shaft, then the solved angles are written to the
    /// finger bones and the grip centre and shaft axis are returned.
    /// </summary>
    public static class UmaNativeGripAuthoring
    {
        /// <summary>
        /// Target minimum distance in metres from any finger segment to the shaft axis; closer
        /// segments are penalized.
        /// </summary>
        private const float Clearance = 0.021f;
        /// <summary>
        /// Two centre offsets, one slope, then three angles for each of four fingers.
        /// </summary>
        private const int ParameterCount = 15;
        /// <summary>
        /// Parameter 2; Bounds pins it to this value and the search skips it, so the axis tilt
        /// never changes.
        /// </summary>
        public const float GolfDiagonalSlope = 1.3f;
        /// <summary>
        /// Per-finger limits and preferred values in degrees for the first and second flexion
        /// angles, indexed by finger.
        /// </summary>
        private static readonly float[] McpMinimum = { 10f, 25f, 35f, 45f };
        private static readonly float[] McpMaximum = { 65f, 70f, 80f, 85f };
        private static readonly float[] McpPreferred = { 25f, 40f, 55f, 65f };
        private static readonly float[] PipPreferred = { 85f, 80f, 75f, 70f };
        /// <summary>
        /// Starting flexion angles in degrees for each finger, in x, y, z joint order.
        /// </summary>
        private static readonly Vector3[] HingeSeed =
        {
            new Vector3(13f, 100f, 29.7f),
            new Vector3(32f, 85.4f, 39.2f),
            new Vector3(39.5f, 71.6f, 18.7f),
            new Vector3(76.5f, 84.6f, 37.6f)
        };

        /// <summary>
        /// Each finger needs four transforms forming a direct parent chain plus three bind
        /// rotations, one per bending joint; the fourth transform is only positioned.
        /// </summary>
        public static bool Fit(Transform hand, Transform[][] digits,
            Quaternion[][] bind, out Vector3 palm, out Vector3 shaft)
        {
            palm = shaft = Vector3.zero;
            if (hand == null || digits == null || bind == null ||
                digits.Length != 4 || bind.Length != 4) return false;
            // Hand-space positions are multiplied by this scale, so the fit runs in metres and
            // palm is converted back by dividing by it.
            float meters = Mathf.Abs(hand.lossyScale.x);
            if (meters < 1e-5f) return false;
            Chain[] chains = new Chain[4];
            float[] values = new float[ParameterCount];
            for (int finger = 0; finger < 4; finger++)
            {
                if (digits[finger] == null || digits[finger].Length != 4 ||
                    bind[finger] == null || bind[finger].Length != 3) return false;
                for (int joint = 0; joint < 4; joint++)
                {
                    if (digits[finger][joint] == null ||
                        (joint > 0 && digits[finger][joint].parent !=
                            digits[finger][joint - 1])) return false;
                }
                // Evaluating with the seed angles fills the chain's points so the hand frame below
                // can be built from the knuckles and first segments.
                chains[finger] = new Chain(hand, digits[finger], bind[finger], meters);
                // Parameters of finger f start at 3 + 3f; finger 2, for example, uses indices 9 to
                // 11.
                int offset = 3 + finger * 3;
                values[offset + 0] = HingeSeed[finger].x;
                values[offset + 1] = HingeSeed[finger].y;
                values[offset + 2] = HingeSeed[finger].z;
                chains[finger].Evaluate(values, offset);
            }
            Vector3 inputCentre = Vector3.zero;
            // Mean of the four knuckle positions, points[0], in hand space and metres.
            foreach (Chain chain in chains) inputCentre += chain.points[0] * 0.25f;
            Vector3 knuckles = inputCentre.normalized;
            // Direction from finger 3's knuckle to finger 0's, with the component along the
            // knuckle direction removed.
            Vector3 forward = Vector3.ProjectOnPlane(
                chains[0].points[0] - chains[3].points[0], knuckles).normalized;
            Vector3 inward = Vector3.Cross(forward, knuckles).normalized;
            // Collinear or coincident knuckles leave a near-zero axis, and the fit fails.
            if (knuckles.sqrMagnitude < 0.5f || forward.sqrMagnitude < 0.5f ||
                inward.sqrMagnitude < 0.5f) return false;
            Vector3 inputAngularSide = Vector3.zero;
            foreach (Chain chain in chains) inputAngularSide += chain.points[1] - chain.points[0];
            /// The inward direction is flipped to the side the first finger
            /// segments point to.
            if (Vector3.Dot(inward, inputAngularSide) < 0f) inward = -inward;
            values[0] = -0.03545f;
            values[1] = 0.02956f;
            values[2] = GolfDiagonalSlope;
            // Arguments bind by position: FitState stores the mean knuckle point as its knuckles,
            // the unit knuckle direction as its forward, and the finger 3 to finger 0 direction as
            // its across. Centre therefore starts at the mean knuckle point, and Axis is the
            // across direction tilted by the slope.
            FitState state = new FitState(chains, inputCentre, knuckles, forward, inward);
            // Three passes of 24 sweeps; the step scale resets to 1 each pass and shrinks by 0.8
            // per sweep, down to about 0.006 by the last sweep.
            for (int pass = 0; pass < 3; pass++)
            {
                float step = 1f;
                for (int iteration = 0; iteration < 24; iteration++)
                {
                    for (int index = 0; index < ParameterCount; index++)
                    {
                        if (index == 2) continue;
                        // Base step is 8 mm for the centre offsets and 15 degrees for the angles,
                        // times the current step scale.
                        float amount = (index < 2 ? 0.008f
                            : index == 2 ? 0.10f
                            : 15f) * step;
                        float original = values[index];
                        float accepted = original;
                        // The baseline is recomputed for each parameter because earlier parameters
                        // in this sweep may have moved.
                        float best = state.Error(values);
                        Bounds(index, out float min, out float max);
                        // Both directions are tried from the same original value, and only the
                        // lower-scoring clamped candidate replaces it.
                        for (int direction = -1; direction <= 1; direction += 2)
                        {
                            values[index] = Mathf.Clamp(original + direction * amount,
                                min, max);
                            float candidate = state.Error(values);
                            if (candidate < best)
                            {
                                best = candidate;
                                accepted = values[index];
                            }
                        }
                        values[index] = accepted;
                    }
                    step *= 0.8f;
                }
            }
            // The last Error call may have been for a rejected candidate, so scoring the accepted
            // values again refreshes minimumClearance and maximumDistalRadius.
            state.Error(values);
            /// Refuse the grip when the fingers come too close to the shaft or the
            /// middle segments sit too far from it.
            if (state.minimumClearance < 0.0205f ||
                state.maximumDistalRadius > 0.027f) return false;
            // The centre is returned in hand-local units and the axis as a unit direction in hand
            // space.
            palm = state.Centre(values) / meters;
            shaft = state.Axis(values);
            /// Install the solved finger angles onto the finger bones.
            for (int finger = 0; finger < 4; finger++)
                for (int joint = 0; joint < 3; joint++)
                    digits[finger][joint].localRotation = bind[finger][joint] *
                        Quaternion.AngleAxis(-values[3 + finger * 3 + joint], Vector3.right);
            return true;
        }

        /// <summary>
        /// Forward kinematics for one finger from cached rest data; a Chain is reused for every
        /// evaluation.
        /// </summary>
        private sealed class Chain
        {
            private readonly Matrix4x4 _parent;
            private readonly Quaternion[] _bind;
            private readonly float _worldScale;
            private readonly Vector3[] _position = new Vector3[4];
            private readonly Vector3[] _scale = new Vector3[4];
            public readonly Vector3[] points = new Vector3[4];

            public Chain(Transform hand, Transform[] joints, Quaternion[] bind,
                float scale)
            {
                // Maps the finger root's parent space into hand space, captured once at
                // construction, so later hand or parent motion is not seen.
                _parent = hand.worldToLocalMatrix * joints[0].parent.localToWorldMatrix;
                _bind = bind;
                _worldScale = scale;
                for (int joint = 0; joint < 4; joint++)
                {
                    _position[joint] = joints[joint].localPosition;
                    _scale[joint] = joints[joint].localScale;
                }
            }

            /// <summary>
            /// Each point is the joint's rest local position under the accumulated matrix, scaled
            /// to metres; the rotation for joint j is its bind rotation followed by a flexion of
            /// the matching angle about local x, negated.
            /// </summary>
            public void Evaluate(float[] angles, int offset)
            {
                Matrix4x4 matrix = _parent;
                for (int joint = 0; joint < 4; joint++)
                {
                    points[joint] = matrix.MultiplyPoint3x4(_position[joint]) * _worldScale;
                    // The fingertip only gets a position; there is no fourth angle.
                    if (joint == 3) break;
                    Quaternion local = _bind[joint] *
                        Quaternion.AngleAxis(-angles[offset + joint], Vector3.right);
                    matrix *= Matrix4x4.TRS(_position[joint], local, _scale[joint]);
                }
            }
        }

        /// <summary>
        /// Holds the hand frame and scores parameter sets, recording clearance statistics from the
        /// most recent Error call.
        /// </summary>
        private sealed class FitState
        {
            private readonly Chain[] _chains;
            private readonly Vector3 _knuckles;
            private readonly Vector3 _forward;
            private readonly Vector3 _across;
            private readonly Vector3 _inward;
            /// <summary>
            /// Smallest segment-to-axis distance and largest radius of points[2] seen in the latest
            /// Error call.
            /// </summary>
            public float minimumClearance;
            public float maximumDistalRadius;

            public FitState(Chain[] chains, Vector3 knuckles, Vector3 forward,
                Vector3 across, Vector3 inward)
            {
                _chains = chains;
                _knuckles = knuckles;
                _forward = forward;
                _across = across;
                _inward = inward;
            }

            public Vector3 Centre(float[] values)
            {
                return _knuckles + _forward * values[0] + _inward * values[1];
            }

            public Vector3 Axis(float[] values)
            {
                return (_across + _forward * values[2]).normalized;
            }

            /// <summary>
            /// Each segment is projected onto the plane through the centre perpendicular to the
            /// axis, and its projected closest approach to the axis is its clearance.
            /// </summary>
            public float Error(float[] values)
            {
                Vector3 centre = Centre(values);
                Vector3 axis = Axis(values);
                float error = 0f;
                minimumClearance = float.PositiveInfinity;
                maximumDistalRadius = 0f;
                for (int finger = 0; finger < 4; finger++)
                {
                    Chain chain = _chains[finger];
                    int offset = 3 + finger * 3;
                    chain.Evaluate(values, offset);
                    Vector3 previous = Vector3.ProjectOnPlane(
                        chain.points[0] - centre, axis);
                    for (int joint = 1; joint < 4; joint++)
                    {
                        Vector3 current = Vector3.ProjectOnPlane(
                            chain.points[joint] - centre, axis);
                        Vector3 delta = current - previous;
                        // Closest point on the projected segment to the axis; for example previous
                        // (0.03, 0) and delta (-0.04, 0) give fraction 0.0012 / 0.0016 = 0.75, a
                        // point at the origin and clearance 0.
                        float fraction = Mathf.Clamp01(-Vector3.Dot(previous, delta) /
                            Mathf.Max(1e-10f, delta.sqrMagnitude));
                        float clearance = (previous + delta * fraction).magnitude;
                        minimumClearance = Mathf.Min(minimumClearance, clearance);
                        // A quadratic penalty weighted 40 applies only when a segment is nearer
                        // than 21 mm.
                        error += 40f * Mathf.Pow(Mathf.Max(0f,
                            UmaNativeGripAuthoring.Clearance - clearance), 2f);
                        if (joint >= 2)
                        {
                            // points[2] is pulled toward a 25 mm radius and points[3] toward 23
                            // mm.
                            float meanRadius = joint == 2 ? 0.025f : 0.023f;
                            error += Mathf.Pow(current.magnitude - meanRadius, 2f);
                        }
                        if (joint == 2)
                        {
                            // Only points[2] feeds the reported radius, and beyond 26.5 mm it pays
                            // an extra penalty weighted 8.
                            maximumDistalRadius = Mathf.Max(maximumDistalRadius,
                                current.magnitude);
                            error += 8f * Mathf.Pow(Mathf.Max(0f,
                                current.magnitude - 0.0265f), 2f);
                        }
                        previous = current;
                    }
                    // A weak pull toward the preferred angles, normalized by 60 degrees, breaks
                    // ties without overriding the clearance terms.
                    error += 5e-5f * (
                        Mathf.Pow((values[offset + 0] - McpPreferred[finger]) / 60f, 2f) +
                        Mathf.Pow((values[offset + 1] - PipPreferred[finger]) / 60f, 2f) +
                        Mathf.Pow((values[offset + 2] - 30f) / 60f, 2f));
                }
                return error;
            }
        }

        /// <summary>
        /// Parameters 0 and 1 are centre offsets in metres and parameter 2 is pinned; from 3 on, (p
        /// - 3) % 3 picks the joint and (p - 3) / 3 the finger. For example p = 9 is finger 2's
        /// first joint, 35 to 80 degrees, and p = 7 is finger 1's second joint, 55 to 100 degrees.
        /// </summary>
        private static void Bounds(int parameter, out float min, out float max)
        {
            if (parameter == 0) { min = -0.070f; max = 0.025f; return; }
            if (parameter == 1) { min = 0.010f; max = 0.075f; return; }
            if (parameter == 2) { min = GolfDiagonalSlope; max = GolfDiagonalSlope; return; }
            switch ((parameter - 3) % 3)
            {
                case 0: min = McpMinimum[(parameter - 3) / 3];
                    max = McpMaximum[(parameter - 3) / 3]; break;
                case 1: min = 55f; max = 100f; break;
                default: min = 15f; max = 55f; break;
            }
        }
    }
}
