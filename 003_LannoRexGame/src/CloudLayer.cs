using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
    /// <summary>
    /// The shape of cloud up one column of air: how fast it builds (Rise), where it holds full
    /// (Hold) and where it ends (Top), as shares of the layer's height.
    /// </summary>
    public readonly struct CloudProfile
    {
        public CloudProfile(float rise, float hold, float top)
        {
            // Rise has a floor of 0.01 so At never divides by zero.
            Rise = Math.Max(0.01f, rise);
            Hold = Math.Max(0f, hold);
            Top = Math.Max(Hold + 0.01f, top);   // every column has at least the margin to thin out in
        }

        public float Rise { get; }
        public float Hold { get; }
        public float Top { get; }

        /// <summary>How much of a column's cloud stands at a height, 0 to 1.</summary>
        public float At(float height)
        {
            if (height <= 0f || height >= Top) return 0f;
            // A ramp up to Rise times a ramp down from Hold to Top. With Heaped (0.08, 0.2, 1) at
            // 0.5: min(1, 6.25) times min(1, 0.5/0.8) = 0.625.
            return Math.Min(1f, height / Rise) * Math.Min(1f, (Top - height) / (Top - Hold));
        }

        /// <summary>A blend of two shapes, by a share clamped to 0..1.</summary>
        public static CloudProfile Between(CloudProfile from, CloudProfile to, float share)
        {
            // Each part is blended before the constructor clamps it, so a blend keeps Top at least
            // 0.01 above Hold.
            share = Math.Max(0f, Math.Min(1f, share));
            return new CloudProfile(from.Rise + (to.Rise - from.Rise) * share,
                                    from.Hold + (to.Hold - from.Hold) * share,
                                    from.Top + (to.Top - from.Top) * share);
        }
    }

    /// <summary>
    /// What one cloud layer draws, and how, for the weather you have (see CloudLayer.For).
    /// </summary>
    public sealed class CloudLayerSettings
    {
        /// <summary>Drawn at all: a layer given no steps is not drawn.</summary>
        public bool drawn;
        /// <summary>How many steps along a view it asks for.</summary>
        public int steps;
        /// <summary>The share of columns cloud reaches; 0 is open.</summary>
        public float share;
        /// <summary>
        /// How far the threshold is lowered, times ramp; see CloudLayer.Threshold.
        /// </summary>
        public float solid;
        /// <summary>How much of the shape's flatness a column keeps: 0 rounded heaps, 1 a deck.</summary>
        public float flatten;
        /// <summary>How strongly the high cirrus shows; none while it rains.</summary>
        public float cirrus;
        public float finestStepMeters = 50f;
        /// <summary>The height the layer starts at, in metres;</summary>
        public float baseMeters = 1300f;
        /// <summary>and how far up it reaches.</summary>
        public float thicknessMeters = 1500f;
        /// <summary>How far below the threshold a solid cloud lets columns through (see CloudLayer.Threshold).</summary>
        public float ramp = 0.3f;
        /// <summary>How much each column's weather may depart from the base's, each way (see CloudLayer.Highest).</summary>
        public float variation = 0.35f;
        /// <summary>
        /// Set by the weather and carried to the shaders; its use lies in them.
        /// </summary>
        public float wear = 0.55f;
        /// <summary>The shape a column holds its cloud in, blended between CloudLayer.Heaped and
        /// CloudLayer.Sheet (see CloudProfile.Between).</summary>
        public CloudProfile profile = CloudLayer.Heaped;
        public float opacityPerMeter = 0.07f;
        public float shadePerMeter = 0.03f;
        public float reachMeters = 700f;
        public float fadeMeters = 30000f;
        /// <summary>1 in clear air, less in fog.</summary>
        public float visibility = 1f;
        public float cirrusHeightMeters = 9000f;
        public float cirrusTileMeters = 60000f;
    }

    /// <summary>
    /// Works out the cloud layer's settings for the weather, and the column statistics its
    /// shape noise is drawn against.
    /// </summary>
    public static class CloudLayer
    {
        /// <summary>
        /// The width one shape-noise block covers; Strengths maps heights into its cells by it.
        /// </summary>
        public const float ShapeTileMeters = 5200f;
        public const float DetailTileMeters = 320f;
        public const float CoverTileMeters = 23000f;
        public const float PlanetRadiusMeters = 6371000f;
        /// <summary>The high layer's height, and its tile's width.</summary>
        public const float CirrusHeightMeters = 9000f;
        public const float CirrusTileMeters = 60000f;
        public const float CirrusSpeedMps = 22f;

        /// <summary>
        /// The layer's settings for a weather: cover, overcast, rain and fog each clamped to 0..1,
        /// the steps to 0..96; cirrusDay scales the high cirrus (see CirrusOfDay).
        /// </summary>
        public static CloudLayerSettings For(float cover, float overcast, float rain, float fog, int steps, float cirrusDay = 1f)
        {
            cover = Clamp01(cover);
            overcast = Clamp01(overcast);
            rain = Clamp01(rain);
            fog = Clamp01(fog);
            return new CloudLayerSettings
            {
                drawn = steps > 0,
                steps = Math.Max(0, Math.Min(96, steps)),
                share = Mix(cover * 0.76f, 1f, overcast),
                solid = Mix(0.2f * overcast, 0.35f, rain),
                flatten = overcast,
                profile = CloudProfile.Between(Heaped, Sheet, overcast),
                ramp = Mix(0.18f, 0.3f, overcast),
                wear = Mix(0.7f, 0.3f, overcast),
                variation = Mix(0.35f, 0.3f, overcast),
                baseMeters = Mix(1300f, 850f, rain),
                shadePerMeter = Mix(0.03f, 0.045f, rain),
                fadeMeters = Mix(Mix(30000f, 16000f, overcast), 8000f, rain),
                visibility = 1f - fog,
                cirrus = rain > 0.01f ? 0f : 0.5f * Clamp01(1f - 1.6f * overcast) * Clamp01(1f - 2f * fog) * Clamp01(cirrusDay),
            };
        }

        /// <summary>
        /// How much cirrus a day lays over the sky - none, half or full - picked from the day of
        /// year rather than a random source, so the same calendar day always looks the same.
        /// </summary>
        public static float CirrusOfDay(int dayOfYear)
        {
            // The same day of year always maps to the same one of three levels.
            switch (DayHash(dayOfYear) % 3)
            {
                case 0: return 0f;
                case 1: return 0.5f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Which way the day's cirrus lies, between 65 and 115 degrees, from the same hash of the day.
        /// </summary>
        public static float CirrusBearing(int dayOfYear)
        {
            // Sixteen bits of the hash give a share 0..1, centred at 90 degrees with a swing of
            // ±25.
            return 90f + 50f * ((DayHash(dayOfYear) >> 8 & 0xffff) / 65535f - 0.5f);
        }

        /// <summary>
        /// An integer hash of the day of year, shared by everything picked from the day.
        /// </summary>
        private static uint DayHash(int dayOfYear)
        {
            // Integer products wrap rather than throw; the shifts are done on the unsigned value
            // so they bring in zeros.
            int h = (dayOfYear * unchecked((int)0x9E3779B1) ^ (int)((uint)(dayOfYear * unchecked((int)0x9E3779B1)) >> 15)) * unchecked((int)0x85EBCA77);
            return (uint)(h ^ (int)((uint)h >> 13));
        }

        /// <summary>
        /// Each column's strength: the strongest shape value over the layer's height, weighted by
        /// the profile, with the cells blended between heights. Returned sorted, weakest first.
        /// </summary>
        public static float[] Strengths(byte[] shape, int size, float baseMeters, float thicknessMeters, CloudProfile profile)
        {
            if (shape == null || size < 2 || shape.Length != size * size * size)
                throw new ArgumentException($"A block of {size} cells a side is wanted.", nameof(shape));
            // Heights in cells of the block. With base 1300, thickness 1500 and 64 cells: u1 = 16,
            // u2 = 34.46, so 37 samples.
            float u1 = baseMeters / ShapeTileMeters * size;
            float u2 = (baseMeters + thicknessMeters) / ShapeTileMeters * size;
            // About two samples per cell crossed, and never fewer than 2.
            int samples = Math.Max(2, (int)Math.Ceiling((u2 - u1) * 2f));
            var weight = new float[samples + 1];
            var lower = new int[samples + 1];
            var upper = new int[samples + 1];
            var amount = new float[samples + 1];
            for (int i = 0; i <= samples; i++)
            {
                float share = (float)i / samples;
                weight[i] = profile.At(share);
                // The half cell puts each value at its cell's centre, so amount blends between
                // neighbouring centres.
                float u = u1 + (u2 - u1) * share - 0.5f;
                int low = (int)Math.Floor(u);
                amount[i] = u - low;
                // Wrapped into 0..size-1 even for negative cells, so the noise block tiles
                // vertically.
                lower[i] = ((low % size) + size) % size;
                upper[i] = (lower[i] + 1) % size;
            }
            var column = new float[size * size];
            for (int z = 0; z < size; z++)
                for (int x = 0; x < size; x++)
                {
                    float strength = 0f;
                    for (int i = 0; i <= samples; i++)
                    {
                        // Heights where the profile is zero cannot raise the maximum, so they are
                        // skipped.
                        if (weight[i] <= 0f) continue;
                        float below = shape[x + size * (lower[i] + size * z)];
                        float above = shape[x + size * (upper[i] + size * z)];
                        float exposed = below + (above - below) * amount[i];
                        strength = Math.Max(strength, exposed / 255f * weight[i]);
                    }
                    column[x + size * z] = strength;
                }
            // Sorted so Threshold can read a share of columns as a rank.
            Array.Sort(column);
            return column;
        }

        /// <summary>The strength a column needs to carry cloud, so that the given share of the
        /// sorted columns lies above it, lowered by solid times ramp.</summary>
        public static float Threshold(float[] strengths, float share, float solid, float ramp)
        {
            if (strengths == null || strengths.Length == 0) throw new ArgumentException("No columns.", nameof(strengths));
            // Share 0.7 over 101 columns gives rank 30, so 70 columns lie above the value. Share 0
            // takes the strongest, share 1 the weakest.
            float rank = (1f - Clamp01(share)) * (strengths.Length - 1);
            int lower = (int)Math.Floor(rank);
            // Capped so a rank on the last column reads it twice rather than past the end.
            int upper = Math.Min(strengths.Length - 1, lower + 1);
            float value = strengths[lower] + (strengths[upper] - strengths[lower]) * (rank - lower);
            // A negative solid does not raise the threshold.
            return value - Math.Max(0f, solid) * ramp;
        }

        /// <summary>
        /// How far up a column, as a share of the layer's height, the cloud can reach for a
        /// threshold: the profile's top while the threshold lies within the variation, lower as it
        /// rises, but never below the profile's rise.
        /// </summary>
        public static float Highest(CloudProfile profile, float threshold, float variation, float coverMean)
        {
            // The room variation allows either way about the cover mean; a threshold past it
            // starts to lower the top.
            float drop = threshold - Math.Abs(variation) * Math.Max(coverMean, 1f - coverMean);
            if (drop <= 0f) return profile.Top;
            // A drop of 1 or more takes the top down to Hold, but never below Rise.
            return Math.Max(profile.Rise, profile.Top - Math.Min(1f, drop) * (profile.Top - profile.Hold));
        }

        private static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        private static float Mix(float from, float to, float share) => from + (to - from) * share;

        /// <summary>Fair weather's shape: heaps from the ground up, full from a fifth up.</summary>
        public static readonly CloudProfile Heaped = new CloudProfile(0.08f, 0.2f, 1f);

        /// <summary>Overcast's shape: a deck, full from a third up and ending below the layer's top.</summary>
        public static readonly CloudProfile Sheet = new CloudProfile(0.1f, 0.34f, 0.62f);
    }

    /// <summary>
    /// Draws the cloud layer into a picture per camera before it renders, handed to the shaders
    /// as globals, and the sun's cloud shadow cookie.
    /// </summary>
    public sealed class CloudLayerPictures : IDisposable
    {
        /// <summary>The shadow cookie's width on the ground, in metres.</summary>
        public const float ShadeSizeMeters = 5000f;

        /// <summary>
        /// 5000 m over 512 pixels makes each pixel about 9.77 m on the ground.
        /// </summary>
        private const int ShadePixels = 512;          // the shadow cookie's pixels a side
        private const float ShadeAheadMeters = 400f;  // how far ahead of the camera the shadow is centred

        private readonly Material _view, _shadow;
        private readonly CommandBuffer _commands = new CommandBuffer { name = "Cloud layer" };
        private readonly Dictionary<Camera, RenderTexture> _views = new Dictionary<Camera, RenderTexture>();
        private readonly List<Camera> _gone = new List<Camera>();
        private RenderTexture _shade;
        private bool _on;

        /// <summary>
        /// The share of a camera's pixel size the pictures are drawn at, clamped to 0.25..1.
        /// </summary>
        public static float Resolution { get; set; } = 0.5f;

        public CloudLayerPictures()
        {
            var viewShader = Resources.Load<Shader>("LannoRex/CloudBuffer");
            var shadowShader = Resources.Load<Shader>("LannoRex/CloudShadows");
            // A shader that is missing or unsupported leaves its pictures undrawn.
            if (viewShader != null && viewShader.isSupported)
                _view = new Material(viewShader) { name = "Cloud Buffer" };
            if (shadowShader != null && shadowShader.isSupported)
                _shadow = new Material(shadowShader) { name = "Cloud Shadows" };
            RenderPipelineManager.beginCameraRendering += DrawView;
        }

        /// <summary>Whether the cameras' pictures can be drawn at all.</summary>
        public bool CanDrawViews => _view != null;

        /// <summary>Whether the shadow cookie can be drawn at all.</summary>
        public bool CanDrawShade => _shadow != null;

        /// <summary>Whether the cameras' pictures are drawn; off tells the shaders there is none.</summary>
        public bool On
        {
            get => _on;
            set
            {
                _on = value;
                // Cleared at once so no shader keeps reading a picture from before.
                if (!value) Shader.SetGlobalFloat(s_buffered, 0f);
            }
        }

        /// <summary>The sun's cloud shadow cookie, once drawn.</summary>
        public RenderTexture Shade => _shade;

        /// <summary>How many camera pictures have been drawn.</summary>
        public int ViewsDrawn { get; private set; }

        /// <summary>
        /// One camera's picture of the cloud layer, drawn with its own perspective and handed to
        /// the shaders on globals.
        /// </summary>
        private void DrawView(ScriptableRenderContext context, Camera camera)
        {
            // Every camera that is skipped clears the flag, so it never samples another camera's
            // picture.
            if (!_on || _view == null || camera == null
                || camera.clearFlags != CameraClearFlags.Skybox
                // Only game and scene views draw the clouds.
                || (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView))
            {
                Shader.SetGlobalFloat(s_buffered, 0f);
                return;
            }

            float scale = Mathf.Clamp(Resolution, 0.25f, 1f);
            int width = Mathf.Max(16, Mathf.RoundToInt(camera.pixelWidth * scale));
            int height = Mathf.Max(16, Mathf.RoundToInt(camera.pixelHeight * scale));
            RenderTexture view = PictureFor(camera, width, height);

            Matrix4x4 projection = camera.projectionMatrix, toWorld = camera.worldToCameraMatrix;
            Matrix4x4 toEye = toWorld.inverse;
            // The eye's position in the world.
            Vector4 eye = toEye.GetColumn(3);
            // The size of a picture's pixel at unit distance.
            eye.w = 2f / (Mathf.Abs(projection.m11) * height);
            _view.SetVector(s_eye, eye);
            _view.SetVector(s_lowerLeft, Corner(projection, toEye, -1f, -1f));
            _view.SetVector(s_lowerRight, Corner(projection, toEye, 1f, -1f));
            _view.SetVector(s_upperLeft, Corner(projection, toEye, -1f, 1f));
            _view.SetVector(s_upperRight, Corner(projection, toEye, 1f, 1f));

            // Marched first into a temporary picture, then resolved into the camera's own.
            RenderTexture marched = RenderTexture.GetTemporary(view.descriptor);
            marched.wrapMode = TextureWrapMode.Clamp;
            marched.filterMode = FilterMode.Bilinear;
            _view.SetTexture(s_marched, marched);
            _view.SetVector(s_marchedPixel, new Vector4(1f / width, 1f / height, 0f, 0f));

            _commands.Clear();
            _commands.SetRenderTarget(marched);
            _commands.DrawProcedural(Matrix4x4.identity, _view, 0,
                MeshTopology.Triangles, 3);
            _commands.SetRenderTarget(view);
            _commands.DrawProcedural(Matrix4x4.identity, _view, 1,
                MeshTopology.Triangles, 3);
            Graphics.ExecuteCommandBuffer(_commands);
            // Executed at once, so releasing here comes after the draws that use it.
            RenderTexture.ReleaseTemporary(marched);

            ViewsDrawn++;
            Shader.SetGlobalTexture(s_buffer, view);
            // Lets shaders map a world position into the picture.
            Shader.SetGlobalMatrix(s_bufferMatrix, projection * toWorld);
            Shader.SetGlobalVector(s_bufferSize, new Vector4(width, height, 1f / width, 1f / height));
            Shader.SetGlobalFloat(s_buffered, 1f);
        }

        /// <summary>
        /// The view ray through a corner of the picture, in world space.
        /// </summary>
        private static Vector4 Corner(Matrix4x4 projection, Matrix4x4 toWorld, float x, float y)
        {
            // Inverts the projection's x and y at view depth -1; m02 and m12 carry any off-centre
            // frustum.
            var frustum = new Vector3((x + projection.m02) / projection.m00,
                (y + projection.m12) / projection.m11, -1f);
            return toWorld.MultiplyVector(frustum);
        }

        /// <summary>
        /// The picture a camera is drawn into, kept between frames and recreated when its size
        /// changes.
        /// </summary>
        private RenderTexture PictureFor(Camera camera, int width, int height)
        {
            if (_views.TryGetValue(camera, out RenderTexture existing) && existing != null
                && existing.width == width && existing.height == height)
                return existing;
            // Called also when the camera has no picture yet; Release returns early on null.
            Release(existing);
            ForgetCamerasThatAreGone();
            existing = new RenderTexture(width, height, 0, GraphicsFormat.R16G16B16A16_SFloat)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                name = $"Clouds ({camera.name})",
            };
            _views[camera] = existing;
            existing.Create();
            return existing;
        }

        /// <summary>
        /// Releases the pictures of cameras that have been destroyed.
        /// </summary>
        private void ForgetCamerasThatAreGone()
        {
            _gone.Clear();
            foreach (KeyValuePair<Camera, RenderTexture> picture in _views)
                if (picture.Key == null) _gone.Add(picture.Key);
            foreach (Camera camera in _gone)
            {
                Release(_views[camera]);
                _views.Remove(camera);
            }
        }

        /// <summary>
        /// Draws the cloud shadow into the sun's cookie, centred a little ahead of where the
        /// camera looks.
        /// </summary>
        public void DrawShade(Light sun, UniversalAdditionalLightData sunData,
            Vector3 around, Vector3 ahead, float darkest)
        {
            if (_shadow == null || sun == null || sunData == null) return;
            // Made once at a fixed size and kept until Dispose.
            if (_shade == null)
            {
                _shade = new RenderTexture(ShadePixels, ShadePixels, 0, GraphicsFormat.R8_UNorm)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    useMipMap = false,
                    name = "Cloud Shadows",
                };
                _shade.Create();
            }

            Transform transform = sun.transform;
            Vector3 inFront = Vector3.ProjectOnPlane(ahead, Vector3.up);
            // With no horizontal direction ahead, the shadow is centred on the camera.
            Vector3 middle = around + (inFront.sqrMagnitude > 1e-6f ? inFront.normalized * ShadeAheadMeters : Vector3.zero);
            // Snapped to whole pixels of the cookie in the sun's frame, so the shadow does not
            // crawl as the camera moves.
            Vector3 centre = transform.InverseTransformPoint(middle);
            const float cell = ShadeSizeMeters / ShadePixels;
            // x and y in the sun's frame are the cookie's plane; rounding to a whole cell moves
            // the shadow one texel at a time.
            var offset = new Vector2(Mathf.Round(centre.x / cell) * cell, Mathf.Round(centre.y / cell) * cell);

            Vector3 sunDirection = -transform.forward;
            _shadow.SetVector(s_shadeMiddle, (Vector4)transform.TransformPoint(new Vector3(offset.x, offset.y, 0f)));
            _shadow.SetVector(s_shadeAcross, (Vector4)(transform.right * ShadeSizeMeters));
            _shadow.SetVector(s_shadeUp, (Vector4)(transform.up * ShadeSizeMeters));
            // The w channel takes how dark the shadow may go, clamped to 0..1.
            _shadow.SetVector(s_shadeSun, new Vector4(sunDirection.x, sunDirection.y, sunDirection.z,
                Mathf.Clamp01(darkest)));

            _commands.Clear();
            _commands.SetRenderTarget(_shade);
            _commands.DrawProcedural(Matrix4x4.identity, _shadow, 0, MeshTopology.Triangles, 3);
            Graphics.ExecuteCommandBuffer(_commands);

            sun.cookie = _shade;
            sunData.lightCookieSize = new Vector2(ShadeSizeMeters, ShadeSizeMeters);
            // The light's offset matches the snapped centre handed to the shader, so the two line
            // up.
            sunData.lightCookieOffset = offset;
        }

        public void Dispose()
        {
            // Unhooked first so no camera draws with the materials being destroyed.
            RenderPipelineManager.beginCameraRendering -= DrawView;
            On = false;
            foreach (KeyValuePair<Camera, RenderTexture> picture in _views) Release(picture.Value);
            _views.Clear();
            Release(_shade);
            _shade = null;
            Destroy(_view);
            Destroy(_shadow);
            _commands.Dispose();
        }

        private static void Release(RenderTexture picture)
        {
            if (picture == null) return;
            picture.Release();
            Destroy(picture);
        }

        private static void Destroy(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Destroy is deferred and only allowed in play mode; in the editor the object must go
            // at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(thing);
            else UnityEngine.Object.DestroyImmediate(thing);
        }

        private static readonly int s_buffer = Shader.PropertyToID("_LannoRexCloudBuffer");
        private static readonly int s_bufferMatrix = Shader.PropertyToID("_LannoRexCloudBufferMatrix");
        private static readonly int s_bufferSize = Shader.PropertyToID("_LannoRexCloudBufferSize");
        private static readonly int s_buffered = Shader.PropertyToID("_LannoRexCloudBuffered");
        private static readonly int s_eye = Shader.PropertyToID("_CloudViewEye");
        private static readonly int s_lowerLeft = Shader.PropertyToID("_CloudViewLowerLeft");
        private static readonly int s_lowerRight = Shader.PropertyToID("_CloudViewLowerRight");
        private static readonly int s_upperLeft = Shader.PropertyToID("_CloudViewUpperLeft");
        private static readonly int s_upperRight = Shader.PropertyToID("_CloudViewUpperRight");
        private static readonly int s_marched = Shader.PropertyToID("_CloudMarched");
        private static readonly int s_marchedPixel = Shader.PropertyToID("_CloudMarchedPixel");
        private static readonly int s_shadeMiddle = Shader.PropertyToID("_CloudShadowMiddle");
        private static readonly int s_shadeAcross = Shader.PropertyToID("_CloudShadowAcross");
        private static readonly int s_shadeUp = Shader.PropertyToID("_CloudShadowUp");
        private static readonly int s_shadeSun = Shader.PropertyToID("_CloudShadowSun");
    }
}
