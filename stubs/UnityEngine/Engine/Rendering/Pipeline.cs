// Part of the stand-in for the Unity engine: the render pipeline's settings objects (volumes, post effects, pipeline asset); they are only held.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }
    public class VolumeComponent : ScriptableObject { }
    public abstract class VolumeParameter<T> { }
    public class Volume : MonoBehaviour { }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : ScriptableObject { }
    public sealed class UniversalAdditionalLightData : MonoBehaviour { }
    public sealed class UniversalAdditionalCameraData : MonoBehaviour { }
    public abstract class ScriptableRendererFeature : ScriptableObject { }
    public sealed class DepthOfField : VolumeComponent { }
    public sealed class ColorAdjustments : VolumeComponent { }
    public sealed class WhiteBalance : VolumeComponent { }
    public sealed class SplitToning : VolumeComponent { }
}
