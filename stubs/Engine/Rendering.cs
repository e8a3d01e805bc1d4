// Stand-in for the Unity engine (UnityEngine): renderers, materials, shaders, property blocks, sprites.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public bool isSupported => true;

        /// <summary>
        /// An unknown name gives a new shader here, unlike Unity, whose Shader.Find returns null
        /// for a shader it cannot find; isSupported above is likewise always true here.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader) || shader == null)
                shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    // Property values are kept by Shader.PropertyToID.
    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<int, object> pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            foreach (KeyValuePair<string, string> pair in source.tags) tags[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// HasProperty tells only whether a value was set on this material. Unity asks the shader,
        /// so a property the shader has counts there even if never set. Unset getters here give 0
        /// or default rather than the shader's default.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (KeyValuePair<int, object> pair in source.values) values[pair.Key] = pair.Value;
            keywords.Clear();
            keywords.UnionWith(source.keywords);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public bool HasColor(int id) => values.TryGetValue(id, out object v) && v is Color;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
    }

    public abstract class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Visibility here reflects only enabled and active state; Unity's isVisible is true only
        /// when some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        // World bounds of the local bounds under the renderer's transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = localToWorldMatrix;
                Vector3 e = local.extents;
                Vector3 x = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), y = m.MultiplyVector(new Vector3(0f, e.y, 0f)), z = m.MultiplyVector(new Vector3(0f, 0f, e.z));
                Vector3 extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(m.MultiplyPoint3x4(local.center), extents * 2f);
            }
        }

        protected virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock held))
                foreach (KeyValuePair<int, object> pair in held.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, object> pair in properties.values) copy.values[pair.Key] = pair.Value;
            blocks[materialIndex] = copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh returns the shared mesh itself here; Unity's mesh getter makes and returns a
        /// per-object copy on first use.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : base.LocalBounds();
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }

        protected override Bounds LocalBounds() => localBounds;

        // With no skinning here the baked pose is the shared mesh itself.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i]; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = .1f;
        public void Clear() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable fields here; Unity's Screen.width and height are read-only and follow
        /// the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CompareFunction { LessEqual }
    public enum BlendMode { One, SrcAlpha, OneMinusSrcAlpha }
}
