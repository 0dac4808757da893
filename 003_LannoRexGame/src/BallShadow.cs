namespace LannoRex.Game
{
    using LannoRex.Physics;
    using UnityEngine;

    /// <summary>
    /// The ball's shadow on the ground under it: a soft dark spot lying flat on whatever surface the ball is
    /// over, slightly larger than the ball, palest and widest where the ball is highest (a flight) and darkening
    /// and tightening as it comes down to its lie.
    /// </summary>
    public sealed class BallShadow : MonoBehaviour
    {
        [SerializeField] private ShotController controller;

        /// <summary>A flat quad (facing up) with a soft dark dot on it.</summary>
        [Tooltip("A flat quad (facing up) with a soft dark dot on it.")]
        [SerializeField] private Renderer spot;

        [SerializeField] private float maxOpacity = 0.55f;
        /// <summary>Height at which the shadow has faded to a quarter, meters.</summary>
        [Tooltip("Height at which the shadow has faded to a quarter, meters.")]
        [SerializeField] private float fadeHeight = 25f;

        private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");
        private MaterialPropertyBlock _block;

        /// <summary>Whether the shadow is hidden.</summary>
        public bool Hidden { get; set; }

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            // Without a controller, its ball, play area or a spot, the shadow is left as it was.
            if (controller == null || spot == null || controller.Ball == null || controller.PlayArea == null)
            {
                return;
            }

            var ball = controller.Ball;
            var visible = ball.gameObject.activeInHierarchy && !Hidden;
            spot.enabled = visible;
            if (!visible)
            {
                return;
            }

            var contact = ball.ContactPoint;
            var surface = controller.PlayArea.Ground.Sample(contact.x, contact.z);
            // A ball below the sampled surface counts as touching it.
            var gap = Mathf.Max(0f, contact.y - (float)surface.Height);
            // The radius follows the ball's drawn scale: 1.25 times at rest, up to 2.45 times once
            // the gap reaches 30 m.
            var radius = ball.transform.localScale.x * (1.25f + Mathf.Min(1.2f, gap * 0.04f));
            var visual = spot.transform;
            // The 0.012 m raise keeps the quad from fighting the ground for depth.
            visual.position = new Vector3(contact.x, (float)surface.Height + 0.012f, contact.z);
            visual.rotation = Quaternion.FromToRotation(Vector3.up, VectorConversions.ToUnity(surface.Normal));
            visual.localScale = new Vector3(radius, 1f, radius);

            // At gap = fadeHeight, 1 + 3 = 4, so 0.55 fades to about 0.14; fadeHeight is floored
            // at 1 m.
            var opacity = maxOpacity / (1f + 3f * gap / Mathf.Max(1f, fadeHeight));
            _block.SetColor(s_baseColor, new Color(0f, 0f, 0f, opacity));
            spot.SetPropertyBlock(_block);
        }
    }
}
