// Part of the stand-in for the Unity engine: the render pipeline's settings objects (volumes and their post effects,
// camera and light extras, the pipeline asset). They are only held; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public VolumeParameter(T value = default) { this.value = value; }
        public bool overrideState { get; set; }
        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        internal override void AfterClone()
        {
            components = components.ConvertAll(c => Instantiate(c));
        }

        /// <summary>
        /// The overrides argument is ignored, and a second component of the same type is simply
        /// appended, while Unity throws when the profile already holds that type and uses overrides
        /// to set the override state of every parameter.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            component.name = typeof(T).Name;
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile _instance;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        // A copy of the shared profile, made on first use, as the engine does.
        public VolumeProfile profile
        {
            get => _instance ??= sharedProfile != null ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>();
            set => _instance = value;
        }

        public bool HasInstantiatedProfile() => _instance != null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public int mainLightShadowmapResolution { get; set; } = 2048;
    }

    public sealed class UniversalRenderPipeline
    {
        public struct SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public Vector2 lightCookieSize { get; set; } = Vector2.one;
        public Vector2 lightCookieOffset { get; set; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode { get; } = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> gaussianStart { get; } = new VolumeParameter<float>(10f);
        public VolumeParameter<float> gaussianEnd { get; } = new VolumeParameter<float>(30f);
        public VolumeParameter<float> gaussianMaxRadius { get; } = new VolumeParameter<float>(1f);
        public VolumeParameter<bool> highQualitySampling { get; } = new VolumeParameter<bool>();
        public VolumeParameter<float> focusDistance { get; } = new VolumeParameter<float>(10f);
        public VolumeParameter<float> focalLength { get; } = new VolumeParameter<float>(50f);
        public VolumeParameter<float> aperture { get; } = new VolumeParameter<float>(5.6f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> contrast { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> saturation { get; } = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter { get; } = new VolumeParameter<Color>(Color.white);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> tint { get; } = new VolumeParameter<float>();
    }

    public sealed class SplitToning : VolumeComponent
    {
        public VolumeParameter<Color> shadows { get; } = new VolumeParameter<Color>(Color.grey);
        public VolumeParameter<Color> highlights { get; } = new VolumeParameter<Color>(Color.grey);
        public VolumeParameter<float> balance { get; } = new VolumeParameter<float>();
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode { get; } = new VolumeParameter<TonemappingMode>();
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> threshold { get; } = new VolumeParameter<float>(0.9f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness { get; } = new VolumeParameter<float>(0.2f);
    }
}
