// Stand-in for OccaSoftware Buto (OccaSoftware.Buto.Runtime): the volumetric fog volume component and render feature.
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace OccaSoftware.Buto.Runtime
{
    public enum VolumetricFogMode { Off, On }

    public sealed class VolumetricFogModeParameter : VolumeParameter<VolumetricFogMode>
    {
        public VolumetricFogModeParameter(VolumetricFogMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class ButoVolumetricFog : VolumeComponent
    {
        public VolumetricFogModeParameter mode = new VolumetricFogModeParameter(VolumetricFogMode.Off);
        public FloatParameter fogDensity = new FloatParameter(0f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maxDistanceVolumetric = new FloatParameter(0f);

        public override bool IsActive() => active && mode.value == VolumetricFogMode.On;
    }

    public sealed class ButoRenderFeature : ScriptableRendererFeature
    {
        /// <summary>
        /// Never enqueued, so no fog is drawn, unlike Buto.
        /// </summary>
        private ScriptableRenderPass renderFogPass = new ScriptableRenderPass();
    }
}
