using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HeadPoper.Core.Rendering
{
    public sealed partial class RenderingService
    {
        /// <summary>True when the active URP asset lists a renderer at that index.</summary>
        private static bool HasRenderer(int index) =>
            GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset
            && index >= 0 && index < asset.rendererDataList.Length;
    }
}
