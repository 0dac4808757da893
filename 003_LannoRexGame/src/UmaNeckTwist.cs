/*
 * Redistributes twist between a humanoid neck and head about the neck-to-head direction so the
 * neck carries 65 percent of their combined twist relative to the avatar rest pose, then
 * recomputes the head so the head's world orientation is unchanged. Instances cache the two bones
 * and their rest rotations; Balance is also static for callers with their own bones.
 */
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Shares the head's twist with the UMA neck: the combined twist of neck and
    /// head around the head bone's offset axis is split so the neck takes
    /// <see cref="NeckShare"/> of it, while the head's final rotation is kept.
    /// </summary>
    public sealed class UmaNeckTwist
    {
        public const float NeckShare = 0.65f;

        private readonly Transform _neck;
        private readonly Transform _head;
        private readonly Quaternion _neckRest;
        private readonly Quaternion _headRest;

        /// <summary>
        /// For a null or non-humanoid animator the fields stay null, and Apply then does nothing
        /// because Balance rejects null bones.
        /// </summary>
        public UmaNeckTwist(Animator animator)
        {
            if (animator == null || !animator.isHuman) return;
            _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            _head = animator.GetBoneTransform(HumanBodyBones.Head);
            _neckRest = Rest(animator, _neck);
            _headRest = Rest(animator, _head);
        }

        public void Apply()
        {
            Balance(_neck, _head, _neckRest, _headRest);
        }

        /// <summary>
        /// Runs only when head is a direct child of neck with a non-zero offset. For example, a
        /// combined twist of 40 degrees with the neck at 10 degrees gives a target of 26 degrees,
        /// so the neck turns by 16 more.
        /// </summary>
        public static void Balance(Transform neck, Transform head,
            Quaternion neckRest, Quaternion headRest)
        {
            if (neck == null || head == null || head.parent != neck ||
                head.localPosition.sqrMagnitude < 1e-8f) return;
            // The twist axis is the head's offset in neck-local space.
            Vector3 axis = head.localPosition.normalized;
            Quaternion pair = neck.localRotation * head.localRotation;
            float pairTwist = TwistAngle(Quaternion.Inverse(neckRest) * pair *
                Quaternion.Inverse(headRest), axis);
            float neckTwist = TwistAngle(Quaternion.Inverse(neckRest) *
                neck.localRotation, axis);
            float targetNeckTwist = pairTwist * NeckShare;
            neck.localRotation *= Quaternion.AngleAxis(
                Mathf.DeltaAngle(neckTwist, targetNeckTwist), axis);
            // Rebuilding the head from the stored pair keeps neck times head equal to the pair
            // before the change.
            head.localRotation = Quaternion.Inverse(neck.localRotation) * pair;
        }

        /// <summary>
        /// Swing-twist angle about a unit axis: twice atan2 of the vector part's projection on the
        /// axis and w, wrapped to -180 to 180 degrees; a rotation with no twist or w component
        /// returns 0.
        /// </summary>
        private static float TwistAngle(Quaternion rotation, Vector3 axis)
        {
            float axial = Vector3.Dot(new Vector3(rotation.x, rotation.y, rotation.z), axis);
            if (Mathf.Abs(axial) + Mathf.Abs(rotation.w) < 1e-6f) return 0f;
            return Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(axial, rotation.w) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Rest rotation from the avatar's human description, matched by bone name; without a match
        /// the current local rotation is used as rest.
        /// </summary>
        private static Quaternion Rest(Animator animator, Transform bone)
        {
            if (bone == null) return Quaternion.identity;
            foreach (SkeletonBone skeleton in animator.avatar.humanDescription.skeleton)
                if (skeleton.name == bone.name) return skeleton.rotation;
            return bone.localRotation;
        }
    }
}
