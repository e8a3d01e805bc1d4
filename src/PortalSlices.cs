/*
 * Splits the visible meshes of bodies that touch a portal into two display-only proxies, one on
 * each side of the portal plane. Update walks the contacts and picks the renderers that overlap
 * each portal. It builds a Slice for each new renderer, with an owned or shared source mesh, two
 * proxy GameObjects and reusable buffers. Clip then moves the vertices into world space and splits
 * every triangle into Front and Back meshes, and the Back proxy is placed at the peer portal.
 * Active links each renderer to its live slice and is shared by Update, ReleaseRoot, Clear and the
 * camera visibility scope. Renderers that go unused in a pass are released, which restores their
 * own rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    // Each eligible visible renderer is backed by two proxies clipped along the
    // portal plane. Proxies are presentation-only; colliders, authority and
    // physics remain on the normal GameObject.
    internal static class PortalSlices
    {
        /// <summary>
        /// Per-renderer slicing state. Source is either the filter's shared mesh or an owned baked
        /// copy (Baked true), and only the baked copy is destroyed on release. WasForced holds the
        /// renderer's earlier forceRenderingOff so that Release can put it back.
        /// </summary>
        private sealed class Slice
        {
            internal Renderer Original;
            internal bool WasForced;
            internal GameObject Front;
            internal GameObject Back;
            internal Mesh Source;
            internal Mesh FrontMesh;
            internal Mesh BackMesh;
            internal bool Baked;
            internal Rigidbody Body;
            internal Material[] ExitMaterials;
            internal Material[] MaterialSources;
            internal bool LocalPawn;
            internal ClipBuffers Buffers;
            internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Builds one side's mesh. Map is indexed by source vertex and holds that vertex's output
        /// index, so a vertex shared by several kept triangles is written once. Reset sets Map to
        /// -1, meaning not yet emitted.
        /// </summary>
        private sealed class Output
        {
            internal List<int>[] Indices;
            internal int[] Map;
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            internal readonly List<Color> Colors = new List<Color>();
            internal readonly List<Vector4> Tangents = new List<Vector4>();

            internal Output(int count, int submeshes)
            {
                Map = new int[count];
                Indices = new List<int>[submeshes];
                for (var i = 0; i < submeshes; i++) Indices[i] = new List<int>();
            }

            internal void Reset()
            {
                Points.Clear();
                Normals.Clear();
                UV.Clear();
                Colors.Clear();
                Tangents.Clear();
                foreach (var indices in Indices) indices.Clear();
                for (var i = 0; i < Map.Length; i++) Map[i] = -1;
            }

            internal int Add(PortalClipVertex v)
            {
                // Clip points that carry a negative SourceIndex are appended every time and never
                // shared. For example, uncut triangles (0,1,2) and (2,1,3) give four output
                // vertices, because the second triangle reuses Map[1] and Map[2].
                if (v.SourceIndex >= 0 && Map[v.SourceIndex] >= 0) return Map[v.SourceIndex];
                var index = Points.Count;
                Points.Add(v.P); Normals.Add(v.N); UV.Add(v.UV); Colors.Add(v.C); Tangents.Add(v.T);
                if (v.SourceIndex >= 0) Map[v.SourceIndex] = index;
                return index;
            }

            /// <summary>
            /// Rewrites the target from scratch. Triangles are set without per-submesh bounds, and
            /// bounds are computed once at the end. The submesh count follows the source, so the
            /// copied material slots still line up.
            /// </summary>
            internal void Apply(Mesh target)
            {
                target.Clear();
                target.SetVertices(Points); target.SetNormals(Normals); target.SetUVs(0, UV);
                target.SetColors(Colors); target.SetTangents(Tangents);
                target.subMeshCount = Indices.Length;
                for (var i = 0; i < Indices.Length; i++) target.SetTriangles(Indices[i], i, false);
                target.RecalculateBounds();
            }
        }

        /// <summary>
        /// Sized once from the source mesh. Clip later throws if the vertex or submesh count no
        /// longer matches these arrays. UV and colour channels are read only here, while positions,
        /// normals and tangents are reread on every clip.
        /// </summary>
        private sealed class ClipBuffers
        {
            internal readonly PortalClipVertex[] World;
            internal readonly float[] Distances;
            internal readonly int[][] Triangles;
            internal readonly Output Front;
            internal readonly Output Back;
            internal readonly List<Vector3> Points = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            internal readonly List<Color> Colors = new List<Color>();
            internal readonly List<Vector4> Tangents = new List<Vector4>();
            internal readonly PortalClipVertex[] Polygon = new PortalClipVertex[4];

            internal ClipBuffers(Mesh source)
            {
                var count = source.vertexCount;
                World = new PortalClipVertex[count]; Distances = new float[count];
                Front = new Output(count, source.subMeshCount);
                Back = new Output(count, source.subMeshCount);
                Triangles = new int[source.subMeshCount][];
                // Non-triangle submeshes get an empty index array, so they emit nothing but keep
                // their submesh slot and material index.
                for (var i = 0; i < Triangles.Length; i++)
                    Triangles[i] = source.GetTopology(i) == MeshTopology.Triangles
                        ? source.GetTriangles(i)
                        : Array.Empty<int>();
                source.GetUVs(0, UV);
                source.GetColors(Colors);
            }
        }

        /// <summary>
        /// Marker component that lets Overlaps skip the proxies themselves, so they are never
        /// sliced again.
        /// </summary>
        private sealed class SliceProxy : MonoBehaviour { }

        /// <summary>
        /// Live slices by renderer. A renderer enters on a successful Build and leaves through the
        /// sweep in Update, a failure, ReleaseRoot or Clear.
        /// </summary>
        private static readonly Dictionary<Renderer, Slice> Active = new Dictionary<Renderer, Slice>();
        /// <summary>
        /// Instance IDs of renderers whose build or clip failed. They are skipped until Clear
        /// empties the set.
        /// </summary>
        private static readonly HashSet<int> Unsupported = new HashSet<int>();
        /// <summary>
        /// Time of the last pass that was not throttled. Negative infinity makes the next Update
        /// run whatever the rate.
        /// </summary>
        private static float lastUpdate = float.NegativeInfinity;

        /// <summary>
        /// A pawn with a PawnMaterial yields only that material's renderer list, and yields nothing
        /// at all while it is not visible. Any other body yields the renderers found under it.
        /// </summary>
        internal static IEnumerable<Renderer> Renderers(Rigidbody body)
        {
            if (body == null) yield break;
            var pawn = body.GetComponentInParent<Pawn>();
            if (pawn != null)
            {
                var pawnView = pawn.GetComponentInChildren<PawnView>(true);
                var material = pawnView == null ? null : pawnView.PawnMaterial;
                if (material != null)
                {
                    // PawnMaterial has its own renderer illusion. Do not paint
                    // non-visible character pieces through portals.
                    if (!material.IsVisible) yield break;
                    foreach (var renderer in material.Renderers) if (renderer != null) yield return renderer;
                    yield break;
                }
            }
            foreach (var renderer in body.GetComponentsInChildren<Renderer>()) yield return renderer;
        }

        /// <summary>
        /// Tests the renderer's world-space box against the portal. The box's reach along each
        /// portal axis is compared with the centre offset in the portal frame. The in-plane gap
        /// must fit within radius, and the box must come within 0.03 of the plane along z. Example:
        /// with an identity frame, extents (1,1,1) and a local offset (2.5,0,0.5), gapX is 1.5.
        /// With radius 2 this passes, since 2.25 &lt;= 4 and 0.5 &lt;= 1.03.
        /// </summary>
        internal static bool Overlaps(Renderer renderer, Vector3 point, Quaternion frame, float radius)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
            if (renderer.GetComponent<SliceProxy>() != null) return false;
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) return false;
            var bounds = renderer.bounds;
            var extent = bounds.extents;
            // Half-width of the axis-aligned box measured along the given world axis.
            float Projection(Vector3 axis) =>
                Mathf.Abs(axis.x) * extent.x + Mathf.Abs(axis.y) * extent.y +
                Mathf.Abs(axis.z) * extent.z;
            var local = Quaternion.Inverse(frame) * (bounds.center - point);
            var gapX = Mathf.Max(0f, Mathf.Abs(local.x) -
                Projection(frame * Vector3.right));
            var gapY = Mathf.Max(0f, Mathf.Abs(local.y) - Projection(frame * Vector3.up));
            return gapX * gapX + gapY * gapY <= radius * radius &&
                Mathf.Abs(local.z) <= Projection(frame * Vector3.forward) + .03f;
        }

        internal static void Update(
            IEnumerable<(Rigidbody body, Vector3 center, Quaternion frame, Vector3 peer, Quaternion peerRotation, float radius)> contacts,
            bool near)
        {
            // Skips the pass while less than 1/SliceRate(near) seconds have passed, so a rate of
            // 30 runs at most about every 0.033 s. If the clock reads below lastUpdate, the pass
            // runs anyway.
            if (Time.unscaledTime >= lastUpdate &&
                Time.unscaledTime - lastUpdate < 1f / PortalViewSettings.SliceRate(near)) return;
            lastUpdate = Time.unscaledTime;
            var used = new HashSet<Renderer>();
            var seenBodies = new HashSet<Rigidbody>();
            var sliced = 0;
            var viewer = YAPYAP.CameraManager.Instance == null
                ? null : YAPYAP.CameraManager.Instance.MainCamera;
            // The local player's bodies come first, then the bodies nearest the main camera. When
            // MaximumSlicedBodies is reached, the distant remote bodies are the ones dropped.
            foreach (var contact in contacts
                .OrderBy(c => c.body != null &&
                    c.body.GetComponentInParent<Pawn>() == Pawn.LocalInstance ? 0 : 1)
                .ThenBy(c => viewer == null ? 0f :
                    (c.center - viewer.transform.position).sqrMagnitude))
            {
                if (sliced >= PortalViewSettings.MaximumSlicedBodies) break;
                var body = contact.body;
                // A body named by several contacts is sliced only against the first one in this
                // order.
                if (body == null || !seenBodies.Add(body)) continue;
                var bodySliced = false;
                var rendererCount = 0;
                // Skinned renderers go first, so they claim places under the limit of eight
                // renderers per body.
                foreach (var renderer in Renderers(body)
                    .OrderBy(r => r is SkinnedMeshRenderer ? 0 : 1))
                {
                    // A renderer already sliced this pass by an earlier body keeps that slice.
                    if (used.Contains(renderer)) continue;
                    if (Unsupported.Contains(renderer.GetInstanceID())) continue;
                    if (!Overlaps(renderer, contact.center, contact.frame, contact.radius)) continue;
                    // Counts only the overlapping renderers. The post-increment lets indices 0 to
                    // 7 through and breaks on the ninth, so at most eight are handled.
                    if (rendererCount++ >= 8) break;
                    try
                    {
                        if (!Active.TryGetValue(renderer, out var slice))
                        {
                            slice = Build(renderer, body);
                            // A renderer that cannot be built is remembered as unsupported and is
                            // not retried on later passes.
                            if (slice == null) { Unsupported.Add(renderer.GetInstanceID()); continue; }
                            Active[renderer] = slice;
                        }
                        // Baked skinned sources are rebaked on every pass so that the slices
                        // follow the animation.
                        if (slice.Baked && renderer is SkinnedMeshRenderer skinned)
                            skinned.BakeMesh(slice.Source);
                        // The plane normal is the portal frame's forward axis, and the plane
                        // passes through the contact centre. Signed distances against it decide
                        // the side.
                        var inside = new Plane(contact.frame * Vector3.forward, contact.center);
                        Clip(slice, renderer.localToWorldMatrix, inside);

                        // relation maps the local portal's frame onto the peer frame turned 180
                        // degrees about y. The Back transform sends a world point p to relation*p
                        // + peer - relation*center, so the portal centre lands exactly on peer.
                        var peerFacing = contact.peerRotation * Quaternion.Euler(0f, 180f, 0f);
                        var relation = peerFacing * Quaternion.Inverse(contact.frame);
                        // Unity's world matrix already carries the body and
                        // local root. Keep duplicate transforms at identity.
                        slice.Front.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                        slice.Back.transform.SetPositionAndRotation(contact.peer - relation * contact.center, relation);
                        RefreshAppearance(slice, viewer);
                        // Render the visible proxy geometry exactly. Front is
                        // the normal local opening; Back is the consistently
                        // rotated remote opening. Disable only the original
                        // full-mesh render; collider, component and physics
                        // ownership stay untouched.
                        renderer.forceRenderingOff = true;
                        // Marks the renderer as kept, so the sweep below leaves this slice alive.
                        used.Add(renderer);
                        bodySliced = true;
                    }
                    catch (Exception e)
                    {
                        // A failure blocks the renderer for good and tears down any slice it had.
                        // That restores its forceRenderingOff, so the full mesh shows again.
                        Unsupported.Add(renderer.GetInstanceID());
                        if (Active.TryGetValue(renderer, out var failed))
                        { Release(failed); Active.Remove(renderer); }
                        Plugin.Log.LogWarning(
                            "Portal mesh slicing skipped for " + renderer.name + ": " + e.Message);
                    }
                }
                if (bodySliced) sliced++;
            }
            // Iterates over a copy because entries are removed. Renderers that were destroyed or
            // not kept in this pass lose their proxies and render normally again.
            foreach (var data in Active.ToArray())
            {
                if (data.Key == null || !used.Contains(data.Key))
                {
                    Release(data.Value); Active.Remove(data.Key);
                }
            }
        }

        /// <summary>
        /// Skinned renderers are baked into a new mesh owned by the slice. Mesh renderers use the
        /// filter's shared mesh directly, so clipping only reads from it. Unreadable meshes and
        /// meshes above the vertex limit return null.
        /// </summary>
        private static Slice Build(Renderer renderer, Rigidbody body)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            Mesh source;
            if (skinned != null)
            {
                source = new Mesh { name = "PortalBakedSource" };
            }
            else
            {
                source = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            }
            if (source == null) return null;
            if (skinned != null)
            {
                try { skinned.BakeMesh(source); }
                catch { UnityEngine.Object.Destroy(source); throw; }
            }
            if (!source.isReadable || source.vertexCount > PortalViewSettings.SliceVertexLimit)
            {
                // Only the owned baked mesh is destroyed, because a shared mesh belongs to its
                // filter.
                if (skinned != null) UnityEngine.Object.Destroy(source);
                Plugin.Log.LogWarning(
                    "Portal visual mesh unavailable: " + renderer.name +
                    " (unreadable or above Visuals.Portal/SliceVertexLimit)");
                return null;
            }
            var pawn = body.GetComponentInParent<Pawn>();
            var slice = new Slice
            {
                Original = renderer, Body = body,
                LocalPawn = pawn != null && pawn.isLocalPlayer,
                WasForced = renderer.forceRenderingOff,
                Source = source,
                Baked = skinned != null,
                FrontMesh = new Mesh { name = "PortalFrontSlice", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 },
                BackMesh = new Mesh { name = "PortalBackSlice", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }
            };
            slice.FrontMesh.MarkDynamic(); slice.BackMesh.MarkDynamic();
            try
            {
                slice.Buffers = new ClipBuffers(source);
                slice.Front = Proxy(renderer, slice.FrontMesh);
                slice.Back = Proxy(renderer, slice.BackMesh);
                return slice;
            }
            catch { Release(slice); throw; }
        }

        /// <summary>
        /// Creates an unparented proxy with the marker, a filter on the given mesh and the original
        /// materials. Shadows start off, and RefreshAppearance sets Front's shadow mode on each
        /// pass.
        /// </summary>
        private static GameObject Proxy(Renderer renderer, Mesh mesh)
        {
            var proxy = new GameObject("RealityPortalMeshSlice")
            {
                // Keep the proxy on the source layer, including skinned
                // characters.
                layer = renderer.gameObject.layer
            };
            proxy.AddComponent<SliceProxy>();
            var filter = proxy.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            var meshRenderer = proxy.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterials = renderer.sharedMaterials;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = renderer.receiveShadows;
            return proxy;
        }

        /// <summary>
        /// Destroys only the per-slice copies, never the renderer's own materials, and clears the
        /// record of their sources.
        /// </summary>
        private static void ClearExitMaterials(Slice slice)
        {
            if (slice.ExitMaterials != null)
                foreach (var material in slice.ExitMaterials)
                    if (material != null) UnityEngine.Object.Destroy(material);
            slice.ExitMaterials = null; slice.MaterialSources = null;
        }

        /// <summary>
        /// Resyncs both proxies with the original on every pass: materials, shadow modes, property
        /// blocks and layers. Front casts shadows like the original does, while Back never casts
        /// shadows.
        /// </summary>
        private static void RefreshAppearance(Slice slice, Camera viewer)
        {
            var renderer = slice.Original;
            var front = slice.Front.GetComponent<MeshRenderer>();
            var back = slice.Back.GetComponent<MeshRenderer>();
            var materials = renderer.sharedMaterials;
            front.sharedMaterials = materials;
            front.shadowCastingMode = renderer.shadowCastingMode;
            if (slice.LocalPawn)
            {
                // The copies are rebuilt only when the material array changes element by element.
                // Otherwise the existing copies are reused.
                if (slice.MaterialSources == null ||
                    !slice.MaterialSources.SequenceEqual(materials))
                {
                    ClearExitMaterials(slice);
                    slice.MaterialSources = materials;
                    slice.ExitMaterials = new Material[materials.Length];
                    // Persistent per-slice materials avoid per-frame renderer
                    // material churn.
                    for (var i = 0; i < materials.Length; i++)
                        if (materials[i] != null)
                            slice.ExitMaterials[i] = new Material(materials[i]) { name = "PortalExit_" + materials[i].name };
                }
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i] != null)
                    {
                        // Recopying every pass keeps property values that change at runtime in
                        // step with the source material.
                        slice.ExitMaterials[i].CopyPropertiesFromMaterial(materials[i]);
                        // Depth is supplied by the complete normal body renderer.
                        slice.ExitMaterials[i].DisableKeyword("_CAMERADEPTHFADEALPHA_ON");
                    }
                back.sharedMaterials = slice.ExitMaterials;
            }
            else back.sharedMaterials = materials;
            back.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            back.receiveShadows = renderer.receiveShadows;
            // Copies the renderer-wide property block first, then the block for each material
            // index.
            var block = slice.Block; block.Clear(); renderer.GetPropertyBlock(block);
            front.SetPropertyBlock(block); back.SetPropertyBlock(block);
            for (var i = 0; i < materials.Length; i++)
            {
                block.Clear(); renderer.GetPropertyBlock(block, i);
                front.SetPropertyBlock(block, i); back.SetPropertyBlock(block, i);
            }
            front.gameObject.layer = renderer.gameObject.layer;
            var layer = renderer.gameObject.layer;
            // If the main camera's mask leaves out the original layer, Back moves to the lowest
            // layer the camera renders. For example, mask 0b1010 with layer 0 gives layer 1. With
            // an empty mask the original layer stays.
            if (viewer != null && (viewer.cullingMask & (1 << layer)) == 0)
                for (var i = 0; i < 32; i++)
                    if ((viewer.cullingMask & (1 << i)) != 0) { layer = i; break; }
            back.gameObject.layer = layer;
        }

        // Expose the local player's renderers to this portal camera and
        // temporarily disable their depth fade alpha. Restore the camera on
        // disposal so normal rendering is unchanged.
        internal static IDisposable PortalCameraVisibility(Camera camera)
        {
            return new ViewVisibility(camera);
        }

        /// <summary>
        /// Records every change it makes and undoes them in Dispose, which runs once. If the
        /// constructor fails, it disposes of the partial changes before rethrowing. Callers wrap
        /// the portal camera's render in it.
        /// </summary>
        private sealed class ViewVisibility : IDisposable
        {
            private readonly Camera camera;
            private readonly int mask;
            private readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> shadows =
                new Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode>();
            private readonly Dictionary<Material, bool> fade = new Dictionary<Material, bool>();
            private bool disposed;

            internal ViewVisibility(Camera view)
            {
                // The original mask is saved before any change, so Dispose can put it back
                // exactly.
                camera = view; mask = view == null ? 0 : view.cullingMask;
                try
                {
                    // Mark the local renderers and their already-created
                    // proxies visible for this camera, then restore.
                    var local = Pawn.LocalInstance;
                    var pawnView = local == null ? null : local.GetComponentInChildren<PawnView>(true);
                    var material = pawnView == null ? null : pawnView.PawnMaterial;
                    if (material == null || !material.IsVisible) return;
                    foreach (var renderer in material.Renderers)
                    {
                        if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                        Show(renderer);
                        // Each visible local renderer's layer is added to the camera mask for the
                        // length of the scope.
                        if (camera != null) camera.cullingMask |= 1 << renderer.gameObject.layer;
                        if (Active.TryGetValue(renderer, out var slice) && slice.Front != null)
                            Show(slice.Front.GetComponent<MeshRenderer>());
                        foreach (var item in renderer.sharedMaterials)
                            if (item != null && !fade.ContainsKey(item))
                            {
                                // Only the first state seen for each material is stored. A
                                // material shared by several renderers is therefore restored to
                                // its true earlier keyword state.
                                fade[item] = item.IsKeywordEnabled("_CAMERADEPTHFADEALPHA_ON");
                                item.DisableKeyword("_CAMERADEPTHFADEALPHA_ON");
                            }
                    }
                }
                catch { Dispose(); throw; }
            }

            /// <summary>
            /// Remembers the renderer's shadow mode once. A shadows-only renderer is switched to On
            /// so that its surface is drawn.
            /// </summary>
            private void Show(Renderer renderer)
            {
                if (renderer == null || shadows.ContainsKey(renderer)) return;
                shadows[renderer] = renderer.shadowCastingMode;
                if (renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }

            /// <summary>
            /// Restores the shadow modes, then the fade keywords, then the mask. Entries whose
            /// renderer or material was destroyed meanwhile are skipped.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return; disposed = true;
                foreach (var item in shadows) if (item.Key != null) item.Key.shadowCastingMode = item.Value;
                foreach (var item in fade)
                {
                    if (item.Key == null) continue;
                    if (item.Value) item.Key.EnableKeyword("_CAMERADEPTHFADEALPHA_ON");
                    else item.Key.DisableKeyword("_CAMERADEPTHFADEALPHA_ON");
                }
                if (camera != null) camera.cullingMask = mask;
            }
        }

        /// <summary>
        /// Throws when the source's vertex or submesh count differs from the buffers, as can happen
        /// when a rebake changes the topology. Update then marks the renderer unsupported.
        /// </summary>
        private static void Clip(Slice slice, Matrix4x4 matrix, Plane plane)
        {
            var buffers = slice.Buffers;
            var source = slice.Source;
            if (source.vertexCount != buffers.World.Length ||
                source.subMeshCount != buffers.Triangles.Length)
                throw new InvalidOperationException("Portal source topology changed");
            source.GetVertices(buffers.Points);
            source.GetNormals(buffers.Normals);
            source.GetTangents(buffers.Tangents);
            // The inverse transpose keeps the normals perpendicular to surfaces under non-uniform
            // scale.
            var normalMatrix = matrix.inverse.transpose;
            for (var i = 0; i < buffers.Points.Count; i++)
            {
                // Missing channels fall back to default values: tangent (1,0,0,1), normal up, UV
                // zero and colour white.
                var tangent = buffers.Tangents.Count == buffers.Points.Count
                    ? buffers.Tangents[i] : new Vector4(1f, 0f, 0f, 1f);
                var tangentVector = matrix.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
                var point = matrix.MultiplyPoint3x4(buffers.Points[i]);
                buffers.World[i] = new PortalClipVertex
                {
                    P = point,
                    N = buffers.Normals.Count == buffers.Points.Count
                        ? normalMatrix.MultiplyVector(buffers.Normals[i]).normalized : Vector3.up,
                    UV = buffers.UV.Count == buffers.Points.Count ? buffers.UV[i] : Vector2.zero,
                    C = buffers.Colors.Count == buffers.Points.Count ? buffers.Colors[i] : Color.white,
                    T = new Vector4(tangentVector.x, tangentVector.y, tangentVector.z, tangent.w),
                    SourceIndex = i
                };
                // Signed distance, positive on the side the portal frame's forward axis points to.
                // The clipper uses it to decide each vertex's side.
                buffers.Distances[i] = plane.GetDistanceToPoint(point);
            }
            buffers.Front.Reset(); buffers.Back.Reset();
            for (var sub = 0; sub < buffers.Triangles.Length; sub++)
            {
                var tris = buffers.Triangles[sub];
                // The i + 2 bound ignores a trailing partial triangle.
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    var a = tris[i]; var b = tris[i + 1]; var c = tris[i + 2];
                    // Each source triangle is clipped twice, once for each side, into that side's
                    // output.
                    Emit(buffers, sub, a, b, c, true);
                    Emit(buffers, sub, a, b, c, false);
                }
            }
            buffers.Front.Apply(slice.FrontMesh); buffers.Back.Apply(slice.BackMesh);
        }

        /// <summary>
        /// Turns the clipped polygon into a fan around its first vertex, so a count of 4 yields
        /// (0,1,2) and (0,2,3). A count below 3 means none of the triangle lies on this side.
        /// </summary>
        private static void Emit(
            ClipBuffers buffers, int sub, int a, int b, int c, bool front)
        {
            var count = PortalMeshClipper.ClipTriangle(
                buffers.World[a], buffers.World[b], buffers.World[c],
                buffers.Distances[a], buffers.Distances[b], buffers.Distances[c],
                front, buffers.Polygon);
            if (count < 3) return;
            var output = front ? buffers.Front : buffers.Back;
            var first = output.Add(buffers.Polygon[0]);
            var previous = output.Add(buffers.Polygon[1]);
            for (var i = 2; i < count; i++)
            {
                var next = output.Add(buffers.Polygon[i]);
                output.Indices[sub].Add(first);
                output.Indices[sub].Add(previous);
                output.Indices[sub].Add(next);
                previous = next;
            }
        }

        /// <summary>
        /// Restores the original's forceRenderingOff first. The proxies are deactivated because
        /// Destroy in Unity takes effect only after the current frame, and this hides them at once.
        /// A shared source mesh is left alone.
        /// </summary>
        private static void Release(Slice s)
        {
            ClearExitMaterials(s);
            if (s.Original != null) s.Original.forceRenderingOff = s.WasForced;
            if (s.Front != null) { s.Front.SetActive(false); UnityEngine.Object.Destroy(s.Front); }
            if (s.Back != null) { s.Back.SetActive(false); UnityEngine.Object.Destroy(s.Back); }
            if (s.FrontMesh != null) UnityEngine.Object.Destroy(s.FrontMesh);
            if (s.BackMesh != null) UnityEngine.Object.Destroy(s.BackMesh);
            if (s.Baked && s.Source != null) UnityEngine.Object.Destroy(s.Source);
        }

        /// <summary>
        /// Releases slices whose renderer or body lies under root, root itself included, along with
        /// slices whose renderer was destroyed. It also resets the throttle so the next Update runs
        /// at once.
        /// </summary>
        internal static void ReleaseRoot(GameObject root)
        {
            if (root == null) return;
            foreach (var data in Active.ToArray())
                if (data.Key == null || data.Key.transform.IsChildOf(root.transform) ||
                    (data.Value.Body != null && data.Value.Body.transform.IsChildOf(root.transform)))
                { Release(data.Value); Active.Remove(data.Key); lastUpdate = float.NegativeInfinity; }
        }

        /// <summary>
        /// Releases every slice and forgets the unsupported renderers so they can be tried again.
        /// It also resets the throttle so the next Update runs at once.
        /// </summary>
        internal static void Clear()
        {
            foreach (var slice in Active.Values) Release(slice);
            Active.Clear(); Unsupported.Clear(); lastUpdate = float.NegativeInfinity;
        }
    }
}
