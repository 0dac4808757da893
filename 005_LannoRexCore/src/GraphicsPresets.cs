namespace LannoRex.Core
{
    /// <summary>
    /// What one graphics preset asks of the renderer.
    /// </summary>
    public readonly struct GraphicsPreset
    {
        /// <summary>
        /// The defaults after the shadow settings are the High values, so a preset that omits them
        /// gets High water, clouds and lens blur.
        /// </summary>
        public GraphicsPreset(float renderScale, int msaaSamples, int shadowMapResolution, float shadowDistance,
                              int shadowCascades, float waterReflection = 0.5f,
                              int cloudSteps = 48, float cloudResolution = 0.75f,
                              LensBlur lensBlur = LensBlur.Bokeh, bool realisticWater = true)
        {
            RenderScale = renderScale;
            MsaaSamples = msaaSamples;
            ShadowMapResolution = shadowMapResolution;
            ShadowDistance = shadowDistance;
            ShadowCascades = shadowCascades;
            WaterReflection = waterReflection;
            CloudSteps = cloudSteps;
            CloudResolution = cloudResolution;
            LensBlur = lensBlur;
            RealisticWater = realisticWater;
        }

        public float RenderScale { get; }        // of the screen's own pixels
        public int MsaaSamples { get; }          // 1, 2 or 4
        public int ShadowMapResolution { get; }  // pixels per shadow cascade
        public float ShadowDistance { get; }     // metres; the ground's shadows end here
        public int ShadowCascades { get; }       // 2, 3 or 4

        /// <summary>Water reflection quality in 0..1; 0 on the Low tier.</summary>
        public float WaterReflection { get; }

        /// <summary>Cloud ray-march steps; 0 on the Low tier.</summary>
        public int CloudSteps { get; }

        /// <summary>The cloud pass's share of the screen resolution.</summary>
        public float CloudResolution { get; }

        /// <summary>The lens blur used; none on the Low tier.</summary>
        public LensBlur LensBlur { get; }

        /// <summary>Ripples, foam over the shoreline and caustics in the water: what the Low tier leaves out.</summary>
        public bool RealisticWater { get; }
    }

    public static class GraphicsPresets
    {
        public static GraphicsPreset For(GraphicsQuality quality)
        {
            switch (quality)
            {
                // Low: a lower render scale, no MSAA, short shadows, no reflections, no ray-marched clouds,
                // no lens blur and plain water.
                case GraphicsQuality.Low: return new GraphicsPreset(0.8f, 1, 1024, 150f, 2, 0f, 0, 0.5f, LensBlur.None, false);
                // Medium states its values and keeps realistic water by default.
                case GraphicsQuality.Medium: return new GraphicsPreset(1.0f, 2, 2048, 220f, 3, 0.35f, 32, 0.5f, LensBlur.Gaussian);
                // Anything that is not Low or Medium, an unlisted value included, gets the High
                // preset.
                default: return new GraphicsPreset(1.0f, 4, 4096, 320f, 4, 0.5f, 48, 0.75f);
            }
        }

        /// <summary>
        /// The name comes from the enum member name, so renaming a member changes the text shown.
        /// </summary>
        public static string Name(GraphicsQuality quality) => quality.ToString().ToUpperInvariant();
    }
}
