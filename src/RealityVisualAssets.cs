/*
 * Loads a staff model from two files beside the plugin and builds a shared, inactive template from
 * them. Each file is accepted only if its size is within a limit and its SHA-256 digest matches a
 * fixed value. Template loads lazily on first access; on failure it destroys anything partly
 * built, logs, and returns null, and the next access tries again. Create clones the template under
 * a mount at a requested length. Release destroys the template along with the mesh, texture and
 * material the clones share.
 */
using Mirror;
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    // Strict validation gate for the immutable local staff visual. Missing files return null;
    // no substitute model is created.
    internal static class RealityVisualAssets
    {
        static GameObject template;
        static Mesh mesh;
        static Texture2D texture;
        static Material material;

        internal static GameObject Template
        {
            get
            {
                if (template != null) return template;
                try { Load(); }
                catch (Exception x) { Release(); Plugin.Log?.LogError("Reality staff visual could not be loaded: " + x.Message); }
                return template;
            }
        }

        static byte[] VerifiedFile(string name, string digest, int maximum)
        {
            string path = Path.Combine(AssetLoader.Directory, "VisualAssets", name);
            var info = new FileInfo(path);
            // Empty files and files above the caller's byte limit are rejected before reading.
            if (!info.Exists || info.Length <= 0 || info.Length > maximum)
                throw new InvalidDataException("Missing or oversized approved asset: " + name);
            byte[] bytes = File.ReadAllBytes(path);
            using (var hash = SHA256.Create())
            {
                // The hash is formatted as lowercase hex without separators so it can be compared
                // with the expected digest string.
                string actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (actual != digest) throw new InvalidDataException("Approved staff asset differs from its import: " + name);
            }
            return bytes;
        }

        static void Load()
        {
            var data = StaffMeshData.Read(VerifiedFile("reality-staff.mesh",
                "db234aabce9f049fd4b1c4f5589cffb4ac0fce028db9cc089e72664009d6e103", 1024 * 1024));
            byte[] image = VerifiedFile("reality-staff.png",
                "52061f799f7d0512c9cd7ab248de8d905d7b5741a14cf729df7f09a124930b23", 2 * 1024 * 1024);
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Compatible URP Lit shader is unavailable; staff material was not substituted");
            // The 2x2 size is a placeholder, because LoadImage resizes the texture. Any image
            // other than 1024 by 1024 is refused.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "RealityStaff_ApprovedBaseColor" };
            if (!texture.LoadImage(image) || texture.width != 1024 || texture.height != 1024)
                throw new InvalidDataException("Invalid approved staff texture");
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
            // Builds mipmaps and releases the CPU copy of the pixels.
            texture.Apply(true, true);

            var vertices = new Vector3[data.Count];
            var normals = new Vector3[data.Count];
            var uvs = new Vector2[data.Count];
            var triangles = new int[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // Corners packs eight floats per vertex: position, then normal, then UV, so vertex
                // 2 reads indices 16 to 23. Each index points at its own vertex, so every three
                // consecutive vertices form one triangle and no vertex is shared.
                int base8 = i * 8;
                float[] v = data.Corners;
                vertices[i] = new Vector3(v[base8], v[base8 + 1], v[base8 + 2]);
                normals[i] = new Vector3(v[base8 + 3], v[base8 + 4], v[base8 + 5]);
                uvs[i] = new Vector2(v[base8 + 6], v[base8 + 7]);
                triangles[i] = i;
            }
            mesh = new Mesh { name = "RealityStaff_ApprovedTRELLISMesh" };
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles;
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU after upload.
            mesh.UploadMeshData(false);
            material = new Material(shader) { name = "RealityStaff_OriginalPBR" };
            material.SetTexture("_BaseMap", texture);
            material.SetColor("_BaseColor", new Color(data.Color[0], data.Color[1], data.Color[2], data.Color[3]));
            material.SetFloat("_Metallic", data.Metallic);
            // Smoothness is the inverse of roughness, so roughness 0.3 gives 0.7.
            material.SetFloat("_Smoothness", 1f - data.Roughness);
            // A value of 2 selects back-face culling.
            material.SetFloat("_Cull", 2f);

            template = new GameObject("RealityStaff_FinalVisual");
            // Kept inactive and across scene loads so it serves only as the clone source.
            template.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(template);
            var model = new GameObject("ApprovedTRELLISModel");
            model.transform.SetParent(template.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            Anchor("Grip", new Vector3(0, -0.25f, 0));
            Anchor("WandTip", new Vector3(0, 0.2502f * 2f, 0));
            Anchor("UniverseTrailOrigin", new Vector3(0, 0.425f, 0)).gameObject.AddComponent<UniverseTrail>();
        }
        static Transform Anchor(string name, Vector3 position)
        { var g = new GameObject(name); g.transform.SetParent(template.transform, false); g.transform.localPosition = position; return g.transform; }
        internal static GameObject Create(Transform mount, float lengthInMetres = 1f)
        {
            if (mount == null) throw new ArgumentNullException(nameof(mount));
            // Lengths must be finite and between 0.25 and 2; a length of 1 keeps the template's
            // unscaled size.
            if (float.IsNaN(lengthInMetres) || float.IsInfinity(lengthInMetres) || lengthInMetres < .25f || lengthInMetres > 2f)
                throw new ArgumentOutOfRangeException(nameof(lengthInMetres));
            var reference = Template;
            // A missing or invalid asset yields null rather than a substitute.
            if (reference == null) return null;
            var instance = UnityEngine.Object.Instantiate(reference, mount, false);
            instance.name = "RealityStaff_FinalVisual";
            instance.transform.localScale = Vector3.one * lengthInMetres;
            // Raises the clone so the Grip anchor, which sits 0.25 below the origin before
            // scaling, lands on the mount. For length 1.2 the scale is 1.2 and the offset is 0.3,
            // so Grip sits at 0.3 − 0.3 = 0.
            instance.transform.localPosition = new Vector3(0, .25f * lengthInMetres, 0);
            instance.transform.localRotation = Quaternion.identity;
            // Activated only after parenting and placement, because the template it copies is
            // inactive.
            instance.SetActive(true);
            return instance;
        }
        internal static void Release()
        {
            if (template != null) UnityEngine.Object.Destroy(template);
            if (material != null) UnityEngine.Object.Destroy(material);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            // The fields are nulled so the next Template access reloads from disk.
            template = null; material = null; mesh = null; texture = null;
        }
    }
}
