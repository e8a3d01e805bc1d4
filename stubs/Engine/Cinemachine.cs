// Stand-in for Cinemachine (Unity.Cinemachine): virtual cameras, brain, extensions, pan-tilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.Cinemachine
{
    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Quaternion OrientationCorrection;
    }

    public static class CinemachineCore
    {
        public enum Stage { Body, Finalize }
        public static readonly UnityEvent<CinemachineBrain> CameraUpdatedEvent = new UnityEvent<CinemachineBrain>();
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        internal static readonly List<CinemachineVirtualCameraBase> Enabled = new List<CinemachineVirtualCameraBase>();
        public bool PreviousStateIsValid { get; set; }

        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) => transform.SetPositionAndRotation(pos, rot);

        protected virtual void OnEnable() => Enabled.Add(this);
        protected virtual void OnDisable() => Enabled.Remove(this);
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public Transform Follow { get; set; }

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == Follow) transform.position += positionDelta;
        }
    }

    public abstract class CinemachineExtension : MonoBehaviour
    {
        /// <summary>
        /// Each extension is called once, with the Finalize stage only; Cinemachine calls this
        /// callback after every stage of the camera pipeline.
        /// </summary>
        internal void Apply(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime) =>
            PostPipelineStageCallback(vcam, CinemachineCore.Stage.Finalize, ref state, deltaTime);

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        public CinemachineVirtualCameraBase VirtualCamera => GetComponent<CinemachineVirtualCameraBase>();
    }

    public class CinemachinePanTilt : CinemachineComponentBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Quaternion GetReferenceFrame() => Quaternion.identity;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public Transform WorldUpOverride { get; set; }
        public Camera OutputCamera => GetComponent<Camera>();

        // Places the output camera at the most recently enabled virtual camera, after its extensions, then reports the update.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManualUpdate()
        {
            Camera output = OutputCamera;
            // Cinemachine instead picks the live camera by priority, uses the most recently
            // activated camera only to break ties, and can blend between cameras.
            CinemachineVirtualCameraBase live = CinemachineVirtualCameraBase.Enabled.Count > 0 ? CinemachineVirtualCameraBase.Enabled[CinemachineVirtualCameraBase.Enabled.Count - 1] : null;
            if (output != null && live != null)
            {
                CameraState state = new CameraState { RawPosition = live.transform.position, RawOrientation = live.transform.rotation, OrientationCorrection = Quaternion.identity };
                foreach (CinemachineExtension extension in live.GetComponents<CinemachineExtension>())
                    if (extension.enabled) extension.Apply(live, ref state, Time.deltaTime);
                output.transform.SetPositionAndRotation(state.RawPosition, state.RawOrientation * state.OrientationCorrection);
                live.PreviousStateIsValid = true;
            }
            CinemachineCore.CameraUpdatedEvent.Invoke(this);
        }
    }
}
