// Stand-in for the Unity engine (UnityEngine): cameras with their projection math, frustum tests, render textures.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox, SolidColor, Depth }

    public sealed class Camera : Behaviour
    {
        private Matrix4x4? projection, culling;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.enabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public bool useOcclusionCulling { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        // View space looks down -z, as Unity's does.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projection.HasValue) return projection.Value;
                float f = 1f / Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad), n = nearClipPlane, r = farClipPlane;
                return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(r + n) / (r - n), m23 = -2f * r * n / (r - n), m32 = -1f };
            }
            set => projection = value;
        }

        public Matrix4x4 cullingMatrix { get => culling ?? projectionMatrix * worldToCameraMatrix; set => culling = value; }

        public void ResetCullingMatrix() => culling = null;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector4 clip = projectionMatrix * worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            float w = clip.w == 0f ? 1f : clip.w;
            return new Vector3((clip.x / w * .5f + .5f) * pixelWidth, (clip.y / w * .5f + .5f) * pixelHeight, clip.w);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Matrix4x4 inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = position.x / pixelWidth * 2f - 1f, y = position.y / pixelHeight * 2f - 1f;
            Vector3 near = inverse.MultiplyPoint(new Vector3(x, y, -1f)), far = inverse.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }

        /// <summary>
        /// Copies the position, the rotation and the settings listed below; Unity's CopyFrom also
        /// sets this camera's layer to match, while this stub leaves the layer unchanged.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            useOcclusionCulling = other.useOcclusionCulling;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            targetTexture = other.targetTexture;
            projection = other.projection;
            culling = other.culling;
        }

        /// <summary>
        /// Draws nothing; Unity's Camera.Render renders the camera's view into its target straight
        /// away.
        /// </summary>
        public void Render() { }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Plane[] planes = new Plane[6];
            CalculateFrustumPlanes(camera.cullingMatrix, planes);
            return planes;
        }

        // Planes from the rows of the clip matrix: left, right, bottom, top, near, far, normals pointing inside.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Vector4 w = worldToProjectionMatrix.GetRow(3);
            for (int i = 0; i < 6; i++)
            {
                Vector4 row = worldToProjectionMatrix.GetRow(i / 2);
                Vector4 p = i % 2 == 0 ? w + row : w - row;
                Vector3 normal = new Vector3(p.x, p.y, p.z);
                float length = normal.magnitude;
                planes[i] = new Plane(normal / length, p.w / length);
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, e = bounds.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(bounds.center) < -reach) return false;
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Only a flag is set here; Unity allocates the texture on the GPU.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing here; Unity clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
