using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// Slowly rolls this object about its own forward axis. Transforms listed in
    /// <see cref="Upright"/> are kept level, facing along the flattened forward direction.
    /// </summary>
    internal sealed class VenueSpin : MonoBehaviour
    {
        public float DegreesPerSecond = 4;

        /// <summary>Transforms that stay level and face along the flattened forward direction.</summary>
        public readonly List<Transform> Upright = new();

        private void Update()
        {
            // Rolls about local Z, the forward axis; at the default 4 degrees per second a full
            // turn takes 90 seconds.
            transform.Rotate(0, 0, DegreesPerSecond * Time.deltaTime, Space.Self);
            // If forward points straight up or down the flattened vector is zero and the look
            // rotation degenerates.
            var face = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized, Vector3.up);
            // Destroyed entries are skipped rather than removed, so the list may keep holding
            // them.
            foreach (var t in Upright)
                if (t != null)
                    t.rotation = face;
        }
    }

    /// <summary>Look published by a venue: sky colours, sun, fog and colour grade.</summary>
    public sealed class VenueLook
    {
        public Color Horizon = new(0.7f, 0.85f, 0.95f);
        public Color Zenith = new(0.25f, 0.55f, 0.85f);
        public Color Clouds = Color.white;
        public bool Fog;

        /// <summary>Sun colour and how high and round it sits while the venue is open.</summary>
        public Color Sun = Color.white;
        public float SunIntensity = 1.1f;
        public float SunPitch = 42;
        public float SunYaw = -35;

        /// <summary>Linear fog settings, used only when <see cref="Fog"/> is on.</summary>
        public Color FogColor = Color.grey;
        public float FogStart = 120, FogEnd = 600;

        public float Temperature;
        public float Saturation = 8;
        public float Contrast = 4;
        public float Exposure;
        public float Bloom = 0.35f;
    }

    /// <summary>
    /// The range's presentation while a venue is open: its sky, its sun and its grade, with the
    /// range's own landscape hidden. Everything changed is put back as it was on <see cref="Hide"/>.
    /// </summary>
    public sealed class VenuePresentation
    {
        public bool Active => _active;

        /// <summary>
        /// Applies the venue's look and hides the range's renderers and terrains, except those
        /// under the arena or any of the kept transforms.
        /// </summary>
        public void Show(DrivingRange range, Transform arena, VenueLook look, params Transform[] keep)
        {
            // A second Show while active is ignored, so the first saved state is never overwritten
            // by venue values.
            if (_active || range == null || look == null) return;
            _active = true;
            _previousSky = RenderSettings.skybox;
            _fog = RenderSettings.fog;
            _fogColor = RenderSettings.fogColor;
            _fogStart = RenderSettings.fogStartDistance;
            _fogEnd = RenderSettings.fogEndDistance;
            _fogMode = RenderSettings.fogMode;

            // When the shader is absent the range's own skybox stays in place, and Hide restores
            // the same material.
            var venueSky = Shader.Find("LannoRex/BlastSky");
            if (venueSky != null)
            {
                _venueSky = new Material(venueSky) { name = "Venue sky" };
                // Colours are set only when the shader exposes _Horizon; the zenith and cloud
                // names are assumed to come with it.
                if (_venueSky.HasProperty("_Horizon"))
                {
                    _venueSky.SetColor("_Horizon", look.Horizon);
                    _venueSky.SetColor("_Zenith", look.Zenith);
                    _venueSky.SetColor("_Cloud", look.Clouds);
                }
                RenderSettings.skybox = _venueSky;
            }
            // Fog is switched to the venue's setting even when off, but mode, colour and distances
            // change only when it is on; all five are restored regardless.
            RenderSettings.fog = look.Fog;
            if (look.Fog)
            {
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogColor = look.FogColor;
                RenderSettings.fogStartDistance = look.FogStart;
                RenderSettings.fogEndDistance = look.FogEnd;
            }

            // Only root objects named exactly "Range" or "Range Terrain" are searched, including
            // inactive children.
            foreach (var root in range.gameObject.scene.GetRootGameObjects())
            {
                if (root.name != "Range" && root.name != "Range Terrain") continue;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (Kept(r.transform, arena, keep)) continue;
                    // Each renderer's own enabled flag is saved so ones already off stay off after
                    // Hide.
                    _renderers.Add((r, r.enabled));
                    r.enabled = false;
                }
                // Terrains draw themselves rather than through a renderer.
                foreach (var t in root.GetComponentsInChildren<Terrain>(true))
                {
                    // Terrains are hidden even under the arena or kept transforms, because Kept is
                    // not checked here.
                    _terrains.Add((t, t.drawHeightmap, t.drawTreesAndFoliage));
                    t.drawHeightmap = false;
                    t.drawTreesAndFoliage = false;
                }
            }

            // The sun light is read once here; Hide restores this same light even if
            // RenderSettings.sun changes meanwhile.
            _sun = RenderSettings.sun;
            if (_sun != null)
            {
                _sunColor = _sun.color;
                _sunIntensity = _sun.intensity;
                _sunRotation = _sun.transform.rotation;
                _sun.color = look.Sun;
                _sun.intensity = look.SunIntensity;
                // Pitch and yaw are relative to the arena's flattened facing, when there is one.
                var face = arena != null ? Quaternion.LookRotation(Flat(arena.forward), Vector3.up) : Quaternion.identity;
                // Pitch is applied before yaw in the arena's frame; with no arena the angles are
                // world-relative.
                _sun.transform.rotation = face * Quaternion.Euler(look.SunPitch, look.SunYaw, 0);
            }

            // Parenting under the arena means the grade also goes if the arena is destroyed; Hide
            // then skips it as null.
            _volume = new GameObject("Venue color grade");
            if (arena != null) _volume.transform.SetParent(arena, false);
            var v = _volume.AddComponent<Volume>();
            v.isGlobal = true;
            // Priority 100 lets this global volume win over range volumes of lower priority.
            v.priority = 100;
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            v.sharedProfile = _profile;

            // Components are added inactive-by-override (false), so only the parameters overridden
            // below take effect.
            var color = _profile.Add<ColorAdjustments>(false);
            color.saturation.Override(look.Saturation);
            color.contrast.Override(look.Contrast);
            color.postExposure.Override(look.Exposure);
            color.colorFilter.Override(Color.white);

            var wb = _profile.Add<WhiteBalance>(false);
            wb.temperature.Override(look.Temperature);
            wb.tint.Override(0);

            var bloom = _profile.Add<Bloom>(false);
            bloom.intensity.Override(look.Bloom);
            // A threshold above 1 keeps bloom to HDR highlights.
            bloom.threshold.Override(1.1f);

            var vignette = _profile.Add<Vignette>(false);
            vignette.intensity.Override(0.08f);
            vignette.smoothness.Override(0.7f);

            var tone = _profile.Add<Tonemapping>(false);
            tone.mode.Override(TonemappingMode.Neutral);
        }

        /// <summary>Restores the range as it was when <see cref="Show"/> was called.</summary>
        public void Hide()
        {
            // Hide without Show, or twice, does nothing.
            if (!_active) return;
            _active = false;
            RenderSettings.skybox = _previousSky;
            RenderSettings.fog = _fog;
            RenderSettings.fogColor = _fogColor;
            RenderSettings.fogStartDistance = _fogStart;
            RenderSettings.fogEndDistance = _fogEnd;
            RenderSettings.fogMode = _fogMode;
            // The venue sky is freed only after the skybox points back to the previous material.
            VenueKit.Gone(_venueSky);
            _venueSky = null;
            // Renderers or terrains destroyed while the venue was open are skipped.
            foreach (var (r, on) in _renderers)
                if (r != null) r.enabled = on;
            foreach (var (t, heightmap, trees) in _terrains)
                if (t != null)
                {
                    t.drawHeightmap = heightmap;
                    t.drawTreesAndFoliage = trees;
                }
            _renderers.Clear();
            _terrains.Clear();
            if (_sun != null)
            {
                _sun.color = _sunColor;
                _sun.intensity = _sunIntensity;
                _sun.transform.rotation = _sunRotation;
            }
            if (_volume != null)
            {
                // Deactivated first so the volume stops affecting rendering at once, even if
                // destruction is deferred.
                _volume.SetActive(false);
                VenueKit.Gone(_volume);
            }
            if (_profile != null)
            {
                // Copied to an array so destroying components does not change the list being
                // iterated.
                foreach (var c in _profile.components.ToArray()) VenueKit.Gone(c);
                VenueKit.Gone(_profile);
            }
            _volume = null;
            _profile = null;
        }

        /// <summary>Whether a drawn transform lies under the arena or under any kept transform.</summary>
        private static bool Kept(Transform drawn, Transform arena, Transform[] keep)
        {
            // IsChildOf also returns true for the transform itself, so the arena and kept roots
            // count as kept.
            if (arena != null && drawn.IsChildOf(arena)) return true;
            if (keep == null) return false;
            foreach (var k in keep)
                if (k != null && drawn.IsChildOf(k)) return true;
            return false;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            // A straight up or down vector falls back to world forward instead of a zero
            // direction.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        private readonly List<(Renderer, bool)> _renderers = new();
        private readonly List<(Terrain, bool, bool)> _terrains = new();
        private Light _sun;
        private Color _sunColor;
        private float _sunIntensity;
        private Quaternion _sunRotation;
        private GameObject _volume;
        private VolumeProfile _profile;
        private Material _previousSky, _venueSky;
        private bool _fog;
        private Color _fogColor;
        private float _fogStart, _fogEnd;
        private FogMode _fogMode;
        private bool _active;
    }
}
