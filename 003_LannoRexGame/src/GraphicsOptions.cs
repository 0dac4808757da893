using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// Applies graphics choices that belong to systems holding their own settings: the
    /// ambient-occlusion renderer feature, the quality preset on the active render pipeline,
    /// frame pacing, and the window mode and size. Follows every settings change.
    /// </summary>
    public sealed class GraphicsOptions : MonoBehaviour
    {
        [SerializeField] private LannoRexApp app;

        [Tooltip("The renderer's Screen Space Ambient Occlusion feature (Tools > LannoRex > Setup > Configure Project adds it).")]
        [SerializeField] private ScriptableRendererFeature ambientOcclusion;

        // The authored pipeline values, captured before the first preset is applied.
        private static PipelineValues? s_original;
        /// <summary>
        /// The last window request. It is static, so it survives the component being recreated and
        /// avoids a needless window rebuild.
        /// </summary>
        private static (FullScreenMode mode, int width, int height)? s_screen;

        /// <summary>True when the feature is assigned and active; readable for diagnostics and editor tests.</summary>
        public bool AmbientOcclusionActive => ambientOcclusion != null && ambientOcclusion.isActive;

        private void OnEnable()
        {
            if (app != null) app.SettingsChanged += Apply;
        }

        private void OnDisable()
        {
            // Leaves the renderer and pipeline as authored.
            if (app != null) app.SettingsChanged -= Apply;
            // Turning the feature back on leaves the shared renderer asset enabled for the editor
            // and for later scenes.
            if (ambientOcclusion != null) ambientOcclusion.SetActive(true);
            RestorePipeline();
            GroundLook.Follow(null);
        }

        private void Start()
        {
            // Applied on the first frame rather than in OnEnable; SettingsChanged carries every later switch.
            Apply();
        }

        public void Apply()
        {
            var settings = app != null ? app.Settings : null;
            if (ambientOcclusion != null)
                ambientOcclusion.SetActive(settings == null || settings.ambientOcclusion);
            if (settings == null)
                return;

            ApplyPacing(settings);
            ApplyQuality(settings.graphicsQuality);
            ApplyScreen(settings);
            // Water reflection resolution follows the same preset.
            PlanarWaterReflection.Resolution = GraphicsPresets.For(settings.graphicsQuality).WaterReflection;
            // And the ground look.
            GroundLook.Follow(settings);
        }

        private static void ApplyPacing(LannoRexSettings settings)
        {
            if (settings.vSync)
            {
                // One frame per display refresh; no separate frame-rate target.
                QualitySettings.vSyncCount = 1;
                // A frame-rate target of -1 leaves pacing to vSync.
                Application.targetFrameRate = -1;
            }
            else
            {
                QualitySettings.vSyncCount = 0;
                // A limit of zero or less means uncapped.
                Application.targetFrameRate = settings.frameRateLimit > 0 ? settings.frameRateLimit : -1;
            }
        }

        private static void ApplyQuality(GraphicsQuality quality)
        {
            if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline))
                return; // No Universal pipeline: nothing to scale.
            if (quality == GraphicsQuality.High)
            {
                // Back to the authored pipeline values.
                RestorePipeline();
                return;
            }
            // Captured only once, before the first preset; switching between presets keeps the
            // authored values for Auto.
            if (s_original == null) s_original = PipelineValues.Read(pipeline);

            var preset = GraphicsPresets.For(quality);
            pipeline.renderScale = preset.RenderScale;
            pipeline.msaaSampleCount = preset.MsaaSamples;
            pipeline.mainLightShadowmapResolution = preset.ShadowMapResolution;
            pipeline.shadowDistance = preset.ShadowDistance;
            pipeline.shadowCascadeCount = preset.ShadowCascades;
        }

        /// <summary>The scalable slice of the render pipeline asset, so Auto can return it as authored.</summary>
        private readonly struct PipelineValues
        {
            private readonly float _renderScale;
            private readonly int _msaa;
            private readonly int _shadowMap;
            private readonly float _shadowDistance;
            private readonly int _cascades;

            private PipelineValues(UniversalRenderPipelineAsset pipeline)
            {
                _renderScale = pipeline.renderScale;
                _msaa = pipeline.msaaSampleCount;
                _shadowMap = pipeline.mainLightShadowmapResolution;
                _shadowDistance = pipeline.shadowDistance;
                _cascades = pipeline.shadowCascadeCount;
            }

            public static PipelineValues Read(UniversalRenderPipelineAsset pipeline) => new(pipeline);

            public void WriteTo(UniversalRenderPipelineAsset pipeline)
            {
                pipeline.renderScale = _renderScale;
                pipeline.msaaSampleCount = _msaa;
                pipeline.mainLightShadowmapResolution = _shadowMap;
                pipeline.shadowDistance = _shadowDistance;
                pipeline.shadowCascadeCount = _cascades;
            }
        }

        private static void RestorePipeline()
        {
            if (s_original == null || !(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline))
                return;
            s_original.Value.WriteTo(pipeline);
            // Cleared so the next preset captures the pipeline afresh.
            s_original = null;
        }

        private static void ApplyScreen(LannoRexSettings settings)
        {
            // The editor's game view is the editor's own; only builds take over the window.
            if (Application.isEditor)
                return;
            var mode = ModeOf(settings.windowMode);
            var (width, height) = SizeFor(settings, mode, NativeSize());
            var wanted = (mode, width, height);
            // Only recreate the window when the mode or size really has to change.
            if (s_screen.HasValue && s_screen.Value.Equals(wanted) && Screen.fullScreenMode == mode)
                return;
            Screen.SetResolution(width, height, mode);
            s_screen = wanted;
        }

        /// <summary>
        /// Maps the saved window choice to Unity's full-screen mode for the running platform:
        /// full screen is exclusive on Windows and a full-screen window elsewhere.
        /// </summary>
        public static FullScreenMode ModeOf(WindowMode mode)
        {
            return ModeOf(mode, windows: Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor);
        }

        /// <summary>The same mapping with the platform given explicitly, for editor tests.</summary>
        public static FullScreenMode ModeOf(WindowMode mode, bool windows)
        {
            switch (mode)
            {
                case WindowMode.Fullscreen:
                    // Exclusive full screen is chosen only on Windows; default and unknown modes
                    // become a borderless full-screen window.
                    return windows ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
                case WindowMode.Windowed:
                    return FullScreenMode.Windowed;
                default:
                    return FullScreenMode.FullScreenWindow;
            }
        }

        /// <summary>
        /// The client area to ask for: the saved size when it names one, otherwise the display's own.
        /// A window is clamped to fit the display.
        /// </summary>
        public static (int width, int height) SizeFor(LannoRexSettings settings, FullScreenMode mode, (int width, int height) native)
        {
            int width = settings.screenWidth > 0 ? settings.screenWidth : native.width;
            int height = settings.screenHeight > 0 ? settings.screenHeight : native.height;
            // Full-screen modes take the size as given and are never clamped to the display.
            if (mode != FullScreenMode.Windowed)
                return (width, height);
            if (settings.screenWidth <= 0 || settings.screenHeight <= 0)
                // Four fifths of the display, with room to move the window.
                return (Even(native.width * 4 / 5), Even(native.height * 4 / 5));
            // Never larger than the display it will be drawn on.
            float fit = Mathf.Min(1f, Mathf.Min((float)native.width / width, (float)native.height / height));
            return (Even(Mathf.RoundToInt(width * fit)), Even(Mathf.RoundToInt(height * fit)));
        }

        /// <summary>The size of the display the game window is on.</summary>
        public static (int width, int height) NativeSize()
        {
            var info = Screen.mainWindowDisplayInfo;
            // Falls back to the current resolution when the window's display reports no size.
            if (info.width > 0 && info.height > 0)
                return (info.width, info.height);
            var current = Screen.currentResolution;
            return (current.width, current.height);
        }

        /// <summary>
        /// The sizes worth offering in the screen menu: the display's native size, then every listed
        /// resolution of at least 640x360 without duplicates, largest first.
        /// </summary>
        public static System.Collections.Generic.List<(int width, int height)> OfferedSizes()
        {
            var sizes = new System.Collections.Generic.List<(int width, int height)>();
            (int width, int height) native = NativeSize();
            sizes.Add(native);
            foreach (var resolution in Screen.resolutions)
            {
                var size = (resolution.width, resolution.height);
                // Small modes and repeats of the same size at different refresh rates are skipped.
                if (resolution.width >= 640 && resolution.height >= 360 && !sizes.Contains(size))
                    sizes.Add(size);
            }
            sizes.Sort((a, b) => b.width != a.width ? b.width.CompareTo(a.width) : b.height.CompareTo(a.height));
            return sizes;
        }

        private static int Even(int value)
        {
            // Rounds down to an even number and never goes below 2; for example, 1537 becomes
            // 1536.
            return Mathf.Max(2, value - (value % 2));
        }
    }
}
