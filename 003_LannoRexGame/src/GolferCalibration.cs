using System.Globalization;
using UnityEngine;

namespace LannoRex.Game
{
    /// Reads one swing clip's own motion and writes the fitted values onto its GolferSwing: the club in
    /// the hands, the ball and target line in root space, and the swing's key times.
    /// The club is carried by the lead (left) hand; the trail (right) hand may take it at the top.
    public static class GolferCalibration
    {
        /// Samples per second of clip.
        private const float SampleRate = 60f;

        /// Lead palm to the butt end of the grip.
        private const float HandToButt = 0.07f;

        /// Offset from the shaft's end to the centre of the club face, toward the toe and the target.
        private const float FaceCenterOffset = 0.045f;

        /// Shaft angle from the ground when the hands give no usable line.
        private const float TypicalLieDeg = 58f;

        /// How much better the trail hand must line the shaft up at the top before it takes the club.
        private const float TrailHandMarginDeg = 10f;

        public static bool Calibrate(Animator animator, AnimationClip clip, GolferSwing swing, out string report)
        {
            report = string.Empty;
            if (animator == null || clip == null || swing == null)
            {
                report = "nothing to calibrate";
                return false;
            }
            if (!animator.isHuman)
            {
                report = "the character is not a Humanoid rig";
                return false;
            }

            var root = animator.transform;
            var leadHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            var trailHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            if (leadHand == null || trailHand == null || hips == null)
            {
                report = "the rig has no hand or hip bones";
                return false;
            }
            var leadKnuckle = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
            var trailKnuckle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);

            // At least 8 samples even for a very short clip; a 2 s clip gives 2 × 60 + 1 = 121.
            int count = Mathf.Max(8, Mathf.CeilToInt(clip.length * SampleRate) + 1);
            var times = new float[count];
            var hands = new Vector3[count];
            var leadPalms = new Vector3[count];
            var trailPalms = new Vector3[count];
            var leadFrames = new Matrix4x4[count];
            var trailFrames = new Matrix4x4[count];

            using (var sampler = new ClipSampler(animator))
            {
                for (int index = 0; index < count; index++)
                {
                    // Capped at the clip's length, so the last sample lands on the end and any
                    // extra samples repeat it.
                    float time = Mathf.Min(clip.length, index / SampleRate);
                    sampler.Sample(clip, time);
                    times[index] = time;
                    leadPalms[index] = root.InverseTransformPoint(Palm(leadHand, leadKnuckle));
                    trailPalms[index] = root.InverseTransformPoint(Palm(trailHand, trailKnuckle));
                    hands[index] = 0.5f * (leadPalms[index] + trailPalms[index]);
                    // Hand frames are kept relative to the root so the fit does not depend on
                    // where the character stands.
                    leadFrames[index] = root.worldToLocalMatrix * leadHand.localToWorldMatrix;
                    trailFrames[index] = root.worldToLocalMatrix * trailHand.localToWorldMatrix;
                }

                var keys = SwingTiming.Detect(times, hands);
                if (!keys.IsValid)
                {
                    report = "no swing found in the clip (the hands never clearly speed up and stop)";
                    return false;
                }

                int address = IndexOf(times, keys.address);
                int impact = IndexOf(times, keys.impact);
                // Two samples either side of impact, clamped to the ends of the clip: about a 4/60
                // s window.
                int beforeImpact = Mathf.Max(0, impact - 2);
                int afterImpact = Mathf.Min(count - 1, impact + 2);

                // The target line: where the hands travel through impact, flattened to the ground.
                var target = Vector3.ProjectOnPlane(hands[afterImpact] - hands[beforeImpact], Vector3.up);
                // Hands that barely move through impact give no direction to normalize.
                if (target.sqrMagnitude < 1e-08f)
                {
                    report = "the hands do not move through impact";
                    return false;
                }
                target.Normalize();

                // Back to the address pose: the feet may give a cleaner line than the hands.
                sampler.Sample(clip, keys.address);
                bool alongFeet = false;
                if (StanceLine(animator, root, out var feetLine))
                {
                    float angle = Vector3.Angle(feetLine, target);
                    // The feet count only when they run within 45° of the hand line in either
                    // direction; line 152 takes the sign from the hand line.
                    alongFeet = angle < 45f || angle > 135f;
                    if (alongFeet) target = Vector3.Dot(feetLine, target) >= 0f ? feetLine : -feetLine;
                }

                // Away from the golfer, across the target line.
                var hipsInRoot = root.InverseTransformPoint(hips.position);
                var outward = Vector3.ProjectOnPlane(hands[address] - hipsInRoot, Vector3.up);
                outward = Vector3.ProjectOnPlane(outward, target);
                // Hands straight over the hips give no outward direction, so a side vector of the
                // target line is used.
                if (outward.sqrMagnitude < 1e-06f) outward = Vector3.Cross(Vector3.up, target);
                outward.Normalize();

                // Shaft direction, hands to head: the typical lie, pulled toward the line through both
                // hands when that line is close to it.
                float lie = TypicalLieDeg * Mathf.Deg2Rad;
                // For 58°, that is about 0.53 outward and 0.85 down, a unit vector.
                var typicalShaft = outward * Mathf.Cos(lie) - Vector3.up * Mathf.Sin(lie);
                var handLine = trailPalms[address] - leadPalms[address];
                var shaft = typicalShaft;
                // The hands must be more than 3 cm apart and within 30° of the typical lie to
                // steer the shaft.
                bool alongHands = handLine.magnitude > 0.03f && Vector3.Angle(handLine, typicalShaft) < 30f;
                if (alongHands) shaft = Vector3.Slerp(typicalShaft, handLine.normalized, 0.6f).normalized;

                // The butt sits above the lead palm; the head rests just over the ground.
                var butt = leadPalms[address] - shaft * HandToButt;
                // Length is what brings the head to 5 mm above the ground: a butt 0.9 m high with
                // shaft.y −0.85 gives 0.895 / 0.85 ≈ 1.05 m. The 0.2 floor stops a near-flat shaft
                // from blowing up the length, and the result is held to 0.75–1.3 m.
                float length = Mathf.Clamp((butt.y - 0.005f) / Mathf.Max(0.2f, -shaft.y), 0.75f, 1.3f);
                var head = butt + shaft * length;

                // The club's forward faces the target across the shaft and its up is back along
                // the shaft, so its down is the shaft and its right the toe.
                var clubRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(target, shaft).normalized, -shaft);
                var toe = clubRotation * Vector3.right;
                var clubFrame = Matrix4x4.TRS(butt, clubRotation, Vector3.one);

                // The club is stored relative to the lead hand at address so it can be carried by
                // that hand through every sample.
                var clubInLeadHand = leadFrames[address].inverse * clubFrame;
                swing.clubPositionInHand = (Vector3)clubInLeadHand.GetColumn(3);
                swing.clubRotationInHand = clubInLeadHand.rotation;
                swing.clubLength = length;

                // At the top: which hand's grip lines the shaft up with the line between the hands.
                var clubInTrailHand = trailFrames[address].inverse * clubFrame;
                int top = IndexOf(times, keys.top);
                var topHandLine = trailPalms[top] - leadPalms[top];
                var leadShaftAtTop = (leadFrames[top] * clubInLeadHand).MultiplyVector(Vector3.down).normalized;
                var trailShaftAtTop = (trailFrames[top] * clubInTrailHand).MultiplyVector(Vector3.down).normalized;
                // The trail hand takes the club only if its shaft sits more than 10° closer to the
                // hand line than the lead hand's does.
                bool trailHolds = topHandLine.magnitude > 0.03f
                    && Vector3.Angle(trailShaftAtTop, topHandLine) + TrailHandMarginDeg < Vector3.Angle(leadShaftAtTop, topHandLine);

                swing.clubRotationInTrailHand = clubInTrailHand.rotation;
                swing.trailHandAtTop = trailHolds ? 1f : 0f;
                // 0 when the shaft is level at the top, 90 when it points straight up or down.
                swing.topShaftDegrees = Mathf.Abs(90f - Vector3.Angle(trailHolds ? trailShaftAtTop : leadShaftAtTop, Vector3.down));

                var ball = head + toe * FaceCenterOffset + target * FaceCenterOffset;
                // The ball rests on the ground plane whatever the head's height.
                ball.y = 0f;
                swing.ballInRoot = ball;
                swing.targetInRoot = target;
                swing.aimedAlongFeet = alongFeet;

                // The clubhead's path through the clip, carried by the lead hand, sharpens the impact time.
                var headPath = new Vector3[count];
                // Centre of the face in club space: the full length down the shaft, then toward
                // the toe.
                var faceInClub = Vector3.down * length + Vector3.right * FaceCenterOffset;
                for (int index = 0; index < count; index++)
                    headPath[index] = (leadFrames[index] * clubInLeadHand).MultiplyPoint3x4(faceInClub);

                keys.impact = SwingTiming.RefineImpact(times, headPath, headPath[address], keys.impact, 0.12f);
                // Impact must come after the top; otherwise it falls 0.2 s after the top, no later
                // than the clip's end.
                if (keys.impact <= keys.top) keys.impact = Mathf.Min(clip.length, keys.top + 0.2f);

                swing.times = keys;
                swing.clip = clip;

                report = string.Format(CultureInfo.InvariantCulture,
                    "address {0:F2} s, top {1:F2} s, impact {2:F2} s, finish {3:F2} s of {4:F2} s; club {5:F2} m ({6}); ball {7:F2} m from the feet; aimed along the {8}; at the top the club is {9:F0} deg from level{10}",
                    keys.address, keys.top, keys.impact, keys.finish, clip.length, length,
                    alongHands ? "line through the hands" : "typical lie",
                    new Vector2(ball.x, ball.z).magnitude,
                    alongFeet ? "feet" : "hands through impact",
                    swing.topShaftDegrees,
                    trailHolds ? ", held by the trail hand" : string.Empty);
                return true;
            }
        }

        /// Lead toes to trail toes (or feet, without toes) on the ground, in root space.
        private static bool StanceLine(Animator animator, Transform root, out Vector3 line)
        {
            line = Vector3.zero;
            var lead = animator.GetBoneTransform(HumanBodyBones.LeftToes);
            var trail = animator.GetBoneTransform(HumanBodyBones.RightToes);
            if (lead == null || trail == null)
            {
                lead = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                trail = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            if (lead == null || trail == null) return false;

            line = Vector3.ProjectOnPlane(root.InverseTransformPoint(lead.position) - root.InverseTransformPoint(trail.position), Vector3.up);
            if (line.magnitude < 0.1f) return false;
            line.Normalize();
            return true;
        }

        /// Middle of the palm: most of the way from the wrist to the middle finger's knuckle.
        private static Vector3 Palm(Transform hand, Transform knuckle) =>
            knuckle != null ? Vector3.Lerp(hand.position, knuckle.position, 0.6f) : hand.position;

        /// The sample closest to time.
        private static int IndexOf(float[] times, float time)
        {
            // Ties keep the earlier sample.
            int best = 0;
            for (int index = 1; index < times.Length; index++)
                if (Mathf.Abs(times[index] - time) < Mathf.Abs(times[best] - time)) best = index;
            return best;
        }
    }
}
