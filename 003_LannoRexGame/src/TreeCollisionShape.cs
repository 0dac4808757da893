using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The ball's bodily space among a tree: a soft, airy crown rising from a
    /// bare trunk. It hangs on the tree prefabs themselves, so a ball meets
    /// the same trunk wherever a tree of that kind stands.
    /// </summary>
    public sealed class TreeCollisionShape : MonoBehaviour
    {
        [Tooltip("Radius of the trunk, m.")]
        public float trunkRadius = 0.3f;
        [Tooltip("Height of bare trunk below the crown, m.")]
        public float trunkHeight = 3f;
        [Tooltip("Height of the middle of the crown above the ground, m.")]
        public float crownCenterHeight = 6f;
        [Tooltip("Horizontal radius of the crown, m.")]
        public float crownRadius = 3.5f;
        [Tooltip("Half the height of the crown, m.")]
        public float crownHalfHeight = 3f;
        [Tooltip("How much the crown slows the ball: 1 = a typical broadleaf " +
            "tree in leaf, conifers are denser.")]
        public float density = 1f;

        // Draws the crown in the scene view while the object is selected.
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.9f);
            Matrix4x4 saved = Gizmos.matrix;
            // Scaling a unit sphere by radius and half height draws the crown as an ellipsoid: 3.5
            // m wide and 6 m tall by default, centred 6 m up.
            Gizmos.matrix = transform.localToWorldMatrix *
                Matrix4x4.TRS(Vector3.up * crownCenterHeight, Quaternion.identity,
                    new Vector3(crownRadius, crownHalfHeight, crownRadius));
            Gizmos.DrawWireSphere(Vector3.zero, 1f);
            // The saved matrix is restored so later gizmos are not drawn with the crown's scale.
            Gizmos.matrix = saved;
        }
    }
}
