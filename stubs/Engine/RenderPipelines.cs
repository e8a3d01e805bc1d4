// Stand-in for the Unity engine (UnityEngine.Rendering, UnityEngine.Rendering.Universal): pipelines, volumes, URP camera data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public abstract class RenderPipeline
    {
        /// <summary>
        /// Any request type counts as supported once a pipeline asset is set, and the submit below
        /// renders nothing into the request's destination. Unity checks the request type and
        /// renders the camera into that destination.
        /// </summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => GraphicsSettings.currentRenderPipeline != null;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Neither event is ever raised in this stub, whereas Unity raises them around each
        /// camera's rendering.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract void CopyValueFrom(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void CopyValueFrom(VolumeParameter other) => value = ((VolumeParameter<T>)other).value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal IEnumerable<VolumeParameter> parameters =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.GetValue(this)).OfType<VolumeParameter>();

        public virtual bool IsActive() => active;

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters) parameter.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        internal static readonly List<Volume> Enabled = new List<Volume>();
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        private void OnEnable() => Enabled.Add(this);
        private void OnDisable() => Enabled.Remove(this);
    }

    public sealed class VolumeStack
    {
        internal readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();
        public T GetComponent<T>() where T : VolumeComponent => components.TryGetValue(typeof(T), out VolumeComponent c) ? (T)c : null;
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; set; } = new VolumeStack();

        // Global volumes on the mask's layers, lowest priority first, write their overridden values into the stack.
        public void Update(VolumeStack stack, Transform trigger, LayerMask layerMask)
        {
            // This stub does not reset the stack to defaults first, so it keeps values from
            // earlier updates. Any weight above zero copies values whole rather than blending by
            // weight, and local volumes are skipped. Unity does all three the other way.
            foreach (Volume volume in Volume.Enabled.Where(v => v != null && v.isGlobal && v.weight > 0f && v.sharedProfile != null && (layerMask.value & (1 << v.gameObject.layer)) != 0).OrderBy(v => v.priority))
                foreach (VolumeComponent source in volume.sharedProfile.components.Where(c => c != null && c.active))
                {
                    if (!stack.components.TryGetValue(source.GetType(), out VolumeComponent target))
                        stack.components[source.GetType()] = target = (VolumeComponent)ScriptableObject.CreateInstance(source.GetType());
                    using IEnumerator<VolumeParameter> into = target.parameters.GetEnumerator();
                    foreach (VolumeParameter parameter in source.parameters)
                        if (into.MoveNext() && parameter.overrideState) into.Current.CopyValueFrom(parameter);
                }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base }
    public enum VolumeFrameworkUpdateMode { EveryFrame, ViaScripting, UsePipelineSettings }

    public class ScriptableRenderPass { }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScriptableRenderer
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        private int m_RendererIndex = -1;
        internal VolumeFrameworkUpdateMode updateMode = VolumeFrameworkUpdateMode.UsePipelineSettings;

        public ScriptableRenderer scriptableRenderer { get; set; }
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public VolumeStack volumeStack { get; set; }
        public Transform volumeTrigger { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool requiresVolumeFrameworkUpdate => updateMode != VolumeFrameworkUpdateMode.ViaScripting;

        public void SetRenderer(int index) => m_RendererIndex = index;
    }

    public static class CameraExtensions
    {
        public static VolumeFrameworkUpdateMode GetVolumeFrameworkUpdateMode(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>()?.updateMode ?? VolumeFrameworkUpdateMode.UsePipelineSettings;

        public static void SetVolumeFrameworkUpdateMode(this Camera camera, VolumeFrameworkUpdateMode mode)
        {
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data != null) data.updateMode = mode;
        }

        public static void UpdateVolumeStack(this Camera camera, UniversalAdditionalCameraData cameraData) =>
            VolumeManager.instance.Update(cameraData.volumeStack ?? VolumeManager.instance.stack, cameraData.volumeTrigger != null ? cameraData.volumeTrigger : camera.transform, cameraData.volumeLayerMask);
    }
}
