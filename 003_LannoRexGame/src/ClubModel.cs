using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Marks a club model and holds its measurements: length, lie angle and where the
    /// middle of the face sits.
    /// </summary>
    public sealed class ClubModel : MonoBehaviour
    {
        [Tooltip("GSPro Open Connect club code this model stands for (DR, W3, I7, PW, PT ...).")]
        public string code;

        [Tooltip("Butt of the grip to the sole, m.")]
        public float length = 0.94f;

        [Tooltip("Angle between shaft and ground at address, degrees.")]
        public float lieDeg = 62f;

        [Tooltip("From the hosel to the middle of the face along the sole, m: where the "
            + "ball sits at address.")]
        public float faceCenterOffset = 0.04f;

        private void Awake()
        {
            EquipmentLook.ApplyClub(this);
        }

        /// <summary>
        /// Stretches or shortens the shaft with its grip end pinned in place and slides the
        /// hosel and head along the same way, so the face stays on the shaft at every length.
        /// Reads the parts by name, so it is a no-op on a model without a shaft.
        /// </summary>
        public void SetLength(float newLength)
        {
            // Changes under a tenth of a millimetre are ignored.
            var delta = newLength - length;
            var shaft = transform.Find("Shaft");
            if (Mathf.Abs(delta) < 0.0001f || shaft == null) return;

            // Shaft, run along +Y: one end pinned at its grip, the other pushed down the
            // shaft to the sole.
            var was = shaft.localScale.y;
            // A cube scaled on Y spans twice its scale, so position plus scale is the grip end
            // that stays put.
            var fixedEnd = shaft.localPosition.y + was;
            // Half of the length change goes to the scale because the span is twice the scale;
            // 0.05 keeps the shaft from collapsing or flipping.
            var now = Mathf.Max(0.05f, was + delta * 0.5f);
            shaft.localScale = new Vector3(shaft.localScale.x, now, shaft.localScale.z);
            shaft.localPosition = new Vector3(shaft.localPosition.x, fixedEnd - now, shaft.localPosition.z);

            // The sole end moves by twice the change in half-height; hosel and head follow it.
            var drop = (now - was) * 2f;
            foreach (var part in new[] {"Hosel", "Head"})
            {
                var t = transform.Find(part);
                if (t != null) t.localPosition += Vector3.down * drop;
            }

            // Length follows the real drop rather than the request, so it stays true when the
            // minimum scale clamps.
            length += drop;
        }
    }
}
