/*
 * Fits a golfer's club to the swing animation by posing the humanoid skeleton at chosen clip
 * times. At the address key it derives the shaft direction from the grip, fits a club length from
 * the butt height, and places the ball just ahead of the club face on the ground. It then samples
 * the whole clip at 60 Hz to trace the club face path and hands that path to
 * SwingTiming.RefineImpact, repeating once if the impact time moves. Club length, ball position
 * and key times are written to the GolferSwing only on success, and every bone transform and the
 * animator's culling mode are put back whatever the outcome.
 */
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Samples the swing clip on the UMA skeleton to fit the club length at address,
    /// place the ball ahead of the club face and refine the impact time. The body's
    /// pose is restored afterwards.
    /// </summary>
    public static class UmaGripCalibration
    {
        /// <summary>
        /// Frames per second of clip time used when tracing the swing; it also sets the convergence
        /// threshold of half a frame.
        /// </summary>
        private const float SampleRate = 60f;
        /// <summary>
        /// Sideways offset in metres from the shaft line to the face centre along the club frame's
        /// right axis.
        /// </summary>
        private const float FaceCenterOffset = 0.045f;
        /// <summary>
        /// Distance in metres from the face centre to the ball along the target direction.
        /// </summary>
        private const float BallAheadOfFace = 0.045f;

        /// <summary>
        /// Returns false without touching the swing when any input is missing, unusable, non-finite
        /// or degenerate, or when any sampled frame fails.
        /// </summary>
        public static bool Refit(Animator body, GolferSwing swing, UmaGolfGrip grip)
        {
            if (body == null || !body.isHuman || swing == null || !swing.IsUsable ||
                grip == null || !grip.IsUsable || !Finite(swing.clip.length) ||
                swing.clip.length <= 0 || !Finite(swing.targetInRoot) ||
                swing.targetInRoot.sqrMagnitude < 1e-8f) return false;
            /// Metres are converted into the body's root-local units.
            float boneMeters = Mathf.Abs(body.transform.lossyScale.x);
            if (!Finite(boneMeters) || boneMeters < 1e-5f) return false;
            // Root-local units per metre; for example a lossy scale of 0.5 gives 2 units per
            // metre, so the metre constants below are multiplied by 2.
            float verticalToBoneScale = 1f / boneMeters;
            SwingKeyTimes speedKeys = swing.times;
            // Every key time must be finite, address non-negative and finish no later than the
            // clip end plus 1 ms.
            if (!Finite(speedKeys.address) || !Finite(speedKeys.top) ||
                !Finite(speedKeys.impact) || !Finite(speedKeys.finish) ||
                speedKeys.address < 0 || speedKeys.finish > swing.clip.length + 1e-3f)
                return false;
            // Sampling the clip overwrites the live pose, so every descendant transform's local
            // position, rotation and scale is snapshotted here for the finally block.
            Transform[] bones = body.GetComponentsInChildren<Transform>(true);
            Vector3[] localPositions = new Vector3[bones.Length];
            Quaternion[] localRotations = new Quaternion[bones.Length];
            Vector3[] localScales = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                localPositions[i] = bones[i].localPosition;
                localRotations[i] = bones[i].localRotation;
                localScales[i] = bones[i].localScale;
            }
            AnimatorCullingMode originalCulling = body.cullingMode;
            bool calibrated = false;
            try
            {
                using (var sampler = new ClipSampler(body))
                {
                    sampler.Sample(swing.clip, speedKeys.address);
                    Vector3 address;
                    Quaternion orientation;
                    // Frame reads the trail hand weight from swing.times, which at this point
                    // still holds the incoming key times.
                    if (!Frame(grip, swing, speedKeys.address, out address, out orientation))
                        return false;
                    // The club's down axis is the shaft direction from butt to head, expressed in
                    // root units per metre.
                    Vector3 shaftAxis = orientation * Vector3.down * verticalToBoneScale;
                    // The shaft must point down by more than 0.2 per metre of length, or the
                    // length fit below would divide by a near-zero value.
                    if (shaftAxis.y >= -0.20f * verticalToBoneScale) return false;
                    /// The club length is fitted once at address from the butt height
                    /// less 5 mm and then kept for the whole swing.
                    float bodyLength = Mathf.Clamp(
                        (address.y - 0.005f * verticalToBoneScale) / -shaftAxis.y,
                        0.75f, 1.30f);
                    Vector3 face = Head(address, orientation, bodyLength, verticalToBoneScale);
                    // The ball sits 4.5 cm past the face along the normalized target direction and
                    // is then dropped to the root's ground plane.
                    Vector3 ball = face + swing.targetInRoot.normalized *
                        (BallAheadOfFace * verticalToBoneScale);
                    ball.y = 0f;
                    if (!Finite(bodyLength) || !Finite(ball)) return false;
                    // One sample per 1/60 s plus the end frame; a 1.5 s clip gives ceil(90) + 1 =
                    // 91 samples, with at least 2.
                    int sampleCount = Mathf.Max(2,
                        Mathf.CeilToInt(swing.clip.length * SampleRate) + 1);
                    float[] times = new float[sampleCount];
                    Vector3[] speedPath = new Vector3[sampleCount];
                    SwingKeyTimes keys = speedKeys;
                    /// At most two passes: the second refines the impact time found
                    /// by the first.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        // The swing's key times are set to the current guess so Frame's trail hand
                        // weight follows the impact estimate being refined.
                        swing.times = keys;
                        for (int frame = 0; frame < sampleCount; frame++)
                        {
                            // The final sample is clamped to the clip length because the last
                            // frame index can slightly overshoot it.
                            float time = Mathf.Min(swing.clip.length, frame / SampleRate);
                            sampler.Sample(swing.clip, time);
                            if (!Frame(grip, swing, time, out address, out orientation))
                                return false;
                            times[frame] = time;
                            // The face path uses the length fitted at address for every frame.
                            speedPath[frame] = Head(address, orientation, bodyLength,
                                verticalToBoneScale);
                            if (!Finite(speedPath[frame])) return false;
                        }
                        float refined = SwingTiming.RefineImpact(times, speedPath, face,
                            keys.impact, 0.12f);
                        // A refined impact that is non-finite, not after the top, or after the
                        // finish aborts the whole fit.
                        if (!Finite(refined) || refined <= keys.top || refined > keys.finish)
                            return false;
                        // Converged when the impact moves by less than half a frame, about 8.3 ms
                        // at 60 Hz.
                        bool converged = Mathf.Abs(refined - keys.impact)
                            < 0.5f / SampleRate;
                        keys.impact = refined;
                        if (converged) break;
                    }
                    // The swing's results are written only here, after both passes succeed.
                    swing.clubLength = bodyLength;
                    swing.ballInRoot = ball;
                    swing.times = keys;
                    calibrated = true;
                    return true;
                }
            }
            finally
            {
                /// A failed fit keeps the original key times; the pose and the
                /// culling mode are always restored.
                if (!calibrated) swing.times = speedKeys;
                for (int i = 0; i < bones.Length; i++)
                {
                    // Bones destroyed during sampling are skipped rather than restored.
                    if (bones[i] == null) continue;
                    bones[i].localPosition = localPositions[i];
                    bones[i].localRotation = localRotations[i];
                    bones[i].localScale = localScales[i];
                }
                body.cullingMode = originalCulling;
            }
        }

        /// <summary>
        /// Produces the club's butt position and rotation at a clip time: the trail hand weight
        /// from SwingTiming scales swing.trailHandAtTop, the grip solves the club frame, and the
        /// result is rejected when any component is non-finite or the quaternion's squared norm
        /// lies outside 0.99 to 1.01.
        /// </summary>
        private static bool Frame(UmaGolfGrip grip, GolferSwing swing, float time,
            out Vector3 butt, out Quaternion rotation)
        {
            float trailPhase = SwingTiming.TrailHandWeight(swing.times, time);
            if (!grip.TryGetClubFrame(swing,
                    swing.trailHandAtTop * trailPhase, out butt, out rotation) ||
                !Finite(butt) || !Finite(rotation.x) || !Finite(rotation.y) ||
                !Finite(rotation.z) || !Finite(rotation.w)) return false;
            float length = rotation.x * rotation.x + rotation.y * rotation.y +
                rotation.z * rotation.z + rotation.w * rotation.w;
            return length > 0.99f && length < 1.01f;
        }

        /// <summary>
        /// Face centre: from the butt, length metres down the shaft plus the sideways face offset,
        /// rotated into the club frame and scaled to root units.
        /// </summary>
        private static Vector3 Head(Vector3 butt, Quaternion rotation, float length,
            float metresInRoot)
        {
            return butt + rotation * (Vector3.down * length +
                Vector3.right * FaceCenterOffset) * metresInRoot;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }
    }
}
