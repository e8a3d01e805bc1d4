// Stand-in for the game: the camera manager and the per-camera culling of managed objects.
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using YAPYAP.Utilities;
using YAPYAP.Utility;

namespace YAPYAP
{
    public class CameraManager : MonoBehaviour
    {
        [SerializeField] private Camera mainCamera;
        public Camera currentCamera;
        public CinemachineCamera cinemachineCam;
        public Behaviour decollider;

        public static CameraManager Instance { get; private set; }
        public Camera MainCamera => mainCamera != null ? mainCamera : Camera.main;

        private void Awake()
        {
            Instance = this;
            if (currentCamera == null) currentCamera = MainCamera;
        }
    }

    public class CullingManager : MonoBehaviour
    {
        [SerializeField] private CustomCulling lightCuller = new CustomCulling();
        [SerializeField] private CustomCulling roomCuller = new CustomCulling();
        [SerializeField] private CustomCulling genericCuller = new CustomCulling();
        private readonly List<CameraCullingContext> cameraCullingContexts = new List<CameraCullingContext>();

        public static CullingManager Instance { get; private set; }

        private void Awake() { Instance = this; }

        public void AddCamera(Camera camera)
        {
            if (camera == null || cameraCullingContexts.Exists(context => context.targetCamera == camera)) return;
            cameraCullingContexts.Add(new CameraCullingContext(camera, lightCuller, roomCuller, genericCuller));
        }

        public void RemoveCamera(Camera camera) { cameraCullingContexts.RemoveAll(context => context.targetCamera == camera); }
    }
}

namespace YAPYAP.Utilities
{
    public class CameraCullingContext
    {
        internal readonly Camera targetCamera;
        private readonly CustomCulling lightCuller;
        private readonly CustomCulling roomCuller;
        private readonly CustomCulling genericCuller;

        public CameraCullingContext(Camera camera, CustomCulling lights, CustomCulling rooms, CustomCulling generic)
        {
            targetCamera = camera;
            lightCuller = lights;
            roomCuller = rooms;
            genericCuller = generic;
        }
    }

    public class CustomCulling
    {
        [SerializeField] private float[] distanceBands = { 20f, 60f };

        public List<ManagedCullable> ManagedCullables { get; } = new List<ManagedCullable>();

        public int GetNumberOfDistanceBands() => distanceBands.Length;

        public void UpdateBoundingSpheres() { foreach (ManagedCullable cullable in ManagedCullables) if (cullable != null) cullable.UpdateBoundingSphere(); }
    }
}

namespace YAPYAP.Utility
{
    public class ManagedCullable
    {
        private readonly float baseRadius;
        private float radius;

        public ManagedCullable(Transform transform, float radius)
        {
            Transform = transform;
            baseRadius = radius;
            this.radius = radius;
        }

        public bool Enabled { get; set; } = true;
        public Transform Transform { get; }

        public float GetRadius() => radius;

        public void UpdateBoundingSphere()
        {
            if (Transform == null) return;
            Vector3 scale = Transform.lossyScale;
            radius = baseRadius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }

        public void SetCullingState(Camera camera, bool visible, int band, int bandCount)
        {
            if (Transform == null) return;
            foreach (Renderer renderer in Transform.GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
        }
    }
}
