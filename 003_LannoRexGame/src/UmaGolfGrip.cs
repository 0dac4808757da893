/*
 * Poses a humanoid's hands, arms and fingers around a golf club and moves the club to match.
 * Construction reads arm and finger bones from the Animator and recovers bind-pose frames from the
 * skinned meshes. It then builds a closed finger pose and a grip frame for each hand, either
 * copied from an authored UmaGolfGripPose asset or fitted around the fingers. Apply closes the
 * fingers, solves a club orientation and a butt position both arms can reach, drives each arm with
 * a two-bone IK solver and moves the club. Positions are handled in the root transform's space,
 * and Apply and TryGetClubFrame do nothing unless construction succeeded (IsUsable).
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace LannoRex.Game
{
    /// <summary>
    /// Authored grip data for each body type: each hand's palm point, club-in-hand rotation and
    /// finger curl offsets. When usable, it replaces the fitted grip in UmaGolfGrip.
    /// </summary>
    [CreateAssetMenu(menuName = "LannoRex/UMA Golf Grip Pose")]
    public sealed class UmaGolfGripPose : ScriptableObject
    {
        [Serializable]
        public sealed class Hand
        {
            /// <summary>
            /// A hand counts only with exactly 15 offsets, five digits of three joints, read at
            /// index finger*3 + joint with the thumb as finger 0.
            /// </summary>
            public bool IsUsable => fingerOffsets != null && fingerOffsets.Length == 15;
            /// <summary>
            /// Palm point in the hand bone's local space; it is copied into the arm's Palm, the
            /// point the grip distances are measured to.
            /// </summary>
            public Vector3 palm;
            /// <summary>
            /// Club orientation relative to the hand; it becomes the arm's GripFrame, whose inverse
            /// is the hand's rotation in club space.
            /// </summary>
            public Quaternion clubInHand = Quaternion.identity;
            [Tooltip("Local rotation offsets from the skin bind pose: thumb, index, middle, ring, little; three joints each.")]
            public Quaternion[] fingerOffsets = new Quaternion[0];
        }

        [Serializable]
        public sealed class Body
        {
            /// <summary>
            /// Both hands must be present and usable, otherwise the grip is fitted instead.
            /// </summary>
            public bool IsUsable => lead != null && trail != null && lead.IsUsable && trail.IsUsable;
            public Hand lead = new();
            public Hand trail = new();
        }

        public Body male = new();
        public Body female = new();
        /// <summary>
        /// Returns the female data when isFemale is true, otherwise the male data.
        /// </summary>
        public Body ForBody(bool isFemale) => isFemale ? female : male;
    }

    public sealed class UmaGolfGrip
    {
        /// <summary>
        /// Distance in world units along the shaft from the club butt to the lead palm point. Apply
        /// divides it by the root's x scale to get root units, so a root scale of 0.5 gives 0.14.
        /// </summary>
        public const float LeadGripDistance = 0.070f;
        /// <summary>
        /// Same measure for the trail hand, which sits farther down the shaft than the lead hand.
        /// </summary>
        public const float TrailGripDistance = 0.135f;

        private readonly Transform _root;
        private readonly Arm _lead, _trail;
        private readonly UmaShoulderClearance _shoulders;
        /// <summary>
        /// Authored data for the chosen body, or null when no asset was passed.
        /// </summary>
        private readonly UmaGolfGripPose.Body _authored;
        /// <summary>
        /// Parallel lists filled lead then trail, thumb to little finger, proximal to distal:
        /// finger bones, their closed local rotations and their bind rotations. IsUsable needs 30
        /// entries in the first two.
        /// </summary>
        private readonly List<Transform> _fingers = new();
        private readonly List<Quaternion> _closed = new();
        private readonly List<Quaternion> _bind = new();
        /// <summary>
        /// Grip roll for each swing instance, computed once by GripRoll and then reused.
        /// </summary>
        private readonly Dictionary<GolferSwing, Quaternion> _gripRolls = new();

        /// <summary>
        /// Bone references and grip data for one arm. Palm and Forward are in hand-local space, and
        /// Forward points from the wrist to the middle knuckle.
        /// </summary>
        private sealed class Arm
        {
            public readonly Transform Shoulder, Upper, Lower, Hand;
            public Transform Roll;
            public readonly Vector3 Forward;
            public Vector3 Palm, PalmNormal;
            /// <summary>
            /// GripFrame is the club's rotation relative to the hand; WristBind and RollBind are
            /// the hand's and the twist bone's bind rotations relative to the forearm.
            /// </summary>
            public Quaternion GripFrame, WristBind, RollBind;
            public bool HasBind, HasGrip;
            public bool Valid => Upper != null && Lower != null && Hand != null;

            /// <summary>
            /// Reads bind rotations relative to the forearm from the skin bind frames. If the hand
            /// or forearm has no frame, it returns early and HasBind stays false, so Fit skips the
            /// twist correction.
            /// </summary>
            public void CaptureBind(Dictionary<Transform, Matrix4x4> frames)
            {
                if (!frames.ContainsKey(Hand) || !frames.ContainsKey(Lower)) return;
                WristBind = (frames[Lower].inverse * frames[Hand]).rotation;
                // The twist bone is looked for only as a direct child named after the forearm plus
                // "Twist". Roll stays null unless RollBind was set.
                Roll = Lower.Find(Lower.name + "Twist");
                if (Roll != null && frames.ContainsKey(Roll))
                    RollBind = (frames[Lower].inverse * frames[Roll]).rotation;
                else Roll = null;
                HasBind = true;
            }

            public Arm(Animator body, HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones hand, HumanBodyBones knuckle)
            {
                Upper = body.GetBoneTransform(upper);
                Lower = body.GetBoneTransform(lower);
                Hand = body.GetBoneTransform(hand);
                // The shoulder is taken from the side of upper: LeftUpperArm gives LeftShoulder,
                // anything else RightShoulder.
                Shoulder = body.GetBoneTransform(upper == HumanBodyBones.LeftUpperArm
                    ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
                var bone = body.GetBoneTransform(knuckle);
                if (Hand != null && bone != null)
                {
                    // The default palm point lies 60% of the way from the wrist to the middle
                    // proximal knuckle. Without a knuckle bone, Palm and Forward stay zero.
                    Palm = Hand.InverseTransformPoint(Vector3.Lerp(Hand.position, bone.position, 0.6f));
                    Forward = Hand.InverseTransformPoint(bone.position).normalized;
                }
            }

            /// <summary>
            /// Builds the grip frame from a fitted hand-local palm point and shaft. The palm normal
            /// is the little-to-index knuckle vector crossed with Forward, flipped to point from
            /// the index knuckle toward the palm. Its part perpendicular to the shaft becomes the
            /// frame's forward (negated for the lead hand). The negative shaft is its up, so the
            /// frame's down axis is the shaft.
            /// </summary>
            public void SetGrip(Animator body, bool lead, Vector3 palm, Vector3 shaft)
            {
                var index = body.GetBoneTransform(lead ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
                var little = body.GetBoneTransform(lead ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal);
                var normal = Vector3.Cross(Hand.InverseTransformPoint(index.position) - Hand.InverseTransformPoint(little.position), Forward).normalized;
                if (Vector3.Dot(normal, palm - Hand.InverseTransformPoint(index.position)) < 0f) normal = -normal;
                var yardAxis = Vector3.ProjectOnPlane(normal, shaft).normalized;
                Palm = palm;
                PalmNormal = normal;
                GripFrame = Quaternion.LookRotation(lead ? -yardAxis : yardAxis, -shaft);
                HasGrip = true;
            }
        }

        /// <summary>
        /// A missing, non-humanoid or avatar-less Animator leaves _root null and the grip unusable.
        /// The left arm is lead and the right arm trail, each using its middle proximal knuckle as
        /// the forward reference. Fingers are captured only when both arms have upper, lower and
        /// hand bones.
        /// </summary>
        public UmaGolfGrip(Animator body, UmaGolfGripPose pose = null, bool female = false)
        {
            if (body == null || !body.isHuman || body.avatar == null) return;
            _root = body.transform;
            _authored = pose != null ? pose.ForBody(female) : null;
            _lead = new Arm(body, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal);
            _trail = new Arm(body, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal);
            _shoulders = new UmaShoulderClearance(body);
            if (!HasArmSkeleton) return;
            CaptureFingers(body);
        }

        private bool HasArmSkeleton => _root != null && _lead != null && _trail != null && _lead.Valid && _trail.Valid;
        /// <summary>
        /// True only after CaptureFingers completes one of its paths. Every early return there
        /// happens before any joint is added, so a failed capture keeps Apply and TryGetClubFrame
        /// inert.
        /// </summary>
        public bool IsUsable => HasArmSkeleton && _lead.HasGrip && _trail.HasGrip
            && _fingers.Count == 30 && _closed.Count == 30;

        /// <summary>
        /// Runs once per frame. The fingers snap to their closed rotations, the club frame and hand
        /// targets are solved from the current arm pose, each arm is fitted, and then the club is
        /// moved. trailWeight from 0 to 1 shifts the club orientation toward the trail hand's
        /// recorded one.
        /// </summary>
        public void Apply(Transform club, GolferSwing swing, float trailWeight)
        {
            if (!IsUsable || club == null || swing == null) return;
            for (int i = 0; i < _fingers.Count; i++)
                if (_fingers[i] != null) _fingers[i].localRotation = _closed[i];
            SolveGripFrame(swing, trailWeight, out var butt, out var rotation,
                out var leadRotation, out var trailRotation);
            var axis = rotation * Vector3.down;
            float scale = 1f / Mathf.Max(1e-5f, Mathf.Abs(_root.lossyScale.x));
            Fit(_lead, butt + axis * (LeadGripDistance * scale), leadRotation);
            Fit(_trail, butt + axis * (TrailGripDistance * scale), trailRotation);
            // local maps the club parent's space into root space, and its inverse carries the
            // root-space butt and rotation into it. club.parent is read here, so the club must
            // have a parent.
            var local = _root.worldToLocalMatrix * club.parent.localToWorldMatrix;
            club.localPosition = local.inverse.MultiplyPoint3x4(butt);
            club.localRotation = Quaternion.Inverse(local.rotation) * rotation;
        }

        /// <summary>Read-only version for hand-pose capture.</summary>
        public bool TryGetClubFrame(GolferSwing swing, float trailWeight, out Vector3 butt, out Quaternion rotation)
        {
            butt = Vector3.zero; rotation = Quaternion.identity;
            if (!IsUsable || swing == null) return false;
            // SolveGripFrame lets the shoulder clearance rotate the shoulder bones. Their local
            // rotations are saved here and restored in finally, even on an exception, so only the
            // root-space butt and rotation come out; the grip-roll cache may still be filled.
            var shoulders = (_lead.Shoulder != null ? _lead.Shoulder.localRotation : Quaternion.identity,
                _trail.Shoulder != null ? _trail.Shoulder.localRotation : Quaternion.identity);
            try
            {
                SolveGripFrame(swing, trailWeight, out butt, out rotation, out _, out _);
                return true;
            }
            finally
            {
                if (_lead.Shoulder != null) _lead.Shoulder.localRotation = shoulders.Item1;
                if (_trail.Shoulder != null) _trail.Shoulder.localRotation = shoulders.Item2;
            }
        }

        /// <summary>
        /// Solves the club butt, club rotation and target hand rotations in root space. The
        /// rotation blends the orientations implied by each hand. The butt starts as the average of
        /// the positions the hands imply, is pulled within reach of both arms, is adjusted for
        /// shoulder clearance and is clamped again.
        /// </summary>
        private void SolveGripFrame(GolferSwing swing, float trailWeight, out Vector3 butt,
            out Quaternion rotation, out Quaternion leadRotation, out Quaternion trailRotation)
        {
            var leadInitial = InRoot(_lead.Hand);
            var trailInitial = InRoot(_trail.Hand);
            // trailWeight is clamped and scaled by 0.65, so full weight still keeps 35% of the
            // lead-hand orientation; 0.5 gives a 0.325 blend. The Euler trim is applied last, in
            // club-local axes.
            rotation = Quaternion.Slerp(leadInitial.rotation * swing.clubRotationInHand,
                trailInitial.rotation * swing.clubRotationInTrailHand,
                Mathf.Clamp01(trailWeight) * 0.65f) * Quaternion.Euler(swing.clubTrimEuler);
            var axis = rotation * Vector3.down;
            float scale = 1f / Mathf.Max(1e-5f, Mathf.Abs(_root.lossyScale.x));
            var roll = GripRoll(swing);
            // Each hand's target rotation puts its grip frame on the rolled club: club rotation,
            // then roll, then the inverse club-in-hand rotation.
            leadRotation = rotation * roll * Quaternion.Inverse(_lead.HasGrip ? _lead.GripFrame : swing.clubRotationInHand);
            trailRotation = rotation * roll * Quaternion.Inverse(_trail.HasGrip ? _trail.GripFrame : swing.clubRotationInTrailHand);
            // These are offsets from the butt to each hand bone's origin: down the shaft to the
            // palm point, then back by the hand's rotated palm offset.
            var leadPalm = axis * (LeadGripDistance * scale) - leadRotation * PalmOffset(_lead);
            var trailPalm = axis * (TrailGripDistance * scale) - trailRotation * PalmOffset(_trail);
            // Each hand's current position minus its offset gives one butt estimate, and the start
            // value is their midpoint.
            butt = Vector3.Lerp((Vector3)leadInitial.GetColumn(3) - leadPalm,
                (Vector3)trailInitial.GetColumn(3) - trailPalm, 0.5f);
            // Twelve rounds, each clamping for the trail arm and then the lead arm, pull the butt
            // until both wrists lie within arm length of their shoulders.
            for (int i = 0; i < 12; i++) { butt = ReachableButt(_trail, butt, trailPalm); butt = ReachableButt(_lead, butt, leadPalm); }
            // The current distance from the lead shoulder to the lead hand, taken before the
            // clearance step, is the reach the lead arm is held to.
            float combinedLength = Vector3.Distance(_root.InverseTransformPoint(_lead.Upper.position),
                leadInitial.GetColumn(3));
            _shoulders.Apply(butt + leadPalm, butt + trailPalm);
            // The shoulder is read again after the clearance step, so the reach is measured from
            // where the upper arm now is.
            var shoulder = _root.InverseTransformPoint(_lead.Upper.position);
            // The butt is pushed out along the shoulder-to-lead-wrist line only when the wrist is
            // nearer than the recorded reach, never pulled in. With reach 0.55 and distance 0.50,
            // it moves 0.05 outward.
            var palm = butt + leadPalm - shoulder;
            // Shoulder clearance is an auxiliary preference. It can move the
            // hands off the recorded reach, but the next pass restores reach
            // first and then spends the remaining freedom on clearance.
            butt += palm.normalized * Mathf.Max(0f, combinedLength - palm.magnitude);
            // The same alternating clamps are repeated after the push.
            for (int i = 0; i < 12; i++) { butt = ReachableButt(_trail, butt, trailPalm); butt = ReachableButt(_lead, butt, leadPalm); }
        }

        /// <summary>
        /// The bone's full matrix expressed in root space.
        /// </summary>
        private Matrix4x4 InRoot(Transform bone) => _root.worldToLocalMatrix * bone.localToWorldMatrix;

        /// <summary>
        /// Searches for the roll about the club's down axis that best matches both hands' fitted
        /// grip frames to the swing's recorded club-in-hand rotations. Without both grip frames, no
        /// roll is applied.
        /// </summary>
        private Quaternion GripRoll(GolferSwing swing)
        {
            if (!_lead.HasGrip || !_trail.HasGrip) return Quaternion.identity;
            if (_gripRolls.TryGetValue(swing, out var cached)) return cached;
            float Cost(float angle)
            {
                var turn = Quaternion.AngleAxis(angle, Vector3.down);
                float HandCost(Arm arm, Quaternion recorded)
                {
                    var captured = turn * Quaternion.Inverse(arm.GripFrame);
                    var expected = Quaternion.Inverse(recorded);
                    // Cost per hand: the squared angle between where the hand's forward vector
                    // lands under the two rotations, plus a tenth of the squared full rotation
                    // difference. The lead hand counts twice.
                    float axis = Vector3.Angle(captured * arm.Forward, expected * arm.Forward);
                    float fullAngle = Quaternion.Angle(captured, expected);
                    // The thick lead grip deliberately has little palm-axis turn
                    // freedom, but its fingers remain the highest-information
                    // measurement of the recorded wrist roll.
                    return axis * axis + 0.1f * fullAngle * fullAngle;
                }
                return 2f * HandCost(_lead, swing.clubRotationInHand) + HandCost(_trail, swing.clubRotationInTrailHand);
            }
            float bestCost = float.MaxValue, bestAngle = 0f;
            // Coarse scan of 72 angles from -180 to 175 in 5° steps; on a tie the first angle is
            // kept.
            for (int degrees = -180; degrees < 180; degrees += 5)
            {
                float cost = Cost(degrees);
                if (cost < bestCost) { bestCost = cost; bestAngle = degrees; }
            }
            // Refinement tries ±1° and then ±0.25° around the best angle. The next step, 0.0625,
            // falls below 0.1 and ends the loop.
            for (float step = 1f; step >= 0.1f; step *= 0.25f)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    var angle = bestAngle + sign * step;
                    float cost = Cost(angle);
                    if (cost < bestCost) { bestCost = cost; bestAngle = angle; }
                }
            var roll = Quaternion.AngleAxis(bestAngle, Vector3.down);
            // Add never meets a duplicate key, because the lookup above returns on a hit.
            _gripRolls.Add(swing, roll);
            return roll;
        }
        /// <summary>
        /// The hand-local palm point scaled by the hand's scale as seen from the root. The result
        /// is root-sized but still in hand orientation, ready to be rotated by a hand rotation.
        /// </summary>
        private Vector3 PalmOffset(Arm arm) => Vector3.Scale(InRoot(arm.Hand).lossyScale, arm.Palm);
        /// <summary>
        /// Moves the butt so the wrist at butt + wristOffset lies within the arm length (upper arm
        /// plus forearm, less 0.001) of the shoulder, keeping its direction. With reach 0.6 and the
        /// wrist 0.8 away, the wrist and the butt shift 0.2 toward the shoulder. A wrist already in
        /// reach leaves the butt unchanged.
        /// </summary>
        private Vector3 ReachableButt(Arm arm, Vector3 butt, Vector3 wristOffset)
        {
            var shoulder = _root.InverseTransformPoint(arm.Upper.position);
            var elbow = _root.InverseTransformPoint(arm.Lower.position);
            var hand = _root.InverseTransformPoint(arm.Hand.position);
            float maxReach = Vector3.Distance(shoulder, elbow) + Vector3.Distance(elbow, hand) - 1e-3f;
            var wrist = butt + wristOffset;
            return shoulder + Vector3.ClampMagnitude(wrist - shoulder, maxReach) - wristOffset;
        }
        /// <summary>
        /// Places the hand so its palm point lands on palm with the given rotation. The IK targets
        /// the hand origin and aims the forearm near the hand's forward, then the hand rotation is
        /// set exactly. When bind data exists, the forearm twist is corrected.
        /// </summary>
        private void Fit(Arm arm, Vector3 palm, Quaternion rotation)
        {
            var palmOffset = PalmOffset(arm);
            SolveArm(_root, arm.Upper, arm.Lower, arm.Hand, palm - rotation * palmOffset,
                rotation * arm.Forward);
            SetRotation(_root, arm.Hand, rotation);
            if (arm.HasBind) UmaArmTwist.Apply(_root, arm.Lower, arm.Hand, arm.WristBind, arm.Roll, arm.RollBind);
        }

        /// <summary>
        /// Analytic two-bone IK in root space that rotates upper and lower so the hand origin
        /// reaches target. Bone lengths come from the current pose. It returns without changes for
        /// near-zero bones or a target at the shoulder.
        /// </summary>
        public static void SolveArm(Transform root, Transform upper, Transform lower, Transform hand, Vector3 target, Vector3? wristForward = null)
        {
            var shoulder = root.InverseTransformPoint(upper.position);
            var elbow = root.InverseTransformPoint(lower.position);
            var wrist = root.InverseTransformPoint(hand.position);
            float upLength = (elbow - shoulder).magnitude, loLength = (wrist - elbow).magnitude;
            if (upLength < 1e-4f || loLength < 1e-4f || (target - shoulder).sqrMagnitude < 1e-8f) return;
            var direction = (target - shoulder).normalized;
            // The clamp keeps the triangle solvable: with bones of 0.3 and 0.25, distance stays
            // between 0.05 and 0.55, give or take 1e-5.
            float distance = Mathf.Clamp((target - shoulder).magnitude, Mathf.Abs(upLength - loLength) + 1e-5f, upLength + loLength - 1e-5f);
            // Normal of the current arm plane. Crossed with direction, it gives the side the elbow
            // already bends toward, so the bend direction is kept. The fallbacks cover a straight
            // arm: first the forearm's part off the axis, then any perpendicular to direction.
            var authoredPlane = Vector3.Cross(elbow - shoulder, wrist - elbow);
            var plane = Vector3.Cross(direction, authoredPlane);
            if (plane.sqrMagnitude < 1e-8f) plane = Vector3.ProjectOnPlane(wrist - elbow, direction);
            if (plane.sqrMagnitude < 1e-8f) plane = Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right);
            // Law of cosines: along is the elbow's distance along direction from the shoulder, and
            // radius is its distance off that line. Both bones 0.3 and distance 0.5 give along
            // 0.25 and radius √(0.09−0.0625) ≈ 0.166.
            float along = (upLength * upLength - loLength * loLength + distance * distance) / (2f * distance);
            float radius = Mathf.Sqrt(Mathf.Max(0f, upLength * upLength - along * along));
            plane.Normalize();
            // The elbow swivels about the shoulder-target line within ±45°. The cost is the
            // squared excess of the forearm's angle from wristForward beyond 40°, plus 0.15 times
            // the squared swivel. This is skipped for a nearly straight arm, where swivel has no
            // effect.
            if (wristForward.HasValue && radius > 1e-3f)
            {
                var reference = plane;
                float Cost(float swivel)
                {
                    var candidatePlane = Quaternion.AngleAxis(swivel, direction) * reference;
                    var reach = shoulder + direction * distance;
                    var candidateElbow = shoulder + direction * along + candidatePlane * radius;
                    float violation = Vector3.Angle(reach - candidateElbow, wristForward.Value) - 40f;
                    return Mathf.Pow(Mathf.Max(0f, violation), 2f) + swivel * swivel * 0.15f;
                }
                float bestCost = float.MaxValue, bestSwivel = 0f;
                for (int degrees = -45; degrees <= 45; degrees += 5)
                {
                    float cost = Cost(degrees);
                    if (cost < bestCost) { bestCost = cost; bestSwivel = degrees; }
                }
                // Local refinement around the best coarse swivel.
                float a = Mathf.Max(-45f, bestSwivel - 5f), b = Mathf.Min(45f, bestSwivel + 5f);
                float c = b - 0.618034f * (b - a), d = a + 0.618034f * (b - a);
                float fc = Cost(c), fd = Cost(d);
                for (int i = 0; i < 16; i++)
                {
                    if (fc < fd) { b = d; d = c; fd = fc; c = b - 0.618034f * (b - a); fc = Cost(c); }
                    else { a = c; c = d; fc = fd; d = a + 0.618034f * (b - a); fd = Cost(d); }
                }
                var refined = (a + b) * 0.5f;
                if (Cost(refined) < bestCost) bestSwivel = refined;
                plane = Quaternion.AngleAxis(bestSwivel, direction) * reference;
            }
            var elbowTarget = shoulder + direction * along + plane * radius;
            var upRoot = root.worldToLocalMatrix * upper.localToWorldMatrix;
            var loRoot = root.worldToLocalMatrix * lower.localToWorldMatrix;
            var upperRotation = upRoot.rotation;
            var lowerRotation = loRoot.rotation;
            // For a bent arm, each bone gets the rotation that maps its old direction and bend
            // normal onto the new ones, keeping its twist relative to the bend plane. A straight
            // arm uses the shortest rotation per bone, with the forearm direction read again after
            // the upper arm has moved it.
            if (authoredPlane.sqrMagnitude > 1e-8f)
            {
                var bend = Vector3.Cross(elbowTarget - shoulder, shoulder + direction * distance - elbowTarget).normalized;
                var newUp = Quaternion.LookRotation(elbowTarget - shoulder, bend) * Quaternion.Inverse(Quaternion.LookRotation(elbow - shoulder, authoredPlane));
                var newLo = Quaternion.LookRotation(shoulder + direction * distance - elbowTarget, bend) * Quaternion.Inverse(Quaternion.LookRotation(wrist - elbow, authoredPlane));
                SetRotation(root, upper, newUp * upperRotation); SetRotation(root, lower, newLo * lowerRotation);
            }
            else
            {
                SetRotation(root, upper, Quaternion.FromToRotation(elbow - shoulder, elbowTarget - shoulder) * upperRotation);
                var loDir = root.InverseTransformPoint(hand.position) - root.InverseTransformPoint(lower.position);
                SetRotation(root, lower, Quaternion.FromToRotation(loDir, shoulder + direction * distance - elbowTarget) * (root.worldToLocalMatrix * lower.localToWorldMatrix).rotation);
            }
        }
        /// <summary>
        /// Sets the bone's local rotation so that its rotation in root space equals rotation; the
        /// bone must have a parent.
        /// </summary>
        private static void SetRotation(Transform root, Transform bone, Quaternion rotation)
        {
            var parentRotation = (root.worldToLocalMatrix * bone.parent.localToWorldMatrix).rotation;
            bone.localRotation = Quaternion.Inverse(parentRotation) * rotation;
        }

        /// <summary>
        /// One finger: three joints plus the tip (the distal joint's first child), their bind
        /// rotations, curl angles in degrees, and spread and opposition.
        /// </summary>
        private sealed class Digit
        {
            public Transform[] joints = new Transform[4];
            public Quaternion[] bind = new Quaternion[3];
            public float[] angles = new float[3];
            public float spread, opposition;

            public void Pose()
            {
                // Each joint is its bind rotation followed by a curl of -angle about local X.
                // Opposition (Y) and spread (Z) apply to joint 0 only.
                for (int i = 0; i < 3; i++)
                    joints[i].localRotation = bind[i] * Quaternion.Euler(-angles[i], i == 0 ? opposition : 0f, i == 0 ? spread : 0f);
            }
        }

        /// <summary>
        /// Builds the closed finger pose and grip frames from the bind pose, either from authored
        /// data or by fitting. Whatever path is taken, the finger joints end with the local
        /// rotations they had on entry.
        /// </summary>
        private void CaptureFingers(Animator body)
        {
            // Maps each skinned bone to the inverse of its bind pose, which is its frame at bind
            // time relative to the mesh. The first renderer to list a bone wins, and only relative
            // rotations are taken from these frames.
            var frames = new Dictionary<Transform, Matrix4x4>();
            var smoothed = body.GetComponentsInChildren<Renderer>();
            foreach (var smooth in smoothed)
            {
                if (!(smooth is SkinnedMeshRenderer skinned) || skinned.sharedMesh == null) continue;
                var bones = skinned.bones;
                var bindPoses = skinned.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] != null && !frames.ContainsKey(bones[i]))
                        frames.Add(bones[i], bindPoses[i].inverse);
            }
            _lead.CaptureBind(frames); _trail.CaptureBind(frames);
            var retained = new Dictionary<Transform, Quaternion>();
            var digits = new Digit[2, 5];
            for (int hand = 0; hand < 2; hand++) for (int finger = 0; finger < 5; finger++)
            {
                // HumanBodyBones lists each finger's proximal, intermediate and distal bones
                // consecutively from the thumb, so finger*3 steps from the thumb proximal to each
                // digit.
                int first = (int)(hand == 0 ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal) + finger * 3;
                var digit = new Digit();
                for (int i = 0; i < 3; i++)
                {
                    var joint = body.GetBoneTransform((HumanBodyBones)(first + i));
                    // A missing, differently named or bind-less joint aborts the whole capture
                    // before anything is added.
                    if (joint == null || !joint.name.Contains("HandFinger") || !frames.ContainsKey(joint) || !frames.ContainsKey(joint.parent)) return;
                    digit.joints[i] = joint;
                    digit.bind[i] = (frames[joint.parent].inverse * frames[joint]).rotation;
                    // The entry local rotations are kept so the finally block can undo the
                    // fitting's posing.
                    retained[joint] = joint.localRotation;
                }
                // A distal joint without a child also aborts, since contact fitting needs the tip.
                if (digit.joints[2].childCount == 0) return;
                digit.joints[3] = digit.joints[2].GetChild(0);
                // Starting curls: 15° per joint for the thumb, 45/80/25 for the index and 55/80/25
                // for the other fingers.
                digit.angles = finger == 0 ? new[] { 15f, 15f, 15f } : new[] { finger == 1 ? 45f : 55f, 80f, 25f };
                digits[hand, finger] = digit;
            }
            try
            {
                // The authored path copies each hand's palm and club-in-hand frame. Each closed
                // rotation is the joint's bind rotation times the authored offset for that joint.
                if (_authored != null && _authored.IsUsable)
                {
                    _lead.Palm = _authored.lead.palm; _lead.GripFrame = _authored.lead.clubInHand; _lead.HasGrip = true;
                    _trail.Palm = _authored.trail.palm; _trail.GripFrame = _authored.trail.clubInHand; _trail.HasGrip = true;
                    for (int hand = 0; hand < 2; hand++) for (int finger = 0; finger < 5; finger++) for (int i = 0; i < 3; i++)
                    {
                        var digit = digits[hand, finger];
                        _fingers.Add(digit.joints[i]); _bind.Add(digit.bind[i]);
                        _closed.Add(digit.bind[i] * (hand == 0 ? _authored.lead : _authored.trail).fingerOffsets[finger * 3 + i]);
                    }
                    return;
                }
                // Keep the recorded fingers fixed and fit each hand around those
                // rigid finger contacts in sequence. The totals below retain
                // 15 joints per hand and 30 per character.
                foreach (var digit in digits) digit.Pose();
                // The four non-thumb fingers of each hand go to the grip fitter, which returns a
                // hand-local palm point and a shaft; a failure aborts. Curl angles are then read
                // back as the negated signed X Euler angle of each joint's rotation relative to
                // bind.
                for (int hand = 0; hand < 2; hand++)
                {
                    var transforms = new Transform[4][]; var bindRotations = new Quaternion[4][];
                    for (int finger = 0; finger < 4; finger++)
                    {
                        transforms[finger] = digits[hand, finger + 1].joints;
                        bindRotations[finger] = digits[hand, finger + 1].bind;
                    }
                    var arm = hand == 0 ? _lead : _trail;
                    if (!UmaNativeGripAuthoring.Fit(arm.Hand, transforms, bindRotations,
                        out var full, out var shaft)) return;
                    arm.SetGrip(body, hand == 0, full, shaft);
                    for (int finger = 1; finger < 5; finger++) for (int i = 0; i < 3; i++)
                    {
                        var digit = digits[hand, finger];
                        var current = Quaternion.Inverse(digit.bind[i]) * digit.joints[i].localRotation;
                        digit.angles[i] = -Mathf.DeltaAngle(0f, current.eulerAngles.x);
                    }
                }
                // The thumbs are fitted to fixed contact points in the club frame HandInClub
                // builds, where the butt is the origin and the shaft runs down -Y.
                FitContact(digits[0, 0], _lead, new Vector3(-0.020f, -0.125f, -0.003f), thumb: true);
                FitContact(digits[1, 0], _trail, new Vector3(-0.019f, -0.193f, 0.005f), thumb: true);
                // A lead-hand point between the index and middle knuckles, pushed 0.012 world
                // units against the palm normal; dividing by the hand scale keeps it in hand-local
                // units.
                var corrugation = _lead.Hand.InverseTransformPoint((digits[0, 1].joints[0].position +
                    digits[0, 2].joints[0].position) * 0.5f) - _lead.PalmNormal *
                    (0.012f / Mathf.Abs(_lead.Hand.lossyScale.x));
                var trail = digits[1, 4];
                var leadFrame = HandInClub(_lead);
                // Mapped through the lead hand's club frame, that point becomes the contact for
                // the trail little finger, so that finger rests against the lead hand.
                FitContact(trail, _trail, leadFrame.MultiplyPoint3x4(corrugation), thumb: false);
                // Row-major iteration adds the lead digits and then the trail digits, thumb first,
                // in the same order as the authored path.
                foreach (var digit in digits)
                {
                    for (int i = 0; i < 3; i++) { _fingers.Add(digit.joints[i]); _closed.Add(digit.joints[i].localRotation); _bind.Add(digit.bind[i]); }
                }
            }
            finally
            {
                // Never leak a solved pose into rig state that was sampled as bind.
                foreach (var pair in retained) pair.Key.localRotation = pair.Value;
            }
        }

        /// <summary>
        /// Fits a digit so its tip reaches contact, both in the arm's club frame, which is computed
        /// once. The error is the squared tip distance. Thumbs add up to 0.0012 more as the tip
        /// turns away from the shaft's down direction.
        /// </summary>
        private void FitContact(Digit digit, Arm arm, Vector3 contact, bool thumb)
        {
            var frame = HandInClub(arm);
            FitDigit(digit, () =>
            {
                var tip = frame.MultiplyPoint3x4(arm.Hand.InverseTransformPoint(digit.joints[3].position));
                var distalAxis = frame.MultiplyPoint3x4(arm.Hand.InverseTransformPoint(digit.joints[2].position));
                float metric = (tip - contact).sqrMagnitude;
                // Point the thumb tip down the recorded shaft, but keep this
                // preference secondary so positional grip contact dominates.
                if (thumb) metric += 6e-4f * (1f - Vector3.Dot((tip - distalAxis).normalized, Vector3.down));
                return metric;
            }, thumb, contact: true);
        }

        /// <summary>
        /// Coordinate descent over the curl angles and, for contact fits, spread and opposition.
        /// Each of twelve passes tries ±step on every axis within limits and keeps the lowest
        /// error. The step starts at 20° and shrinks by 0.76 per pass, to about 0.98° in the last.
        /// Set poses the digit again, so error must read the posed joints.
        /// </summary>
        private static void FitDigit(Digit digit, Func<float> error, bool thumb, bool contact = false)
        {
            float step = 20f;
            for (int pass = 0; pass < 12; pass++)
            {
                for (int axis = 0; axis < (contact ? 5 : 3); axis++)
                {
                    void Set(float value) { if (axis < 3) digit.angles[axis] = value; else if (axis == 3) digit.spread = value; else digit.opposition = value; digit.Pose(); }
                    float original = axis < 3 ? digit.angles[axis] : (axis == 3 ? digit.spread : digit.opposition);
                    float best = original, bestError = error();
                    // Limits in degrees: finger curls 35–65, 60–95 and 15–50; thumb curls −20 to
                    // 65, with the distal joint −20 to 25; spread and opposition ±15 for fingers
                    // and ±55 for the thumb. Only candidates are clamped, so a start value outside
                    // the range stays unless something beats it.
                    float low = axis == 0 ? 35 : axis == 1 ? 60 : 15, high = axis == 0 ? 65 : axis == 1 ? 95 : 50;
                    if (thumb) { low = -20; high = axis == 2 ? 25 : 65; }
                    if (axis >= 3) { low = thumb ? -55 : -15; high = -low; }
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        float candidate = Mathf.Clamp(original + sign * step, low, high);
                        Set(candidate);
                        float candidateError = error();
                        if (candidateError < bestError) { bestError = candidateError; best = candidate; }
                    }
                    Set(best);
                }
                step *= 0.76f;
            }
        }

        /// <summary>
        /// Maps hand-local points into a club frame with the butt at the origin and the shaft along
        /// -Y. The palm point lands at (0, −distance, 0), the hand is oriented by the inverse grip
        /// frame, and everything is scaled to world size by the hand's x scale.
        /// </summary>
        private Matrix4x4 HandInClub(Arm arm)
        {
            float scale = Mathf.Abs(arm.Hand.lossyScale.x);
            var axis = Quaternion.Inverse(arm.GripFrame);
            float distance = arm == _lead ? LeadGripDistance : TrailGripDistance;
            return Matrix4x4.TRS(Vector3.down * distance - axis * (arm.Palm * scale), axis, Vector3.one * scale);
        }
    }
}
