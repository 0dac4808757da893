using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// The day's colour grade, carried by a global URP Volume and applied as deltas off the values the
    /// scene's own global volumes already set.
    /// </summary>
    public sealed class DayGradeVolume
    {
        /// <summary>The volume's place in the order volumes blend.</summary>
        public const float Priority = 2f;

        private readonly GameObject _object;
        private readonly Volume _volume;
        private readonly VolumeProfile _profile;
        private readonly WhiteBalance _balance;
        private readonly ColorAdjustments _adjust;
        private readonly SplitToning _toning;
        /// <summary>
        /// The scene's own values, read once when this is built, are the base that every grade adds
        /// to.
        /// </summary>
        private readonly float _temperature, _contrast, _saturation, _exposure;
        private readonly Color _shadows, _highlights;

        /// <summary>
        /// Caches, by camera instance id, whether each camera is graded, so the parent search runs
        /// once per camera rather than every frame.
        /// </summary>
        private readonly Dictionary<int, bool> _graded = new Dictionary<int, bool>();

        public DayGrade Grade { get; private set; } = DayGrade.None;

        public DayGradeVolume() : this(SceneGrade.Read())
        {
        }

        public DayGradeVolume(SceneGrade scene)
        {
            _temperature = scene.Temperature;
            _contrast = scene.Contrast;
            _saturation = scene.Saturation;
            _exposure = scene.Exposure;
            _shadows = scene.SplitShadows;
            _highlights = scene.SplitHighlights;

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "Day Grade";
            _balance = _profile.Add<WhiteBalance>(false);
            _adjust = _profile.Add<ColorAdjustments>(false);
            _toning = _profile.Add<SplitToning>(false);

            _object = new GameObject("Day Grade");
            _volume = _object.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = Priority;
            _volume.weight = 1f;
            _volume.sharedProfile = _profile;
            // Off until a grade is shown.
            _volume.enabled = false;
            Show(DayGrade.None, natural: true);
            // Weight is set per camera just before it renders, so one global volume can grade some
            // cameras and leave others untouched.
            RenderPipelineManager.beginCameraRendering += WeighFor;
        }

        /// <summary>
        /// Whether the grade should grade <paramref name="camera"/> — not cameras under a golfer preview.
        /// </summary>
        public static bool Graded(Camera camera)
        {
            // The search includes inactive parents, so a camera under an inactive golfer preview
            // is still left ungraded.
            return camera != null && camera.GetComponentInParent<GolferPreview>(true) == null;
        }

        private void WeighFor(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            if (_volume == null || camera == null) { return; }

            int id = camera.GetInstanceID();
            bool graded;
            if (!_graded.TryGetValue(id, out graded))
            {
                _graded[id] = graded = Graded(camera);
            }
            // Zero weight keeps the volume enabled but makes it add nothing for this camera.
            _volume.weight = graded ? 1f : 0f;
        }

        /// <summary>Whether the grade's volume is on.</summary>
        public bool Shown => _volume != null && _volume.enabled;

        /// <summary>The grade's effective temperature.</summary>
        public float Temperature => (_balance != null) ? _balance.temperature.value : _temperature;

        /// <summary>The scene's own, before any grade.</summary>
        public float SceneTemperature => _temperature;

        /// <summary>
        /// Sets the grade as deltas off the scene's own values. The volume is on only when
        /// <paramref name="natural"/> is set and the grade is not empty.
        /// </summary>
        public void Show(DayGrade grade, bool natural)
        {
            Grade = grade;
            if (_volume == null) { return; }

            // Temperature, contrast and saturation are clamped to -100..100; a scene temperature
            // of 80 with a grade of +30 gives 100. Exposure is not clamped.
            _balance.temperature.Override(Mathf.Clamp(_temperature + (float)grade.Temperature, -100f, 100f));
            _adjust.contrast.Override(Mathf.Clamp(_contrast + (float)grade.Contrast, -100f, 100f));
            _adjust.saturation.Override(Mathf.Clamp(_saturation + (float)grade.Saturation, -100f, 100f));
            _adjust.postExposure.Override(_exposure + (float)grade.Exposure);
            _toning.shadows.Override(Tone(_shadows, grade.SplitShadows));
            _toning.highlights.Override(Tone(_highlights, grade.SplitHighlights));
            // Parameters are always written, even when the volume stays off, so enabling it later
            // shows the current grade.
            _volume.enabled = natural && !grade.IsNone;
        }

        public void Dispose()
        {
            // Unsubscribing first stops the render callback from touching a destroyed volume.
            RenderPipelineManager.beginCameraRendering -= WeighFor;
            if (_object != null) { Destroy(_object); }
            if (_profile != null)
            {
                // The profile owns its overrides: destroying it alone leaves them behind as orphans.
                foreach (VolumeComponent component in _profile.components)
                {
                    if (component != null) { Destroy(component); }
                }

                Destroy(_profile);
            }
        }

        private static Color Tone(Color scene, (double Red, double Green, double Blue) grade)
        {
            // The grade's channels are offsets from mid-grey, added to the scene's own colour.
            return new Color(
                Mathf.Clamp01(scene.r + (float)(grade.Red - 0.5)), Mathf.Clamp01(scene.g + (float)(grade.Green - 0.5)),
                Mathf.Clamp01(scene.b + (float)(grade.Blue - 0.5)), scene.a);
        }

        /// <summary>The game's own global volumes in the order their weights blend — lowest priority first.</summary>
        private static List<Volume> SceneVolumes()
        {
            var volumes = new List<Volume>();
            foreach (Volume found in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                if (found != null && found.isActiveAndEnabled && found.isGlobal && found.weight > 0f)
                {
                    volumes.Add(found);
                }
            }

            // Sorting by priority lets the blend apply lower volumes first, so higher ones lerp
            // over them.
            volumes.Sort((a, b) => a.priority.CompareTo(b.priority));
            return volumes;
        }

        /// <summary>
        /// What the game's global volumes set for a parameter, blended by their weights — so the grade
        /// composes with the course's own look instead of overwriting it.
        /// </summary>
        private static TValue SceneValue<TComponent, TValue>(
            List<Volume> volumes, Func<TComponent, VolumeParameter<TValue>> setting, TValue fallback,
            Func<TValue, TValue, float, TValue> lerp)
            where TComponent : VolumeComponent
        {
            TValue value = fallback;
            foreach (Volume scene in volumes)
            {
                // A volume with its own profile instance is read from that instance, since the
                // shared profile may no longer match what it shows.
                VolumeProfile profile = scene.HasInstantiatedProfile() ? scene.profile : scene.sharedProfile;
                if (profile == null || !profile.TryGet(out TComponent component) || !component.active) { continue; }

                VolumeParameter<TValue> parameter = setting(component);
                // Parameters a volume does not override leave the running value alone.
                if (!parameter.overrideState) { continue; }

                // Each volume moves the value toward its own by its weight: a 0.5-weight volume
                // setting contrast 20 over a base of 0 gives 10.
                value = lerp(value, parameter.value, Mathf.Clamp01(scene.weight));
            }

            return value;
        }

        private static void Destroy(UnityEngine.Object thing)
        {
            // Object.Destroy only works in play mode, so in the editor objects are destroyed at
            // once instead.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(thing); }
            else { UnityEngine.Object.DestroyImmediate(thing); }
        }

        /// <summary>What the game's own global volumes set the grade's parameters to.</summary>
        public readonly struct SceneGrade
        {
            public SceneGrade(float temperature, float contrast, float saturation, float exposure,
                              Color splitShadows, Color splitHighlights)
            {
                Temperature = temperature;
                Contrast = contrast;
                Saturation = saturation;
                Exposure = exposure;
                SplitShadows = splitShadows;
                SplitHighlights = splitHighlights;
            }

            public float Temperature { get; }
            public float Contrast { get; }
            public float Saturation { get; }
            public float Exposure { get; }
            public Color SplitShadows { get; }
            public Color SplitHighlights { get; }

            public static SceneGrade Read()
            {
                List<Volume> volumes = SceneVolumes();
                return new SceneGrade(
                    temperature: SceneValue<WhiteBalance, float>(volumes, grade => grade.temperature, 0f, Mathf.Lerp),
                    contrast: SceneValue<ColorAdjustments, float>(volumes, grade => grade.contrast, 0f, Mathf.Lerp),
                    saturation: SceneValue<ColorAdjustments, float>(volumes, grade => grade.saturation, 0f, Mathf.Lerp),
                    exposure: SceneValue<ColorAdjustments, float>(volumes, grade => grade.postExposure, 0f, Mathf.Lerp),
                    splitShadows: SceneValue<SplitToning, Color>(volumes, grade => grade.shadows, Color.grey, Color.Lerp),
                    splitHighlights: SceneValue<SplitToning, Color>(volumes, grade => grade.highlights, Color.grey, Color.Lerp));
            }
        }
    }
}
