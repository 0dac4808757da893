/*
 * Asset holding the tunable surface set. In the editor, OnValidate replaces a missing set with
 * defaults and keeps the physics values of the five surfaces within range.
 */
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    [CreateAssetMenu(menuName = "LannoRex/Surface Library", fileName = "SurfaceLibrary")]
    public sealed class SurfaceLibrary : ScriptableObject
    {
        public SurfaceSet surfaces = new SurfaceSet();

        [ContextMenu("Reset To Defaults")]
        public void ResetToDefaults()
        {
            surfaces = SurfaceSet.CreateDefault();
        }

        private void OnValidate()
        {
            if (surfaces == null)
            {
                surfaces = SurfaceSet.CreateDefault();
            }

            Clamp(surfaces.tee);
            Clamp(surfaces.fairway);
            Clamp(surfaces.rough);
            Clamp(surfaces.green);
            Clamp(surfaces.bunker);
        }

        private static void Clamp(SurfaceProperties properties)
        {
            // A missing surface is skipped and left null.
            if (properties == null)
            {
                return;
            }
            // Out-of-range values are pulled to the nearest edge, so restitution 1.2 becomes 0.95;
            // rolling resistance cannot reach zero because its floor is 0.005.
            properties.restitution = Mathf.Clamp((float)properties.restitution, 0f, 0.95f);
            properties.friction = Mathf.Clamp((float)properties.friction, 0f, 2f);
            properties.rollingResistance = Mathf.Clamp((float)properties.rollingResistance, 0.005f, 2f);
            properties.softness = Mathf.Clamp((float)properties.softness, 0f, 3f);
        }
    }
}
