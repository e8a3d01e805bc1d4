/*
 * Holds the static state behind spell visuals. Install reads the settings once. Meshes and
 * materials are built lazily and shared by every effect. A keyed table holds the auras and a
 * capped list holds the bursts. State turns each replicated ReleaseEvent into an aura: it either
 * refreshes the aura already under that key, or finishes it and creates a new one; End, Clear and
 * Release take auras down. Burst creates SpellBurst objects, which place their own particles each
 * frame and destroy themselves after 0.6 s. Release destroys all of this and nulls the caches, so
 * the next property access builds fresh meshes and materials.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace YAPYAPExpanded
{
    // Local visuals of the frost, chaos and extra spells: settings, the shared meshes and
    // materials, bursts and one aura per replicated Spell state. The ice's colliders never depend
    // on Enabled; only what is purely cosmetic does.
    internal static class SpellVfx
    {
        /// <summary>
        /// State and Burst read this on every call; until Install runs, these fields keep the
        /// defaults written here.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Maximum caps the Bursts list in Burst; Particles sets the particle array length and
        /// maxParticles of each SpellBurst when it is played.
        /// </summary>
        internal static int Maximum = 16, Particles = 64;
        /// <summary>
        /// Colour components above 1 are not clamped by Color, so they reach the tint unchanged.
        /// </summary>
        internal static readonly Color Frost = new Color(.45f, .9f, 1.4f, .75f), Luck = new Color(1.5f, 1.15f, .3f, .8f);
        /// <summary>
        /// Keyed by SpellRuntime.Key; a value can be a destroyed component that compares equal to
        /// null, which is why every reader checks aura != null.
        /// </summary>
        internal static readonly Dictionary<ulong, SpellAura> Auras = new Dictionary<ulong, SpellAura>();
        /// <summary>
        /// Oldest first; a SpellBurst destroys itself, so its entry turns null until Burst prunes
        /// it.
        /// </summary>
        static readonly List<SpellBurst> Bursts = new List<SpellBurst>();
        /// <summary>
        /// Both IDs are written by Tint, so shaders using either _BaseColor or _Color pick up the
        /// colour.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// One block reused by every Tint call, created on first use.
        /// </summary>
        static MaterialPropertyBlock block;
        /// <summary>
        /// Null until a property first builds them, and set back to null by Release.
        /// </summary>
        static Mesh sphere, crystal, dicePips;
        static Material ice, glow, solidGlow;

        /// <summary>
        /// Each setting's Value is copied once and nothing follows later changes. The entry's range
        /// clamps file values, so a MaximumEffects of 50 gives Maximum 32 and a ParticlesPerEffect
        /// of 4 gives Particles 8.
        /// </summary>
        internal static void Install(ConfigFile config)
        {
            Enabled = config.Bind("Visuals.Spells", "Enabled", true,
                "Local particles, rings, bursts and status auras of the frost, chaos and extra spells. Ice surfaces, icebergs and gameplay are unchanged. Restart after editing.").Value;
            Maximum = config.Bind("Visuals.Spells", "MaximumEffects", 16,
                new ConfigDescription("Local maximum extra-spell visuals, and bursts, alive at once; the oldest is removed at the limit. Restart after editing.",
                new AcceptableValueRange<int>(1, 32))).Value;
            Particles = config.Bind("Visuals.Spells", "ParticlesPerEffect", 64,
                new ConfigDescription("Local particle budget of one spell visual, burst or status aura (auras use at most 64). Restart after editing.",
                new AcceptableValueRange<int>(8, 128))).Value;
        }

        // Unit-diameter sphere, like the engine's primitive.
        internal static Mesh Sphere => sphere != null ? sphere : sphere = BuildSphere();
        // Faceted crystal 1.4 tall on a unit-radius base, the iceberg's visible and convex solid.
        internal static Mesh Crystal => crystal != null ? crystal : crystal = BuildCrystal();
        // The pips of a unit cube die, opposite faces summing to seven.
        internal static Mesh DicePips => dicePips != null ? dicePips : dicePips = BuildPips();
        /// <summary>
        /// If no listed shader exists, Make returns null and Polished passes it through; a null is
        /// not cached, so every later access searches the shaders again. The same holds for Glow
        /// and SolidGlow.
        /// </summary>
        internal static Material Ice => ice != null ? ice : ice = Polished(Make("SpellIce", false, "Universal Render Pipeline/Lit", "Sprites/Default", "Unlit/Color"));
        /// <summary>
        /// Additive blending; ParticlesAt gives this material to every particle renderer.
        /// </summary>
        internal static Material Glow => glow != null ? glow : glow = Make("SpellGlow", true, "Universal Render Pipeline/Particles/Unlit", "Sprites/Default");
        /// <summary>
        /// Like Glow but alpha-blended rather than additive.
        /// </summary>
        internal static Material SolidGlow => solidGlow != null ? solidGlow : solidGlow = Make("SpellSolidGlow", false, "Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Color");

        /// <summary>
        /// On a client, a state gets one aura per key; a repeat with the same value only refreshes
        /// it, a new value (another die face or outcome) replaces it.
        /// </summary>
        internal static void State(ReleaseEvent m)
        {
            // With visuals off, or where no client is running, no aura is created and Auras stays
            // as it is.
            if (!Enabled || !NetworkClient.active) return;
            var key = SpellRuntime.Key(m);
            // Same key and same B: only Data is swapped, and the running aura keeps its
            // GameObject. A different B, a missing entry or a destroyed aura falls through to a
            // rebuild.
            if (Auras.TryGetValue(key, out var aura) && aura != null && aura.Data.B == m.B) { aura.Data = m; return; }
            // Finishes and removes any previous aura under this key, including a stale entry whose
            // component is already destroyed.
            End(key);
            // The object is named after m.A read as a SpellEffect and is placed at the event's
            // position before the component is added.
            var go = new GameObject("SpellAura_" + (SpellEffect)m.A); go.transform.position = m.Position;
            // Key and Data are assigned only after AddComponent, and the new aura replaces the
            // dictionary entry.
            aura = go.AddComponent<SpellAura>(); aura.Key = key; aura.Data = m; Auras[key] = aura;
        }
        /// <summary>
        /// An unknown key does nothing. The entry is removed before Finish is called, so a later
        /// State for this key starts from scratch.
        /// </summary>
        internal static void End(ulong key) { if (Auras.TryGetValue(key, out var aura)) { Auras.Remove(key); if (aura != null) aura.Finish(); } }
        /// <summary>
        /// Iterates a copy, so changes to Auras made while finishing cannot break the loop; the
        /// table is emptied afterwards either way.
        /// </summary>
        internal static void Clear() { foreach (var aura in Auras.Values.ToArray()) if (aura != null) aura.Finish(); Auras.Clear(); }

        /// <summary>
        /// Auras are finished first, bursts are destroyed at once without fading, and only then are
        /// the shared assets freed.
        /// </summary>
        internal static void Release()
        {
            Clear();
            foreach (var burst in Bursts) if (burst != null) Object.Destroy(burst.gameObject);
            Bursts.Clear();
            // Object here is UnityEngine.Object. Assets never built are still null and are
            // skipped.
            foreach (var shared in new Object[] { sphere, crystal, dicePips, ice, glow, solidGlow }) if (shared != null) Object.Destroy(shared);
            // Nulling the caches makes the lazy properties rebuild on their next access.
            sphere = crystal = dicePips = null; ice = glow = solidGlow = null;
        }

        /// <summary>
        /// Parented with worldPositionStays false, so the child sits at the parent's origin in
        /// local space; no shadows; colour through Tint, leaving the shared material unchanged.
        /// </summary>
        internal static GameObject MeshObject(string name, Transform parent, Mesh mesh, Material material, Color color)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
            Tint(renderer, color);
            return go;
        }

        // A glowing line circle in the parent's space, in the plane that rotation turns local XY to;
        // with runes it carries the twelve outward marks that show it turning.
        internal static GameObject Ring(Transform parent, float radius, Quaternion rotation, Color color, bool runes = true)
        {
            // Built with 64 segments around the parent's local origin before it is re-parented.
            var ring = MagicGeometry.Ring("SpellRing", Vector3.zero, rotation, color, radius, 64);
            ring.transform.SetParent(parent, false);
            if (runes) MagicGeometry.PortalRunes(ring, radius);
            return ring;
        }

        internal static void Burst(Vector3 position, Color color, float radius)
        {
            if (!Enabled || !NetworkClient.active) return;
            // Pruning destroyed bursts first means only live ones count toward Maximum.
            Bursts.RemoveAll(b => b == null);
            // Example: with Maximum 16 and 16 live bursts, index 0, the oldest, is destroyed,
            // leaving 15; the new burst then brings the count back to 16.
            while (Bursts.Count >= Maximum) { var old = Bursts[0]; Bursts.RemoveAt(0); if (old != null) Object.Destroy(old.gameObject); }
            // The position is set before Play, whose first placement uses local particle space
            // around this point.
            var burst = new GameObject("SpellBurst").AddComponent<SpellBurst>(); burst.transform.position = position;
            burst.Play(color, radius); Bursts.Add(burst);
        }

        // A particle system that only shows what its owner places with SetParticles: no emission,
        // no motion, no expiry of its own.
        internal static ParticleSystem ParticlesAt(Transform parent, bool local, int count, Color color, float size)
        {
            var go = new GameObject("SpellParticles"); go.transform.SetParent(parent, false);
            // Stopped and cleared before it is configured, so the system holds no particles except
            // those its owner sets later.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // maxParticles caps how many particles SetParticles can place; owners pass their array
            // length as count.
            var main = ps.main; main.playOnAwake = false; main.loop = true; main.maxParticles = count;
            // With local space, particle positions are offsets from this object, which is how
            // SpellBurst places them around its centre.
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f; main.startLifetime = 1f; main.startSize = size; main.startColor = color;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            // Adding a ParticleSystem also adds its ParticleSystemRenderer. Glow may be null if no
            // glow shader was found.
            var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = Glow;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return ps;
        }

        // Per-renderer colour through a property block, so shared materials stay untouched.
        internal static void Tint(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            if (block == null) block = new MaterialPropertyBlock();
            // The renderer's current block is read first, so other properties already on it
            // survive. A property the shader lacks is simply unused.
            renderer.GetPropertyBlock(block); block.SetColor(BaseColor, color); block.SetColor(ColorId, color); renderer.SetPropertyBlock(block);
        }

        // Alpha-blended, or additive, depth-write-off transparency for URP and built-in shaders.
        internal static void Transparent(Material material, bool additive)
        {
            // Each property is set only where the shader has it, so the same call serves URP and
            // built-in shaders.
            if (material == null) return;
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            // On URP shaders, _Surface 1 means transparent and _Blend 2 means additive, 0 alpha.
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", additive ? 2f : 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            // Depth writes are off, so overlapping transparent effects don't hide one another.
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            material.renderQueue = 3000;
        }

        // The first shader found; none gives no material.
        static Material Make(string name, bool additive, params string[] shaders)
        {
            // Select is deferred, so Shader.Find stops at the first match. Example: with URP
            // absent, Ice gets Sprites/Default and Unlit/Color is never searched.
            var shader = shaders.Select(s => Shader.Find(s)).FirstOrDefault(s => s != null);
            if (shader == null) return null;
            var material = new Material(shader) { name = name };
            Transparent(material, additive);
            return material;
        }
        // Ice is seen from both sides and is smooth.
        static Material Polished(Material material)
        {
            // _Cull 0 is CullMode.Off, so both faces are drawn.
            if (material != null && material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (material != null && material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .9f);
            return material;
        }

        static Mesh Build(string name, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            // Vertices are assigned before triangles, so every index is already in range when
            // triangles is set. Normals are supplied, so none are recalculated.
            mesh.vertices = vertices.ToArray(); mesh.normals = normals.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh BuildSphere()
        {
            // 13 rows of 21 vertices give 273 vertices and 12 × 20 × 2 = 480 triangles. The last
            // column repeats the first position, so u runs from 0 to 1 without wrapping.
            const int stacks = 12, slices = 20;
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int s = 0; s <= stacks; s++)
                for (int i = 0; i <= slices; i++)
                {
                    // Polar 0 is the top pole (y = 0.5 after scaling). Scaling by .5 gives the
                    // unit diameter; v runs from 1 at the top to 0 at the bottom.
                    float polar = s * Mathf.PI / stacks, azimuth = i * 2f * Mathf.PI / slices;
                    var normal = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth));
                    vertices.Add(normal * .5f); normals.Add(normal); uv.Add(new Vector2((float)i / slices, 1f - (float)s / stacks));
                }
            // Two clockwise triangles per quad, seen from outside.
            for (int s = 0; s < stacks; s++)
                for (int i = 0; i < slices; i++)
                {
                    // a is a vertex in row s and b the one below it. Example: s = 0, i = 0 gives a
                    // = 0, b = 21 and triangles (0, 1, 21), (1, 22, 21).
                    int a = s * (slices + 1) + i, b = a + slices + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return Build("SpellSphere", vertices, normals, uv, triangles);
        }

        // Flat-shaded triangle, wound so that its face looks along outward.
        static void Facet(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            var normal = Vector3.Cross(b - a, c - a).normalized;
            // If the cross product points inward, swapping b and c reverses the winding and the
            // normal together.
            if (Vector3.Dot(normal, outward) < 0f) { (b, c) = (c, b); normal = -normal; }
            // Three new vertices per triangle, never shared, so each facet keeps its own normal
            // and looks flat.
            foreach (var p in new[] { a, b, c }) { triangles.Add(vertices.Count); vertices.Add(p); normals.Add(normal); uv.Add(Vector2.zero); }
        }

        static Mesh BuildCrystal()
        {
            // Eight-sided base ring of radius 1 on the ground, a ring of 0.7 at 0.8 turned half a
            // step, and the tip at 1.4.
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            // middle is the interior point from which every facet's outward direction is measured.
            var middle = new Vector3(0f, .6f, 0f); var tip = new Vector3(0f, 1.4f, 0f);
            // Base(8) comes back to Base(0), up to float rounding, which closes the ring in the
            // loop below.
            Vector3 Base(int k) { float a = k * Mathf.PI / 4f; return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)); }
            Vector3 Upper(int k) { float a = (k + .5f) * Mathf.PI / 4f; return new Vector3(Mathf.Cos(a) * .7f, .8f, Mathf.Sin(a) * .7f); }
            // Outward runs from middle to the facet's centroid; for the base facets the centroid
            // has y = 0, so they face down.
            void Add(Vector3 a, Vector3 b, Vector3 c) => Facet(vertices, normals, uv, triangles, a, b, c, (a + b + c) / 3f - middle);
            // Four facets per step (base cap, two sides zigzagging between the rings, top to tip),
            // giving 32 facets and 96 vertices.
            for (int k = 0; k < 8; k++)
            {
                Add(Vector3.zero, Base(k), Base(k + 1));
                Add(Base(k), Base(k + 1), Upper(k));
                Add(Upper(k), Base(k + 1), Upper(k + 1));
                Add(Upper(k), Upper(k + 1), tip);
            }
            return Build("SpellCrystal", vertices, normals, uv, triangles);
        }

        static Mesh BuildPips()
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            // Faces in order 1..6 as (normal, first in-face axis); 1/6, 2/5 and 3/4 are opposite.
            var faces = new[] { (Vector3.forward, Vector3.right), (Vector3.right, Vector3.up), (Vector3.up, Vector3.forward), (Vector3.down, Vector3.forward), (Vector3.left, Vector3.up), (Vector3.back, Vector3.right) };
            const float g = .25f;
            for (int face = 1; face <= 6; face++)
            {
                // v is the second in-face axis, perpendicular to both normal and u.
                var (normal, u) = faces[face - 1]; var v = Vector3.Cross(normal, u);
                var spots = new List<Vector2>();
                // Odd faces get a centre pip, 2 and up a diagonal pair, 4 and up the other
                // diagonal, and 6 two side pips. Example: face 5 gives 1 + 2 + 2 = 5 and face 6
                // gives 2 + 2 + 2 = 6, for 21 pips in all.
                if (face % 2 == 1) spots.Add(Vector2.zero);
                if (face >= 2) { spots.Add(new Vector2(-g, -g)); spots.Add(new Vector2(g, g)); }
                if (face >= 4) { spots.Add(new Vector2(-g, g)); spots.Add(new Vector2(g, -g)); }
                if (face == 6) { spots.Add(new Vector2(-g, 0f)); spots.Add(new Vector2(g, 0f)); }
                foreach (var spot in spots)
                {
                    // Each pip is an eight-sided disc of radius 0.08, just off the face.
                    var center = normal * .505f + u * spot.x + v * spot.y;
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f, b = (i + 1) * Mathf.PI / 4f;
                        // Passing the face normal as outward makes Facet fix the winding, whatever
                        // the handedness of u and v.
                        Facet(vertices, normals, uv, triangles, center, center + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * .08f, center + (u * Mathf.Cos(b) + v * Mathf.Sin(b)) * .08f, normal);
                    }
                }
            }
            return Build("SpellDicePips", vertices, normals, uv, triangles);
        }
    }

    // A one-shot spray of glowing points thrown out to the radius and faded over 0.6 s.
    internal sealed class SpellBurst : MonoBehaviour
    {
        ParticleSystem ps;
        ParticleSystem.Particle[] particles;
        Vector3[] directions;
        Color color;
        float radius, start;

        /// <summary>
        /// Burst calls this in the same frame as AddComponent, before any Update, which relies on
        /// the arrays set here.
        /// </summary>
        internal void Play(Color tint, float size)
        {
            color = tint; radius = size; start = Time.time;
            int count = SpellVfx.Particles;
            ps = SpellVfx.ParticlesAt(transform, true, count, tint, .05f);
            particles = new ParticleSystem.Particle[count]; directions = new Vector3[count];
            // Random here is UnityEngine.Random; each particle keeps one fixed direction for the
            // whole burst.
            for (int i = 0; i < count; i++) directions[i] = Random.onUnitSphere;
            // Placing the particles at once means the first frame shows them at the centre at full
            // alpha, not an empty system.
            Update();
        }
        void Update()
        {
            // u runs from 0 to 1 over 0.6 s. Example: at 0.15 s, u = 0.25, √u = 0.5 puts the
            // points at half the radius, alpha is multiplied by 0.75 and size is 0.04375.
            float u = (Time.time - start) / .6f;
            // Once destroyed, its entry in SpellVfx's list reads as null and is pruned by the next
            // Burst.
            if (u >= 1f) { Destroy(gameObject); return; }
            var c = color; c.a *= 1f - u;
            for (int i = 0; i < particles.Length; i++)
            {
                // The square root throws the points out fast and slows them toward the radius.
                particles[i].position = directions[i] * radius * Mathf.Sqrt(u);
                // Size shrinks linearly to half, 0.025, by the end.
                particles[i].startSize = .05f * (1f - .5f * u); particles[i].startColor = c;
                // Resetting the lifetimes each frame keeps the particle system from expiring the
                // particles itself.
                particles[i].remainingLifetime = 1f; particles[i].startLifetime = 1f;
            }
            ps.SetParticles(particles, particles.Length);
        }
    }
}
