using System.Collections.Generic;
using LannoRex.Physics;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Put every figure in the scene under the same light: the sky's ambient
    /// probe plus the sun, composed once a frame and written as a custom light
    /// probe to the figure's skinned and mesh renderers.
    ///
    /// The renderers are only written again when the composed light changes or
    /// when they are looked up again, every half second or so.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterLight : MonoBehaviour
    {
        /// <summary>Gain on the sky's ambient probe.</summary>
        public const float AmbientGain = 1.15f;

        /// <summary>The sky's fill, set against the sun.</summary>
        public const float SkyFill = 0.32f;

        /// <summary>Light that found the grass and came back up.</summary>
        public const float GrassBounce = 0.20f;

        static int s_stamp;
        static SphericalHarmonicsL2 s_light;
        MaterialPropertyBlock _block;
        float _lookAgainAt;

        /// <summary>
        /// The light every figure is lit by this frame, composed once a frame;
        /// the stamp moves whenever it changes.
        /// </summary>
        public static SphericalHarmonicsL2 Now()
        {
            // Every figure calls this each frame, and only the first call in a frame composes the
            // light.
            if (s_frame == Time.frameCount) { return s_light; }
            s_frame = Time.frameCount;
            var light = Compose(RenderSettings.ambientProbe, RenderSettings.sun);
            // The stamp moves only on a real change; renderers compare it with the one they last
            // wrote to skip writing again.
            if (light != s_light)
            {
                s_light = light;
                s_stamp++;
            }
            return s_light;
        }

        /// <summary>
        /// The ambient, scaled by <see cref="AmbientGain"/>, with a sky fill from
        /// the side away from the sun and the sun's light bounced up off the grass.
        /// </summary>
        public static SphericalHarmonicsL2 Compose(SphericalHarmonicsL2 ambient, Light sun)
        {
            var light = ambient * AmbientGain;

            // With no sun, a disabled one or zero intensity, the figure gets the scaled ambient
            // alone.
            if (sun == null || !sun.isActiveAndEnabled || sun.intensity <= 0) { return light; }

            var toSun    = -sun.transform.forward;
            var along    = Vector3.ProjectOnPlane(toSun, Vector3.up);
            // The fill comes from the side away from the sun, raised 0.45 upward. When the sun is
            // straight overhead it falls back to world forward.
            var golfer   = ((along.sqrMagnitude > 0.0001f ? -along.normalized : Vector3.forward)
                         + Vector3.up * 0.45f).normalized;
            var sky      = Mathf.Clamp01(toSun.y);
            var fill     = sun.intensity;
            var sunLinear = sun.color.linear;
            var power    = fill * sunLinear.maxColorComponent;

            light.AddDirectionalLight(golfer,          s_skyTint,
                                      0.16f * power);
            // The bounce comes up from the ground, tinted by both the grass and the sun. It is 55%
            // as strong at the horizon and full at the zenith.
            light.AddDirectionalLight(Vector3.down,    s_grassTint * sunLinear,
                                      0.1f * sun.intensity * Mathf.Lerp(0.55f, 1f, sky));
            return light;
        }

        /// <summary>
        /// The light on a figure: the one above it in the hierarchy, or a new one
        /// on it, refreshed at once.
        /// </summary>
        public static CharacterLight On(GameObject person)
        {
            if (person == null) { return null; }
            // An inactive parent's light counts too, so a figure never gets a second one above it.
            var light = person.GetComponentInParent<CharacterLight>(true);
            if (light == null) { light = person.AddComponent<CharacterLight>(); }
            light.Refresh();
            return light;
        }

        /// <summary>Look up the renderers again and write this frame's light to them.</summary>
        public void Refresh()
        {
            if (!isActiveAndEnabled) { return; }
            this.Look();
            Write(Now());
        }

        void OnEnable()
        {
            this.Refresh();
        }

        void OnDisable()
        {
            // Hand the renderers back to the blended probes.
            for (var i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] != null) { _renderers[i].lightProbeUsage = LightProbeUsage.BlendProbes; }
            }
            _renderers.Clear();
            // -1 never equals the stamp, so the next enable writes again.
            _written = -1;
        }

        void LateUpdate()
        {
            var light    = Now();
            var lookedAt = Time.unscaledTime >= this._lookAgainAt;
            // Writing is skipped when the light hasn't changed since the last write and a new
            // lookup isn't due yet.
            if (!lookedAt && this._written == s_stamp) { return; }
            if (lookedAt) { this.Look(); }
            Write(light);
        }

        /// <summary>
        /// The skinned and mesh renderers a figure is assembled from, held and
        /// looked up again only every so often, staggered per figure.
        /// </summary>
        readonly List<Renderer> _renderers = new List<Renderer>();
        void Look()
        {
            // The wait between lookups is 0.5 to about 0.59 s, set by the instance id mod 8, so
            // that figures are not all looked up in the same frame.
            this._lookAgainAt = Time.unscaledTime + LookAgainSeconds * (1f + 0.25f * (Mathf.Abs(GetInstanceID() % 8) / 8f));
            GetComponentsInChildren(true, _renderers);
            for (var i = _renderers.Count - 1; i >= 0; i--)
            {
                if (_renderers[i] is SkinnedMeshRenderer || _renderers[i] is MeshRenderer) { continue; }
                _renderers.RemoveAt(i);
            }
        }

        void Write(SphericalHarmonicsL2 light)
        {
            _block ??= new MaterialPropertyBlock();
            foreach (var r in _renderers)
            {
                if (r == null) { continue; }
                // CustomProvided makes the renderer take the SH values from the property block,
                // not from the scene's probes.
                r.lightProbeUsage = LightProbeUsage.CustomProvided;

                // The object's block first, then every slot that has a block of its own.
                _block.Clear();
                r.GetPropertyBlock(_block);
                Set(_block, light);
                r.SetPropertyBlock(_block);

                var slots = r.sharedMaterials.Length - 1;
                for (var s = 0; s <= slots; s++)
                {
                    _block.Clear();
                    r.GetPropertyBlock(_block, s);
                    // A slot with no block of its own reads the object's block, so only slots that
                    // already have one are rewritten.
                    if (_block.isEmpty) { continue; }
                    Set(_block, light);
                    r.SetPropertyBlock(_block, s);
                }
            }
            this._written = s_stamp;
        }

        // The SH slots a probed surface reads.
        static readonly int[] s_a = { Shader.PropertyToID("unity_SHAr"), Shader.PropertyToID("unity_SHAg"), Shader.PropertyToID("unity_SHAb") };
        static readonly int[] s_b = { Shader.PropertyToID("unity_SHBr"), Shader.PropertyToID("unity_SHBg"), Shader.PropertyToID("unity_SHBb") };
        static readonly int s_c = Shader.PropertyToID("unity_SHC");

        static void Set(MaterialPropertyBlock block, SphericalHarmonicsL2 light)
        {
            for (var ch = 0; ch < 3; ch++)
            {
                // Band 0 and the part of band 2 it shares go in w, with the linear band in xyz, as
                // the probed surface reads them.
                block.SetVector(s_a[ch], new Vector4(light[ch, 3], light[ch, 1], light[ch, 2], light[ch, 0] - light[ch, 6]));
                // The coefficient that goes into A's w is taken back out here, at three times its
                // value.
                block.SetVector(s_b[ch], new Vector4(light[ch, 4], light[ch, 5], light[ch, 6] * 3f, light[ch, 7]));
            }
            block.SetVector(s_c, new Vector4(light[0, 8], light[1, 8], light[2, 8], 1f));
        }

        static readonly Color s_skyTint = new Color(0.80f, 0.88f, 1f);
        static readonly Color s_grassTint = new Color(0.62f, 0.78f, 0.42f);
        const float LookAgainSeconds = 0.5f;
        static int s_frame = -1;
        int _written = -1;
    }
}
