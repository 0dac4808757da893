using System;
using System.Collections.Generic;
using System.Reflection;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// The realistic water ("Realistic Water" graphics), driven through reflection because the water system is
    /// a separate package: its types and fields are looked up by name at run time, so a different version -
    /// renamed fields, moved namespaces - cannot break the build, only go quiet.
    ///
    /// <para>When the setting and the hardware allow it, the holding's own water meshes and their mirrors are
    /// disabled and the water system is drawn in their place: each pond gets a local zone over its own mesh,
    /// and the system's surface stands at the sea's height, or buried below the terrain where there is no sea.
    /// The choice is checked every half second, and the ocean's wind follows the hole's.</para>
    ///
    /// State belongs to <b>exactly one holding</b>: when the app switches holdings, the last holding's zones
    /// are destroyed and the new one's built.
    /// </summary>
    public sealed class RealisticWater : MonoBehaviour
    {
        /// <summary>How far below the terrain's base the water system's surface lies when the holding has no
        /// sea, so it never rises through the holding's own layout.</summary>
        private const float BuriedOcean = 40f;

        /// <summary>How soon a switch or a wind change is noticed. Half a second is more than enough for both.</summary>
        private const float CheckEvery = 0.5f;

        /// <summary>The water system's transparency for a pond.</summary>
        private const float PondClarity = 2.5f;

        /// <summary>How much the sun glints off the surface.</summary>
        private const float SunGlint = 0.35f;

        /// <summary>The colour the water takes on with depth, for a pond and for the sea.</summary>
        private static readonly Color PondDepth = new Color(0.05f, 0.1f, 0.07f);
        /// <summary>
        /// Used for a holding with a sea, both on the system's surface and as the contrast the pond
        /// zones override.
        /// </summary>
        private static readonly Color OceanDepth = new Color(0.02745098f, 0.25490198f, 0.3137255f);

        private static readonly int s_skyZenith = Shader.PropertyToID("_LannoRexSkyZenith");
        private static readonly int s_skyHorizon = Shader.PropertyToID("_LannoRexSkyHorizon");
        private static readonly int s_skyCloud = Shader.PropertyToID("_LannoRexSkyCloud");


        /// <summary>
        /// Resolved once, when the class is first touched; an assembly loaded after that is not
        /// seen, and any null leaves Installed false for the session.
        /// </summary>
        private static readonly Type s_system = Find("KWS.WaterSystem");
        private static readonly Type s_ocean = Find("KWS.KWS_Ocean");
        private static readonly Type s_zone = Find("KWS.KWS_LocalWaterZone");

        /// <summary>Whether every type this depends on is there.</summary>
        public static bool Installed => s_system != null && s_ocean != null && s_zone != null;

        /// <summary>Whether this device runs the system at all: compute shaders on Direct3D 11, Direct3D 12 or
        /// Vulkan.</summary>
        public static bool Supported(GraphicsDeviceType device, bool computeShaders) =>
            computeShaders && device is
                GraphicsDeviceType.Direct3D11 or GraphicsDeviceType.Direct3D12 or GraphicsDeviceType.Vulkan;

        /// <summary>Whether this machine runs it: the quality preset must ask for it and the hardware support
        /// it.</summary>
        public static bool Wanted(LannoRexSettings settings)
        {
            // With no settings yet, the High preset decides; realistic water still needs
            // installation and hardware support.
            GraphicsQuality quality = settings != null ? settings.graphicsQuality : GraphicsQuality.High;
            return Installed
                && GraphicsPresets.For(quality).RealisticWater
                && Supported(SystemInfo.graphicsDeviceType, SystemInfo.supportsComputeShaders);
        }

        /// <summary>The water's sky colour: a point on the gradient between the horizon and the zenith, with the
        /// cloud colour washed over it by its coverage.</summary>
        public static Color FallbackSky(Color zenith, Color horizon, Color cloud)
        {
            // The gradient point is fixed: 0.1 to the power 0.55 is about 0.28 of the way from
            // horizon to zenith.
            Color color = Color.Lerp(horizon, zenith, Mathf.Pow(0.1f, 0.55f));
            // Cloud alpha is the coverage: full cover (alpha 1) washes in about 87% of the cloud
            // colour, none leaves the sky gradient as is.
            color = Color.Lerp(color, cloud, Mathf.Clamp01(cloud.a * 0.865f));
            color.a = 1f;
            return color;
        }

        /// <summary>The ocean's wind speed for the hole's wind: a light breeze when calm, growing with the wind
        /// and capped.</summary>
        public static float WaterWind(float holeWindMetersPerSecond)
        {
            float wind = Mathf.Max(0f, holeWindMetersPerSecond);
            // Calm gives 0.6; 5 m/s gives 0.6 + 2.25 = 2.85; from about 5.8 m/s up it stays at
            // 3.2. Negative input counts as calm.
            return Mathf.Clamp(0.6f + 0.45f * wind, 0.6f, 3.2f);
        }

        /// <summary>Dress a holding's water once its terrain exists, and again whenever the app switches to
        /// another. A holding without water releases the last holding's.</summary>
        public static void Dress(BuiltHole built)
        {
            // Only in play mode, since it creates scene objects and components by type name.
            if (!Application.isPlaying || !Installed) return;
            if (built == null || built.Root == null || built.Terrain == null) return;

            var ponds  = new List<MeshFilter>();
            Renderer sea = null;
            foreach (Transform child in built.Root.transform)
            {
                // Only direct children of the root named exactly "Water" or "Sea" are found; a
                // water mesh with no shared mesh is left as the game drew it. With several "Sea"
                // children the last one wins.
                if (child.name == "Water" && child.TryGetComponent(out MeshFilter mesh) && mesh.sharedMesh != null)
                    ponds.Add(mesh);
                else if (child.name == "Sea")
                    sea = child.GetComponent<Renderer>();
            }

            // Nothing to dress: leave the holding as the game drew it and release last holding's water system,
            // if any.
            if (ponds.Count == 0 && sea == null)
            {
                // The component itself is kept, so its water system is reused by the next holding
                // that has water.
                if (s_scene != null) s_scene.Clear();
                return;
            }

            if (s_scene == null)
                s_scene = new GameObject("Realistic Water").AddComponent<RealisticWater>();

            s_scene.Take(built, ponds, sea);
        }

        private static RealisticWater s_scene;

        private readonly List<Pond> _ponds = new List<Pond>();
        private Renderer _sea;

        private Transform _water;

        private Component _system;  // KWS.WaterSystem
        private Component _oceanComponent; // KWS.KWS_Ocean

        private LannoRexApp _app;
        private bool _on;
        private float _nextCheck;

        /// <summary>Take the holding's water: a local zone over each pond's own mesh, and the surface at the
        /// sea's height or buried below the terrain.</summary>
        private void Take(BuiltHole built, List<MeshFilter> ponds, Renderer sea)
        {
            // Clearing first destroys the previous holding's pond zones, so they never pile up
            // across switches.
            Clear();

            // If setup fails the ponds are not collected, so the holding keeps drawing its own
            // water.
            if (!EnsureWater()) return;

            bool onTheSea = sea != null;

            // Where the surface belongs: the holding's own sea when it has one, otherwise below the terrain's
            // base.
            float height = onTheSea ? sea.transform.position.y : built.Terrain.transform.position.y - BuriedOcean;
            _water.position = new Vector3(0f, height, 0f);

            // Whether the body reads as a sea or as a pond.
            Set(_system, "Transparent", onTheSea ? 10f : PondClarity);
            Set(_system, "TurbidityColor", onTheSea ? OceanDepth : PondDepth);

            foreach (var filter in ponds)
            {
                var zones = new GameObject("Realistic Pond");
                zones.transform.SetParent(built.Root.transform, false);
                // Zones start inactive; Check turns them on only when the realistic water is
                // wanted.
                zones.SetActive(false);

                // A zone over the pond's own mesh. Next to a sea, a second zone around the pond gives it a
                // pond's colour rather than the sea's.
                var coloured = new GameObject("Surface");
                coloured.transform.SetParent(zones.transform, false);
                coloured.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
                var colours = coloured.AddComponent(s_zone);
                Set(colours, "OverrideColorSettings", false);
                Set(colours, "OverrideMesh", true);
                Set(colours, "CustomMesh", filter.sharedMesh);

                if (onTheSea)
                {
                    Bounds bounds = filter.sharedMesh.bounds;
                    var fill = new GameObject("Colour");
                    fill.transform.SetParent(zones.transform, false);
                    fill.transform.position = filter.transform.TransformPoint(bounds.center);
                    // Six metres wider than the pond's mesh on each horizontal axis and six metres
                    // tall, so the colour zone fully contains the pond.
                    fill.transform.localScale = new Vector3(bounds.size.x + 6f, 6f, bounds.size.z + 6f);
                    var hull = fill.AddComponent(s_zone);
                    Set(hull, "OverrideColorSettings", true);
                    Set(hull, "Transparent", PondClarity);
                    Set(hull, "TurbidityColor", PondDepth);
                }

                _ponds.Add(new Pond
                {
                    Surface = filter.GetComponent<Renderer>(),
                    Mirror  = filter.GetComponent<ReflectiveWater>(),
                    Zones   = zones
                });
            }

            _sea      = sea;

            // Set to the opposite of the current want so the Check below always sees a change and
            // applies the whole on/off state to the new holding.
            _on      = !Wanted(Settings());
            _nextCheck = 0f;
            Check();
        }

        private void Clear()
        {
            foreach (var pond in _ponds)
                if (pond.Zones != null) Destroy(pond.Zones);

            _ponds.Clear();
            _sea      = null;

            // Hidden, not destroyed: EnsureWater returns early while _water exists, so the system
            // is built only once.
            if (_water != null) _water.gameObject.SetActive(false);
        }

        /// <summary>Build the water system and its ocean once.</summary>
        private bool EnsureWater()
        {
            if (_water != null) return true;

            try
            {
                _water = new GameObject("KWS Water").transform;
                _water.SetParent(transform, false);
                _water.gameObject.SetActive(false);

                // AddComponent throws if a type is null; the catch below turns that into falling
                // back to the game's water.
                _system   = _water.gameObject.AddComponent(s_system);
                _oceanComponent = _water.gameObject.AddComponent(s_ocean);

                // The underwater effect, volumetric light and shore wetness are switched off.
                SetEnum(_system, "UnderwaterEffect", 1);
                SetEnum(_system, "VolumetricLighting", 1);
                SetEnum(_system, "WetEffect", 1);
                Set(_system, "ReflectedSunStrength", SunGlint);

                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[LannoRex:Water] The realistic water could not be set up, so the game's own is drawn: {exception.Message}");

                // A partly built object is destroyed so the next Take tries setup again from
                // scratch.
                if (_water != null) Destroy(_water.gameObject);
                _water = null;
                return false;
            }
        }

        private void Update()
        {
            if (Time.unscaledTime >= _nextCheck) Check();
        }

        private void Check()
        {
            // The next check is scheduled before the early return, so an idle holding is polled
            // every half second, not every frame.
            _nextCheck = Time.unscaledTime + CheckEvery;

            if (_water == null || (_ponds.Count == 0 && _sea == null)) return;

            bool want = Wanted(Settings());

            // Renderers and zones are only flipped on a change, so a holding's own water and the
            // system are never both drawn.
            if (want != _on)
            {
                _on = want;
                foreach (var pond in _ponds)
                {
                    if (pond.Surface != null) pond.Surface.enabled = !want;
                    if (pond.Mirror  != null) pond.Mirror.enabled  = !want;
                    if (pond.Zones   != null) pond.Zones.SetActive(want);
                }

                if (_sea != null) _sea.enabled = !want;

                _water.gameObject.SetActive(want);
            }

            if (!want) return;

            // The sky colour, taken from the shader globals the game's sky writes, once they are there (the
            // horizon's alpha is set). Before then the system keeps its own.
            Color horizon = Shader.GetGlobalColor(s_skyHorizon);
            // The sky override only starts once the game's sky has written a horizon colour with
            // alpha of at least 0.5.
            bool visible = horizon.a >= 0.5f;
            Set(_system, "OverrideSkyColor", visible);
            if (visible)
                Set(_system, "CustomSkyColor",
                    FallbackSky(Shader.GetGlobalColor(s_skyZenith), horizon,
                        Shader.GetGlobalColor(s_skyCloud)));

            if (want && _oceanComponent != null)
            {
                Vector3 wind = _app != null ? VectorConversions.ToUnity(_app.Wind) : Vector3.zero;
                // Only horizontal wind drives the ocean.
                wind.y = 0f;
                Set(_oceanComponent, "WindSpeed", WaterWind(wind.magnitude));
                // Below 0.1 m/s the direction is left as it was, since Atan2 of a near-zero vector
                // is meaningless.
                if (wind.sqrMagnitude > 0.01f)
                    Set(_oceanComponent, "WindRotation",
                        Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg);
            }
        }

        private LannoRexSettings Settings()
        {
            // The app is looked up lazily and cached once found; until then the settings are null.
            if (_app == null) _app = FindFirstObjectByType<LannoRexApp>();
            return _app != null ? _app.Settings : null;
        }

        private void OnDestroy()
        {
            // Lets the next Dress create a fresh instance after this one is destroyed.
            if (s_scene == this) s_scene = null;
        }

        /// <summary>A type by name from whichever assembly carries it, so a rename there falls back onto
        /// whatever the game was drawing instead of breaking the build.</summary>
        private static Type Find(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>Assign a public field, quietly skipping any that is missing or not of the expected shape.
        /// Reflection rather than references, so a different version of the water package still builds; the
        /// skip-quietly is what keeps it from breaking when one changes.</summary>
        private static void Set(Component component, string field, object value)
        {
            FieldInfo info = component != null ? component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public) : null;
            // IsInstanceOfType blocks a mismatched value, such as a float going to an int field,
            // so it never throws. A null value is never assigned.
            if (info != null && info.FieldType.IsInstanceOfType(value)) info.SetValue(component, value);
        }

        /// <summary>The same, for a member whose type is one of the water system's own enums - which a direct
        /// assignment could not name.</summary>
        private static void SetEnum(Component component, string field, int value)
        {
            FieldInfo info = component != null ? component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public) : null;
            if (info != null && info.FieldType.IsEnum) info.SetValue(component, Enum.ToObject(info.FieldType, value));
        }

        private struct Pond
        {
            public Renderer Surface;
            public ReflectiveWater Mirror;
            public GameObject Zones;
        }
    }
}
