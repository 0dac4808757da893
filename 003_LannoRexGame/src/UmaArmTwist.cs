using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Turning the arm about its own length on an Uma model.
    ///
    /// The hand's roll about the forearm is partly handed to the forearm and,
    /// where there is one, to an extra roll bone, while the hand keeps the
    /// orientation it had in the model's space.
    ///
    /// A roll bone is applied <em>on top of</em> its bind rotation.
    /// </summary>
    public static class UmaArmTwist
    {
        /// <param name="root">The model the local space is measured in.</param>
        /// <param name="lower">The bone whose twist is being compensated: the forearm on Uma (<c>Lower_Arm.R</c>).</param>
        /// <param name="hand">The hand, possibly rolled off its own orientation.</param>
        /// <param name="wristBind">The hand's local rotation in the bind pose.</param>
        /// <param name="rollBone">An extra axial bone carrying part of the roll, or null.</param>
        /// <param name="rollBind">The roll bone's local rotation in the bind pose.</param>
        public static void Apply(Transform root, Transform lower, Transform hand,
                                 Quaternion wristBind, Transform rollBone, Quaternion rollBind)
        {
            // A hand at the forearm's origin has no direction along it, and there
            // is nothing to roll about.
            Vector3 along = hand.localPosition.normalized;
            // A normalized zero vector has length 0, while any real direction has length 1, so 0.5
            // separates the two.
            if (along.sqrMagnitude < 0.5f) return;

            // The hand's orientation relative to the bind is the roll. The
            // hand's rotation is kept in root space so it can be restored.
            Quaternion handInRoot = (root.worldToLocalMatrix * hand.localToWorldMatrix).rotation;
            // Only the roll about the forearm's length is measured; bend and tilt of the wrist are
            // left out.
            Quaternion roll = Axial(hand.localRotation * Quaternion.Inverse(wristBind), along);

            // Part of the roll goes to the forearm.
            lower.localRotation *= Quaternion.Slerp(Quaternion.identity, roll, 0.3f);

            // Rebuild the hand from the pose the bones now hold, so it keeps
            // its orientation in root space.
            Quaternion parentInRoot = (root.worldToLocalMatrix * hand.parent.localToWorldMatrix).rotation;
            hand.localRotation = Quaternion.Inverse(parentInRoot) * handInRoot;

            if (rollBone != null)
            {
                Quaternion axialInRoot = Axial(hand.localRotation * Quaternion.Inverse(wristBind), along);
                // The roll bone takes 80 percent of the hand's remaining roll, measured after the
                // forearm has taken its share, applied on top of its bind rotation.
                rollBone.localRotation = Quaternion.Slerp(Quaternion.identity, axialInRoot, 0.8f) * rollBind;
            }
        }

        /// <summary>The part of a rotation about <paramref name="axis"/>, everything else taken out.</summary>
        static Quaternion Axial(Quaternion rotation, Vector3 axis)
        {
            // Projects the vector part of the quaternion onto the axis and renormalizes. This is
            // the twist part of a swing-twist split.
            Vector3 vector = axis * Vector3.Dot(new Vector3(rotation.x, rotation.y, rotation.z), axis);
            float magnitude = Mathf.Sqrt(vector.sqrMagnitude + rotation.w * rotation.w);
            // A near-zero norm happens for a 180-degree turn whose axis is square to this one;
            // there is no twist to keep, so the identity is returned.
            if (magnitude < 1e-5f) return Quaternion.identity;
            return new Quaternion(vector.x / magnitude, vector.y / magnitude, vector.z / magnitude,
                rotation.w / magnitude);
        }
    }
}
