using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game {
    /// <summary>
    /// The player's own arm for the first-person view. The arm, from the shoulder to the wrist, is
    /// placed by a two-bone IK solve so the player sees their hand on the club, and the fingers then
    /// close around the grip: each finger curls until it meets what is held and stops there.
    /// </summary>
    public sealed class FirstPersonHands : MonoBehaviour {
        /// The arm model is larger than life (made for a separate first-person camera); this brings it
        /// to human size.
        [SerializeField] [Tooltip("The arm model is larger than life (made for a separate first-person camera); " +
                                  "this brings it to human size.")]
        private float modelScale = 0.72f;
        /// Multiplies the skin color: the arm is mostly seen from its shaded side.
        [SerializeField] [Tooltip("Multiplies the skin color: the arm is mostly seen from its shaded side.")]
        private float skinBrightness = 1.3f;
        [SerializeField] private Transform rightModel;
        /// Optional: the left arm, used by a left-handed player.
        [SerializeField] [Tooltip("Optional: the left arm, used by a left-handed player.")]
        private Transform leftModel;

        private Arm _right;
        private Arm _left;

        /// <summary>Whether at least one arm model was bound and can be shown.</summary>
        public bool Available {
            get {
                EnsureArm();
                return _right.Valid || _left.Valid;
            }
        }

        /// <summary>One arm bound to one model, or invalid when that model was not bound.</summary>
        private sealed class Arm {
            public Transform Upper, Fore, Twist1, Twist2, Hand;
            /// Per finger (index, middle, ring, pinky): its bones from the knuckle toward the tip.
            public Transform[][] Fingers;
            public Quaternion[][] FingerRest;
            /// Thumb: its bones from the base toward the tip.
            public Transform[] Thumb;
            public Quaternion[] ThumbRest;
            public Renderer[] Renderers;
            /// Forward along the arm: -1 for the right, +1 for the left.
            public float Side;
            public float UpperLength, ForeLength;
            public bool Valid;
        }

        // Shoulder, in the camera's frame: below the picture whichever way the eyes look, so the open
        // end of the arm model is never seen.
        [Header("Shoulder, in the camera's frame: below the picture whichever way the eyes look, so " +
                "the open end of the arm model is never seen")]
        public Vector3 shoulderOffset = new Vector3(0.20f, -0.30f, 0.02f);
        [Header("Where the elbow points (camera frame)")]
        public Vector3 elbowHint = new Vector3(0.4f, -0.6f, -0.3f);
        [Header("Hand off the club: out of the picture, below it (camera frame)")]
        public Vector3 restWrist = new Vector3(0.34f, -0.52f, 0.30f);

        [Header("How the hand sits on the club (meters, degrees)")]
        /// From the wrist joint to the middle of what is held, along the fingers.
        [Tooltip("From the wrist joint to the middle of what is held, along the fingers.")]
        public float reach = 0.075f;
        /// Flesh between the wrist joint's level and the surface of what is held, out of the palm.
        [Tooltip("Flesh between the wrist joint's level and the surface of what is held, out of the palm.")]
        public float palmFlesh = 0.0135f;
        /// How far the fingers are turned from square to the shaft, toward the head (a hammer grip is
        /// near zero).
        [Tooltip("How far the fingers are turned from square to the shaft, toward the head (a hammer " +
                 "grip is near zero).")]
        public float diagonalDeg = 10f;

        /// Radii in meters of a finger, the grip and the bare shaft, and the length of the grip.
        private const float FingerRadius = 0.0085f;
        private const float GripRadius = 0.0125f;
        private const float ShaftRadius = 0.0052f;
        private const float GripLength = 0.27f;

        /// The most each knuckle row may curl on top of the model's relaxed pose. Each finger stops as
        /// soon as it meets what is held, so these are limits, not a fixed amount.
        [Tooltip("The most each knuckle row may curl on top of the model's relaxed pose (knuckles, middle joints, end joints). Each finger closes only until it meets what is held.")]
        public Vector3 fingerCurl = new Vector3(85f, 95f, 60f);
        /// Turns the whole thumb, in the hand's frame (about Y: in beside the index finger; about Z:
        /// toward the palm).
        [Tooltip("Turns the whole thumb, in the hand's frame (about Y: in beside the index finger; about Z: toward the palm).")]
        public Vector3 thumbTurn = new Vector3(0f, 6f, -10f);
        /// Bend of the two outer thumb joints, on top of the relaxed pose.
        [Tooltip("Bend of the two outer thumb joints, on top of the relaxed pose.")]
        public float thumbBend = 8f;

        // ------------------------------------------------------------------------ startup ----

        private void Awake() {
            EnsureArm();
            SetVisible(false);
        }

        private void EnsureArm() {
            // Each arm is bound once and then kept, so the model scale and skin tint in Bind are
            // applied a single time even when EnsureArm is called every frame.
            if (_right == null) _right = Bind(rightModel, "_r", -1f);
            if (_left == null) _left = Bind(leftModel, "_l", +1f);
        }

        private Arm Bind(Transform model, string suffix, float side) {
            var arm = new Arm { Side = side, Renderers = System.Array.Empty<Renderer>() };
            // A missing model yields an invalid arm with an empty renderer list, so Show and
            // Available still work on it without null checks.
            if (model == null) return arm;
            model.localScale = Vector3.one * modelScale;
            arm.Upper = Find(model, "upperarm" + suffix);
            arm.Fore = Find(model, "lowerarm1" + suffix);
            arm.Twist1 = Find(model, "lowerarm2" + suffix);
            arm.Twist2 = Find(model, "lowerarm3" + suffix);
            arm.Hand = Find(model, "hand" + suffix);
            arm.Renderers = model.GetComponentsInChildren<Renderer>(true);
            // Without the upper arm, forearm or hand the arm stays invalid and Fingers stays null;
            // Hold never reaches CloseFingers for such an arm.
            if (arm.Upper == null || arm.Fore == null || arm.Hand == null) return arm;

            string[] names = { "index", "middle", "ring", "pinky" };
            arm.Fingers = new Transform[names.Length][];
            arm.FingerRest = new Quaternion[names.Length][];
            for (int i = 0; i < names.Length; i++) {
                arm.Fingers[i] = Chain(arm.Hand, names[i], suffix);
                arm.FingerRest[i] = RestOf(arm.Fingers[i]);
            }
            arm.Thumb = Chain(arm.Hand, "thumb", suffix);
            arm.ThumbRest = RestOf(arm.Thumb);

            // Lengths are measured in the bind pose after the scale above, so they are world-space
            // lengths at modelScale.
            arm.UpperLength = Vector3.Distance(arm.Upper.position, arm.Fore.position);
            arm.ForeLength = Vector3.Distance(arm.Fore.position, arm.Hand.position);
            // A zero-length bone would divide by zero in the law-of-cosines step of SolveArm.
            arm.Valid = arm.UpperLength > 1e-4f && arm.ForeLength > 1e-4f;

            // The shader tints with _BaseColor, and a skinned mesh only deforms while it is on screen
            // unless told otherwise.
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in arm.Renderers) {
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                Material m = r.sharedMaterial;
                if (m != null && m.HasProperty(s_baseColor)) {
                    Color c = m.GetColor(s_baseColor);
                    block.SetColor(s_baseColor, new Color(c.r * skinBrightness, c.g * skinBrightness,
                        c.b * skinBrightness, c.a));
                    r.SetPropertyBlock(block);
                }
            }
            return arm;
        }

        private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// The bones name1 to name3 (with the side's suffix) found under the hand, from the knuckle
        /// toward the tip; missing ones are skipped.
        /// </summary>
        private static Transform[] Chain(Transform hand, string name, string suffix) {
            var bones = new System.Collections.Generic.List<Transform>();
            for (int i = 1; i <= 3; i++) {
                Transform bone = Find(hand, name + i + suffix);
                if (bone != null) bones.Add(bone);
            }
            return bones.ToArray();
        }

        private static Quaternion[] RestOf(Transform[] joints) {
            Quaternion[] rest = new Quaternion[joints.Length];
            for (int i = 0; i < joints.Length; i++) rest[i] = joints[i].localRotation;
            return rest;
        }

        private static Transform Find(Transform root, string name) {
            // Depth-first search, so the first bone with that name wins if a name is repeated.
            if (root.name == name) return root;
            foreach (Transform child in root) {
                Transform f = Find(child, name);
                if (f != null) return f;
            }
            return null;
        }

        // ---------------------------------------------------------------- hold / animate ----

        public void SetVisible(bool visible) {
            EnsureArm();
            Show(_right, visible);
            Show(_left, visible);
        }

        private static void Show(Arm arm, bool visible) {
            // An invalid arm is always hidden, whatever is asked.
            foreach (Renderer r in arm.Renderers) r.enabled = visible && arm.Valid;
        }

        /// <summary>
        /// Puts the hand on the club, along meters down it, blended in from the rest pose by weight (at
        /// zero the arm is hidden), and closes the fingers around it. A grip of zero or more sets how far
        /// the fingers close; otherwise they follow the weight.
        /// </summary>
        public void Hold(Transform club, Transform view, float along, float weight, bool leftHand = false,
                         float grip = -1f) {
            EnsureArm();
            // The left arm is used only when asked for and bound; otherwise the right, and the
            // left again if the right is not bound.
            Arm arm = leftHand && _left.Valid ? _left : _right;
            if (!arm.Valid) arm = _left;
            if (!arm.Valid) return; // no rigged arm to show: keep it hidden
            // Only one arm is ever shown at a time.
            Show(arm == _left ? _right : _left, false);
            Show(arm, weight > 0.001f);
            if (weight <= 0.001f) return;

            // Mirrors the camera-frame offsets: +1 for the right arm, -1 for the left, the
            // opposite sign to arm.Side.
            float side = arm == _left ? -1f : +1f;
            Vector3 shoulder = view.TransformPoint(new Vector3(shoulderOffset.x * side,
                shoulderOffset.y, shoulderOffset.z));
            Vector3 hint = view.TransformDirection(new Vector3(elbowHint.x * side, elbowHint.y,
                elbowHint.z)).normalized;
            // The grip lies along the club, down from its origin; the palm faces the shaft from the
            // shoulder's side.
            Vector3 alongClub = -club.up;
            Vector3 contact = club.position + alongClub * along;

            Vector3 palm = Vector3.ProjectOnPlane(contact - shoulder, alongClub);
            // When the shoulder lies on the shaft's line the projection vanishes, so the view
            // direction stands in for the palm.
            if (palm.sqrMagnitude < 1e-6f) palm = Vector3.ProjectOnPlane(view.forward, alongClub);
            palm.Normalize();
            float diagonalRad = diagonalDeg * Mathf.Deg2Rad;
            // Turns palm and shaft by the diagonal; at 10 degrees handX is 0.985 of the palm plus
            // 0.174 along the club.
            Vector3 handX = palm * Mathf.Cos(diagonalRad) + alongClub * Mathf.Sin(diagonalRad);
            Vector3 across = alongClub * Mathf.Cos(diagonalRad) - palm * Mathf.Sin(diagonalRad);
            Vector3 handZ = arm.Side > 0f ? Vector3.Cross(across, handX) : Vector3.Cross(handX, across);

            // Grip radius down to 0.23 m along the club, bare shaft from 0.29 m, blended between;
            // at 0.26 m the radius is 0.00885 m.
            float radius = Mathf.Lerp(GripRadius, ShaftRadius,
                Mathf.Clamp01((along - (GripLength - 0.04f)) / 0.06f));
            // The wrist sits back from the grip by reach along the fingers and out by the grip
            // radius plus palm flesh.
            Vector3 wrist = contact - handX * reach - handZ * (radius + palmFlesh);
            Quaternion handRotation = BoneRotation(handX * arm.Side, handZ * arm.Side);

            // The rest wrist point, out of the picture, that the hand blends from.
            Vector3 restShoulder = view.TransformPoint(new Vector3(
                restWrist.x * side, restWrist.y, restWrist.z));
            Quaternion restRotation = BoneRotation((view.forward * 0.8f - view.up * 0.3f).normalized
                * arm.Side, -view.right * side * arm.Side);

            float t = Mathf.Clamp01(weight);
            // Zero slope at both ends, so the hand starts and settles without a jolt; 0.5 stays
            // 0.5.
            t = t * t * t * (t * (t * 6f - 15f) + 10f); // smootherstep
            Vector3 wristTarget = Vector3.Lerp(restShoulder, wrist, t);
            // Bows the path outward, most at mid-blend (4.5 cm at t = 0.5) and none at either end.
            wristTarget += view.right * (side * 0.045f * Mathf.Sin(t * Mathf.PI));
            Quaternion handTarget = Quaternion.Slerp(restRotation, handRotation, t);

            // When the wrist is past 97% of the arm's length the shoulder is brought forward and
            // inward; an overreach of 0.1 m moves it 0.13 m forward and 0.05 m in, capped at 0.22
            // m and 0.06 m.
            float overreach = Vector3.Distance(shoulder, wristTarget) -
                (arm.UpperLength + arm.ForeLength) * 0.97f;
            if (overreach > 0f) {
                shoulder += view.forward * Mathf.Min(overreach * 1.3f, 0.22f)
                            - view.right * (side * Mathf.Min(overreach * 0.5f, 0.06f));
            }

            SolveArm(arm, shoulder, wristTarget, handTarget, hint);

            // Where the hand landed after the solve, not where it was asked to go: a wrist the arm
            // cannot reach is wherever the chain stopped, and the grip is closed around the club as
            // seen from there.
            Quaternion turn = arm.Hand.rotation * Quaternion.Inverse(handRotation);
            // Carries the club's offset from the asked-for wrist through the turn the hand
            // actually took.
            Vector3 gripNow = arm.Hand.position + turn * (club.position - wrist);
            // A negative grip follows the blend weight; any other value is clamped to 0..1.
            CloseFingers(arm, grip < 0f ? t : Mathf.Clamp01(grip), gripNow, turn * alongClub, radius);
        }

        private static Quaternion BoneRotation(Vector3 x, Vector3 yHint) {
            Vector3 z = Vector3.Cross(x, yHint);
            // When x and the hint are parallel the cross product vanishes, so world up, or right
            // when x is near vertical, is used instead.
            if (z.sqrMagnitude < 1e-8f) z = Vector3.Cross(x, Mathf.Abs(x.y) < 0.9f ? Vector3.up : Vector3.right);
            z.Normalize();
            Vector3 y = Vector3.Cross(z, x);
            return Quaternion.LookRotation(z, y);
        }

        /// <summary>
        /// Analytic two-bone IK with the bones' length along their local X: the upper arm from the
        /// shoulder, the forearm from the elbow, bending toward the pole. The forearm and its twist
        /// bones then share the hand's roll.
        /// </summary>
        private static void SolveArm(Arm arm, Vector3 shoulder, Vector3 wrist, Quaternion handRotation,
                                     Vector3 pole) {
            float l1 = arm.UpperLength, l2 = arm.ForeLength;
            // Kept to 94% of full length so the elbow never locks straight; the shoulder is pulled
            // toward the wrist, so the wrist target is kept.
            float reachMax = (l1 + l2) * 0.94f;
            Vector3 toWrist = wrist - shoulder;
            float reach = toWrist.magnitude;
            if (reach > reachMax) {
                shoulder = wrist - toWrist * (reachMax / reach);
                toWrist = wrist - shoulder;
                reach = reachMax;
            }
            Vector3 axis = reach > 1e-5f ? toWrist / reach : Vector3.forward;

            // Below the difference of the bone lengths no triangle exists, so the shoulder is
            // pushed back out.
            float reachMin = Mathf.Abs(l1 - l2) + 1e-3f;
            if (reach < reachMin) { reach = reachMin; shoulder = wrist - axis * reach; }

            Vector3 bend = Vector3.ProjectOnPlane(pole, axis);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(Mathf.Abs(axis.y) < 0.9f
                ? Vector3.down : Vector3.right, axis);
            bend.Normalize();

            // Law of cosines for the shoulder angle, clamped against rounding outside -1..1.
            float cos = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            Vector3 elbow = shoulder + axis * (l1 * cos) + bend * (l1 * sin);

            Vector3 upX = (elbow - shoulder).normalized;
            Vector3 foreX = (wrist - elbow).normalized;
            Vector3 yHint = Vector3.Cross(upX, bend);
            arm.Upper.position = shoulder;
            arm.Upper.rotation = BoneRotation(upX * arm.Side, yHint);
            arm.Fore.rotation = BoneRotation(foreX * arm.Side, yHint);

            // The hand's roll about the forearm's length (its X), split into thirds: one for the
            // forearm and one for each twist bone, so it spreads instead of creasing at the wrist.
            Quaternion twist = Quaternion.Inverse(arm.Fore.rotation) * handRotation;
            // Keeps only the X part of the relative rotation, the roll about the forearm's length.
            Quaternion bare = new Quaternion(twist.x, 0f, 0f, twist.w);
            float magnitude = Mathf.Sqrt(bare.x * bare.x + bare.w * bare.w);
            bare = magnitude > 1e-5f ? new Quaternion(bare.x / magnitude, 0f, 0f, bare.w / magnitude)
                                     : Quaternion.identity;
            // Picks the shorter way round so a third of it never spins the long way.
            if (bare.w < 0f) bare = new Quaternion(-bare.x, 0f, 0f, -bare.w);
            Quaternion forearmSpread = Quaternion.Slerp(Quaternion.identity, bare, 1f / 3f);
            // The forearm and each twist bone take a third, so the full roll is reached only when
            // both twist bones exist.
            arm.Fore.rotation *= forearmSpread;
            if (arm.Twist1 != null) arm.Twist1.localRotation = forearmSpread;
            if (arm.Twist2 != null) arm.Twist2.localRotation = forearmSpread;
            arm.Hand.rotation = handRotation;
        }

        /// <summary>
        /// Closes the fingers around the grip and not past it: each finger is curled in steps until it
        /// touches, the point of touching is narrowed by bisection, and the finger is then set to that
        /// curl scaled by amount. The thumb is turned and bent by amount.
        /// </summary>
        private void CloseFingers(Arm arm, float amount, Vector3 axisPoint, Vector3 axis, float radius) {
            float contact = radius + FingerRadius;
            for (int finger = 0; finger < arm.Fingers.Length; finger++) {
                Transform[] joints = arm.Fingers[finger];
                if (joints.Length == 0) continue;
                // touches is the last curl found clear of the grip and open the first found
                // touching; a finger that never touches ends fully curled at 1.
                float touches = 0f, open = 1f;
                for (int step = 1; step <= 14; step++) {
                    float p = step / 14f;
                    Curl(arm, finger, p);
                    if (Touches(arm, joints, axisPoint, axis, contact)) { open = p; break; }
                    touches = p;
                }
                // Three halvings narrow the 1/14 step to about 0.009 of the curl range.
                for (int step = 0; step < 3 && open > touches; step++) { // bisect where it begins
                    float mid = 0.5f * (touches + open);
                    Curl(arm, finger, mid);
                    if (Touches(arm, joints, axisPoint, axis, contact)) open = mid; else touches = mid;
                }
                // amount scales the touching curl, so a partial grip never closes past the grip
                // surface.
                Curl(arm, finger, touches * amount);
            }
            for (int i = 0; i < arm.Thumb.Length; i++) {
                // The first bone turns the whole thumb in the hand's frame; the outer ones bend.
                if (i == 0) arm.Thumb[i].localRotation = Quaternion.Euler(thumbTurn * amount) *
                    arm.ThumbRest[i];
                else arm.Thumb[i].localRotation = arm.ThumbRest[i] *
                    Quaternion.AngleAxis(thumbBend * amount, Vector3.forward);
            }
        }

        /// <summary>
        /// Curls one finger to fraction of its limits: the first bone by fingerCurl.x, the second by
        /// fingerCurl.y and the rest by fingerCurl.z, each about its local Z on top of its rest pose.
        /// </summary>
        private void Curl(Arm arm, int finger, float fraction) {
            Transform[] joints = arm.Fingers[finger];
            for (int i = 0; i < joints.Length; i++) {
                float angle = i == 0 ? fingerCurl.x : i == 1 ? fingerCurl.y : fingerCurl.z;
                joints[i].localRotation = arm.FingerRest[finger][i] *
                    Quaternion.AngleAxis(angle * fraction, Vector3.forward);
            }
        }

        /// <summary>
        /// Whether a finger reaches the grip: a point ahead of the last bone (by most of the previous
        /// bone's length), the last bone itself, or the bone before it is within contact of the axis.
        /// </summary>
        private static bool Touches(Arm arm, Transform[] joints, Vector3 axisPoint, Vector3 axis,
            float contact) {
            Transform tip = joints[joints.Length - 1];
            Vector3 forward = tip.right * arm.Side;
            // The probe ahead of the tip is 85% of the previous bone's length, or 2 cm for a
            // one-bone finger.
            float probe = joints.Length > 1
                ? Vector3.Distance(joints[joints.Length - 2].position, tip.position) * 0.85f
                : 0.02f;
            if (DistanceToAxis(tip.position + forward * probe, axisPoint, axis) <= contact) return true;
            if (DistanceToAxis(tip.position, axisPoint, axis) <= contact) return true;
            return joints.Length > 1
                && DistanceToAxis(joints[joints.Length - 2].position, axisPoint, axis) <= contact;
        }

        private static float DistanceToAxis(Vector3 point, Vector3 axisPoint, Vector3 axis) {
            Vector3 offset = point - axisPoint;
            return (offset - axis * Vector3.Dot(offset, axis)).magnitude;
        }
    }
}
