// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline asset,
// the per-camera data and the post-processing volume components. Plain: values are kept, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum BloomDownscaleMode { Half = 0, Quarter = 1 }

    public abstract class ScriptableRendererData : ScriptableObject { }

    public class UniversalRendererData : ScriptableRendererData { }

    /// <summary>
    /// Unity's asset lists whatever renderer data has been assigned to it, but here the list is
    /// fixed at these two entries, whatever the project holds.
    /// </summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>The renderers the project's setup makes: the default one (0) and the viewmodel one (1).</summary>
        public ScriptableRendererData[] rendererDataList { get; } =
        {
            new UniversalRendererData { name = "HeadPoper_Renderer" },
            new UniversalRendererData { name = "HeadPoper_ViewmodelRenderer" },
        };
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        private readonly List<Camera> _cameraStack = new List<Camera>();

        public CameraRenderType renderType { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool dithering { get; set; }
        public bool stopNaN { get; set; }
        public List<Camera> cameraStack => renderType == CameraRenderType.Base ? _cameraStack : null;

        /// <summary>Index into the pipeline asset's renderer list; -1 is the asset's default.</summary>
        internal int RendererIndex { get; private set; } = -1;

        public void SetRenderer(int index) => RendererIndex = index;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class DownscaleParameter : VolumeParameter<BloomDownscaleMode>
    {
        public DownscaleParameter(BloomDownscaleMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public DownscaleParameter downscale = new DownscaleParameter(BloomDownscaleMode.Half);
        public MinFloatParameter dirtIntensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
