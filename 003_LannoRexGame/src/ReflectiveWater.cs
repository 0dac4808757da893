using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace LannoRex.Game
{
    /// <summary>
    /// Makes the 3D course's lakes and ponds mirror what is above them: each surface registers
    /// itself, and <see cref="PlanarWaterReflection"/> fills the water shader's reflection
    /// texture with a mirrored view of the scene from above the water's own level.
    /// </summary>
    [RequireComponent(typeof(Renderer))]
    public sealed class ReflectiveWater : MonoBehaviour
    {
        internal Renderer Surface { get; private set; }

        internal static readonly List<ReflectiveWater> Active = new List<ReflectiveWater>();

        void OnEnable()
        {
            Surface = GetComponent<Renderer>();
            // The mirror camera culls this layer out, so the water never reflects itself.
            gameObject.layer = PlanarWaterReflection.WaterLayer;
            // Every enabled surface joins the shared list that Nearest searches, and is removed
            // again when disabled.
            Active.Add(this);
            PlanarWaterReflection.Ensure();
        }

        void OnDisable() => Active.Remove(this);
    }

    /// <summary>
    /// Draws a mirrored view of the nearest visible water surface each frame, one depth ahead of
    /// the main camera, and hands it to the water shader.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PlanarWaterReflection : MonoBehaviour
    {
        /// <summary>
        /// Layer 4 is culled from the mirror camera, so tagging water with it keeps water out of
        /// the reflection.
        /// </summary>
        public const int WaterLayer = 4;

        /// <summary>How much of the screen's own size the mirrored image is drawn at. A lake's
        /// surface spans a few percent of the screen, so half is more than it needs.</summary>
        public static float Resolution { get; set; } = 0.5f;

        static readonly int s_texture = Shader.PropertyToID("_LannoRexReflection");
        static readonly int s_on = Shader.PropertyToID("_LannoRexReflectionOn");
        static readonly int s_height = Shader.PropertyToID("_LannoRexReflectionHeight");
        static readonly Plane[] s_frustum = new Plane[6];
        static PlanarWaterReflection s_instance;

        Camera _mirror;
        RenderTexture _target;
        public ReflectiveWater Mirrored { get; private set; }

        /// <summary>Adds a reflection to the water surfaces of the scene now open and of every
        /// scene loaded after it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            // Unsubscribing first keeps FindSceneWater from being attached twice.
            SceneManager.sceneLoaded -= FindSceneWater;
            SceneManager.sceneLoaded += FindSceneWater;
            FindSceneWater(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static void FindSceneWater(Scene scene, LoadSceneMode mode)
        {
            foreach (var renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var material = renderer.sharedMaterial;
                if (material == null || material.shader == null || material.shader.name != "LannoRex/Water" ||
                    renderer.GetComponent<ReflectiveWater>() != null) continue;
                // Flat top planes only: taller pieces such as side walls are not reflected.
                if (renderer.bounds.size.y > 0.3f) continue;
                renderer.gameObject.AddComponent<ReflectiveWater>();
            }
        }

        /// <summary>Creates the single reflection renderer the first time water turns up in play
        /// mode.</summary>
        internal static void Ensure()
        {
            // Outside play mode no renderer is created.
            if (s_instance != null || !Application.isPlaying) return;
            var owner = new GameObject("Water Reflections");
            s_instance = owner.AddComponent<PlanarWaterReflection>();
        }

        /// <summary>Renders the mirror once for the given camera: true when there was a mirror to
        /// draw.</summary>
        public static bool RenderFor(Camera source)
        {
            if (s_instance == null || source == null || !s_instance.Aim(source)) return false;
            // The camera is disabled so the request renders once, not again in the normal camera
            // loop.
            s_instance._mirror.enabled = false;
            RenderPipeline.SubmitRenderRequest(s_instance._mirror,
                new UniversalRenderPipeline.SingleCameraRequest { destination = s_instance._target });
            return true;
        }

        void OnDisable()
        {
            Shader.SetGlobalFloat(s_on, 0f);
            if (_mirror != null) _mirror.enabled = false;
        }

        void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
            Shader.SetGlobalFloat(s_on, 0f);
            if (_target != null)
            {
                _target.Release();
                Destroy(_target);
            }
            if (_mirror != null) Destroy(_mirror.gameObject);
        }

        void LateUpdate()
        {
            var source = Camera.main;
            var on = source != null && Aim(source);
            if (_mirror != null) _mirror.enabled = on;
        }

        // Builds and aims the mirror without rendering through it.
        bool Aim(Camera source)
        {
            Mirrored = Resolution > 0f ? Nearest(source) : null;
            if (Mirrored == null) { Shader.SetGlobalFloat(s_on, 0f); return false; }
            var level = Mirrored.Surface.bounds.center.y;
            // A camera at or under the water's level has nothing to reflect.
            if (source.transform.position.y < level + 0.05f) { Shader.SetGlobalFloat(s_on, 0f); return false; }
            EnsureMirror(source);
            var flip = Matrix4x4.identity;
            // This matrix reflects y about the water level: y' = 2·level − y. For example, level
            // 10 and y 12 give 8.
            flip.m11 = -1f;
            flip.m13 = 2f * level;
            // The x scale of −1 flips handedness back after the reflection, so triangle winding
            // and culling stay correct.
            var mirroredView = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)) * source.worldToCameraMatrix * flip;
            _mirror.transform.SetPositionAndRotation(flip.MultiplyPoint(source.transform.position),
                Quaternion.LookRotation(flip.MultiplyVector(source.transform.forward), Vector3.up));
            _mirror.worldToCameraMatrix = mirroredView;
            _mirror.fieldOfView = source.fieldOfView;
            _mirror.aspect = source.aspect;
            _mirror.nearClipPlane = source.nearClipPlane;
            _mirror.farClipPlane = source.farClipPlane;
            // Rendering one depth before the main camera means the texture is filled before the
            // water samples it.
            _mirror.depth = source.depth - 1f;
            _mirror.ResetProjectionMatrix();
            // An oblique near plane just above the water's level keeps what is under the water
            // out of the reflection.
            var p = mirroredView.MultiplyPoint(new Vector3(0f, level + 0.03f, 0f));
            var n = mirroredView.MultiplyVector(Vector3.up).normalized;
            _mirror.projectionMatrix = _mirror.CalculateObliqueMatrix(new Vector4(n.x, n.y, n.z, -Vector3.Dot(p, n)));
            Shader.SetGlobalTexture(s_texture, _target);
            Shader.SetGlobalFloat(s_height, level);
            Shader.SetGlobalFloat(s_on, 1f);
            return true;
        }

        static ReflectiveWater Nearest(Camera source)
        {
            GeometryUtility.CalculateFrustumPlanes(source, s_frustum);
            var position = source.transform.position;
            ReflectiveWater best = null;
            var bestSquared = float.MaxValue;
            foreach (var surface in ReflectiveWater.Active)
            {
                if (surface == null || surface.Surface == null || !surface.Surface.enabled) continue;
                if (!GeometryUtility.TestPlanesAABB(s_frustum, surface.Surface.bounds)) continue;
                var squared = surface.Surface.bounds.SqrDistance(position);
                if (squared >= bestSquared) continue;
                bestSquared = squared;
                best = surface;
            }
            return best;
        }

        void EnsureMirror(Camera source)
        {
            // Each side is at least 64 px, so a tiny or zero Resolution still gives a usable
            // texture.
            var width = Mathf.Max(64, Mathf.RoundToInt(source.pixelWidth * Resolution));
            var height = Mathf.Max(64, Mathf.RoundToInt(source.pixelHeight * Resolution));
            // The texture is rebuilt when the screen size changes, and the old one is released
            // before it is destroyed.
            if (_target == null || _target.width != width || _target.height != height)
            {
                if (_target != null)
                {
                    _target.Release();
                    Destroy(_target);
                }
                _target = new RenderTexture(width, height, 24, RenderTextureFormat.DefaultHDR)
                {
                    name = "Water Reflection",
                };
                _target.Create();
                if (_mirror != null) _mirror.targetTexture = _target;
            }
            if (_mirror != null) return;
            var go = new GameObject("Water Reflection Camera");
            go.transform.SetParent(transform, false);
            _mirror = go.AddComponent<Camera>();
            _mirror.enabled = false;
            _mirror.targetTexture = _target;
            _mirror.clearFlags = CameraClearFlags.Skybox;
            // The mirror leaves out the UI layer and the water itself.
            _mirror.cullingMask = source.cullingMask & ~(1 << 5) & ~(1 << WaterLayer);
            _mirror.allowMSAA = false;
            _mirror.allowHDR = true;
            // The reflection skips post-processing, shadows and the extra textures.
            var urp = _mirror.GetUniversalAdditionalCameraData();
            urp.renderPostProcessing = false;
            urp.renderShadows = false;
            urp.requiresColorTexture = false;
            urp.requiresDepthTexture = false;
            urp.antialiasing = AntialiasingMode.None;
        }
    }
}
