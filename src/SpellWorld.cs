/*
 * Builds and animates the spell effects that appear in the world, and holds the catalog of spell
 * data. SpellWorldEffect.Setup turns a ReleaseEvent into either a growing iceberg with climbable
 * ledges or a flat ice rink. Its Update then drives iceberg growth until the event's network end
 * time, and Finish starts a short shrink before the object is destroyed. SpellAura follows a
 * target or the cast point each frame and rewrites its particles, labels and dice cube by effect
 * kind, removing itself from SpellVfx.Auras when destroyed. SpellDefinition reads each spell's
 * numbers from Balance on every access, scaled by the owning wand's traits, and SpellCatalog
 * groups the definitions by wand kind and finds them by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YAPYAP;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace YAPYAPExpanded
{
    // One replicated ice rink/iceberg. Climbing is plain world geometry.
    internal sealed class SpellWorldEffect : MonoBehaviour
    {
        /// <summary>
        /// Data.A selects the effect kind, Velocity.x is the radius and horizontal scale,
        /// Velocity.y is the iceberg's full height, and Until is the network time at which the
        /// effect ends.
        /// </summary>
        internal ReleaseEvent Data;
        GameObject shape;
        Collider solid;
        /// <summary>
        /// Every collider under the iceberg shape, gathered once so Update can switch them all
        /// together as the iceberg grows.
        /// </summary>
        Collider[] solids;
        NavMeshObstacle obstacle;
        /// <summary>
        /// Local Time.time when Setup ran; iceberg growth is measured from this moment.
        /// </summary>
        float start;
        /// <summary>
        /// Set only by Finish; from then on Update runs the shrink measured from endAt.
        /// </summary>
        bool ending;
        float endAt;

        internal void Setup(ReleaseEvent data)
        {
            Data = data;
            start = Time.time;
            transform.SetPositionAndRotation(data.Position, data.Rotation);
            if (data.A == (int)SpellEffect.Iceberg)
            {
                shape = SpellVfx.MeshObject("Iceberg", transform, SpellVfx.Crystal, SpellVfx.Ice, SpellVfx.Frost);
                // The iceberg starts almost flat (y scale 0.01), and Update raises it toward its
                // full height.
                shape.transform.localScale = new Vector3(data.Velocity.x, 0.01f, data.Velocity.x);
                var meshCollider = shape.AddComponent<MeshCollider>(); meshCollider.sharedMesh = SpellVfx.Crystal; meshCollider.convex = true; solid = meshCollider;
                solid.enabled = false; // enabled once the mesh has advanced; no wall pops in mid-growth
                // Four ridges sit at 90° steps, 0.6 out in the shape's local space, so they scale
                // with the iceberg.
                for (int i = 0; i < 4; i++)
                {
                    var ridge = SpellVfx.MeshObject("IceRidge", shape.transform, SpellVfx.Crystal, SpellVfx.Ice, SpellVfx.Frost);
                    float a = i * Mathf.PI / 2f;
                    ridge.transform.localPosition = new Vector3(Mathf.Cos(a) * .6f, .08f, Mathf.Sin(a) * .6f);
                    ridge.transform.localScale = new Vector3(.35f, .65f, .35f);
                }
                for (int i = 0; i < 6; i++)
                {
                    var ledge = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    ledge.name = "ClimbableIceLedge";
                    ledge.transform.SetParent(shape.transform, false);
                    // Ledges alternate sides, step inward by 0.06 and rise by 0.16 each. For
                    // example, i=0 gives x 0.8 and y 0.12, i=1 gives x -0.74 and y 0.28, and i=5
                    // gives x -0.5 and y 0.92, forming a zigzag staircase.
                    ledge.transform.localPosition = new Vector3(i % 2 == 0 ? .8f - i * .06f : -(.8f - i * .06f), .12f + i * .16f, 0f);
                    ledge.transform.localScale = new Vector3(.46f, .08f, .62f);
                    ledge.GetComponent<Renderer>().sharedMaterial = SpellVfx.Ice;
                }
                obstacle = shape.AddComponent<NavMeshObstacle>(); obstacle.shape = NavMeshObstacleShape.Box;
                obstacle.center = new Vector3(0f, .7f, 0f); obstacle.size = new Vector3(2f, 1.4f, 2f);
                // Carving happens only while the obstacle is stationary, and the obstacle stays
                // off during growth (see below).
                obstacle.carving = true; obstacle.carveOnlyStationary = true;
                obstacle.enabled = false; // enabled once the mesh has reached full size
                // Collected after the ridges and ledges are created, so the primitive ledge
                // colliders are included and none of them is solid before growth passes 35%.
                solids = shape.GetComponentsInChildren<Collider>();
                foreach (var collider in solids) collider.enabled = false;
                SpellVfx.Burst(Data.Position, SpellVfx.Frost, Data.Velocity.x);
            }
            else
            {
                // Any effect kind other than Iceberg gets a flat 64-segment disk of radius
                // Velocity.x. The SpellMeshOwner added below destroys this procedural mesh
                // together with the object.
                var mesh = MagicGeometry.Disk(data.Velocity.x, 64);
                shape = SpellVfx.MeshObject("IceSurface", transform, mesh, SpellVfx.Ice, new Color(.35f, .75f, 1f, .48f));
                shape.AddComponent<SpellMeshOwner>().Mesh = mesh;
                shape.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                SpellVfx.Ring(transform, data.Velocity.x * .88f, Quaternion.Euler(90f, 0f, 0f), SpellVfx.Frost).transform.localPosition = Vector3.up * .04f;
            }
            // Runs for both kinds; the rink stops after its boundary ring.
            IceDetails();
        }
        // Cosmetic only.
        void IceDetails()
        {
            if (!SpellVfx.Enabled || !NetworkClient.active) return; // a headless server draws nothing
            var boundary = SpellVfx.Ring(transform, Data.Velocity.x * .98f, Quaternion.Euler(90f, 0f, 0f), new Color(.42f, .85f, 1f, .35f), false);
            boundary.name = "FrostBoundary"; boundary.transform.localPosition = Vector3.up * .055f;
            // The rink gets only the boundary ring; the iceberg also gets base facets and veins.
            if (Data.A != (int)SpellEffect.Iceberg) return;
            // Eight small facets sit at 45° steps, 0.92 out, just above the base.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                var facet = SpellVfx.MeshObject("IceBaseFacet", shape.transform, SpellVfx.Crystal, SpellVfx.Ice, new Color(.42f, .82f, 1f, .6f));
                facet.transform.localPosition = new Vector3(Mathf.Cos(a) * .92f, .005f, Mathf.Sin(a) * .92f);
                facet.transform.localScale = new Vector3(.12f, .16f, .12f);
            }
            for (int arm = 0; arm < 4; arm++)
            {
                var go = new GameObject("IceVein"); go.transform.SetParent(shape.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = SpellVfx.SolidGlow; line.useWorldSpace = false;
                line.widthMultiplier = .014f; line.startColor = line.endColor = new Color(.48f, .91f, 1f, .4f);
                line.positionCount = 5; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                float a = arm * Mathf.PI / 2f; var points = new Vector3[5];
                for (int i = 0; i < 5; i++)
                {
                    float h = i * .26f;
                    // Each vein's point heights go 0, 0.26, 0.52, 0.78 and 1.04. Its radius falls
                    // gently to 0.844 for the first three points, then drops along the lerp to
                    // 0.658 and 0.424, so the vein bends inward near the top.
                    float k = i < 3 ? 1f - h * .3f : Mathf.Lerp(.82f, .10f, (h - .6f) / .8f);
                    // The angle alternates ±0.08 rad, which gives each vein a zigzag.
                    float ang = a + (i % 2 == 0 ? .08f : -.08f);
                    points[i] = new Vector3(Mathf.Cos(ang) * k, h, Mathf.Sin(ang) * k);
                }
                line.SetPositions(points);
            }
        }
        void Update()
        {
            if (ending)
            {
                // Alpha falls from 1 to 0 over 0.6 s after Finish; for example, at 0.3 s the scale
                // is 0.5. The scale never goes below 0.01, and the object is destroyed once alpha
                // reaches 0.
                float alpha = 1f - (Time.time - endAt) / .6f;
                transform.localScale = Vector3.one * Mathf.Max(.01f, alpha);
                if (alpha <= 0f) Destroy(gameObject);
                return;
            }
            // Ends when the replicated end time passes, or when neither client nor server is
            // running. Finish sets ending, so later frames only shrink.
            if (Data.Until <= NetworkTime.time || (!NetworkClient.active && !NetworkServer.active)) { Finish(); return; }
            if (Data.A == (int)SpellEffect.Iceberg)
            {
                float u = Time.time - start;
                // SmoothStep clamps its input, so growth eases from 0 to 1 over the balance value
                // GrowthSeconds and then holds at 1.
                float growth = Mathf.SmoothStep(0f, 1f, u / Balance.F("Iceberg", "GrowthSeconds"));
                // The mesh's local height 1.4 times the scale Velocity.y/1.4 gives a full height
                // of Velocity.y, which matches the 1.4-high obstacle box. For example, with
                // Velocity.y = 3 the scale reaches about 2.14.
                shape.transform.localScale = new Vector3(Data.Velocity.x, Mathf.Max(.01f, Data.Velocity.y / 1.4f * growth), Data.Velocity.x);
                // These thresholds are checked every frame: colliders turn on past 35% growth and
                // the navmesh obstacle past 95%, so an unfinished iceberg neither blocks movement
                // nor carves the navmesh.
                if (solids != null) foreach (var collider in solids) if (collider != null) collider.enabled = growth > .35f;
                if (obstacle != null) obstacle.enabled = growth > .95f;
            }
        }
        internal void Finish()
        {
            // The guard makes repeated calls harmless, so the burst and endAt are set only once.
            if (ending) return; ending = true; endAt = Time.time;
            if (obstacle != null) obstacle.enabled = false;
            // Searches the whole object rather than solids, so the rink's colliders are also
            // disabled.
            foreach (var collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
            SpellVfx.Burst(transform.position, SpellVfx.Frost, Data.Velocity.x);
        }
    }

    // The aura follows its target (for orbit, a puppet prop's centre of mass),
    // otherwise it stays at the cast position.
    internal sealed class SpellAura : MonoBehaviour
    {
        internal ReleaseEvent Data;
        /// <summary>
        /// Key of this aura in SpellVfx.Auras. OnDestroy removes the entry only while it still
        /// points to this instance, so a newer aura stored under the same key is kept.
        /// </summary>
        internal ulong Key;
        ParticleSystem ps;
        ParticleSystem.Particle[] particles;
        /// <summary>
        /// Random unit directions fixed at Start; they give each particle its height and its orbit
        /// direction.
        /// </summary>
        Vector3[] directions;
        TMPro.TMP_Text label;
        GameObject cube;
        float start;
        bool finishing;

        void Start()
        {
            start = Time.time;
            // The count is capped by SpellVfx.Particles. The particle and direction arrays share
            // this size, so Update's loop stays within both.
            var color = Tint; int count = Math.Min(Data.A == (int)SpellEffect.Freeze ? 16 : 64, SpellVfx.Particles);
            ps = SpellVfx.ParticlesAt(transform, true, count, color, .04f);
            particles = new ParticleSystem.Particle[count];
            directions = new Vector3[count];
            for (int i = 0; i < count; i++) directions[i] = UnityEngine.Random.onUnitSphere;
            if (Data.A == (int)SpellEffect.OrbitItem)
            {
                var trail = gameObject.AddComponent<TrailRenderer>(); trail.sharedMaterial = SpellVfx.Glow;
                trail.time = .5f; trail.minVertexDistance = .08f; trail.startWidth = .13f; trail.endWidth = 0f;
                trail.startColor = new Color(.7f, .3f, 1f, .6f); trail.endColor = Color.clear;
                SpellVfx.Burst(Data.Position, new Color(.7f, .3f, 1f, .8f), .6f);
            }
            // For LuckyOutcome, B == 2 stands the ring upright with no X tilt, while other values
            // lay it flat; B also rolls it by B×20° around Z.
            if (Data.A == (int)SpellEffect.LuckyOutcome) SpellVfx.Ring(transform, .6f, Quaternion.Euler(Data.B == 2 ? 0 : 90, 0f, Data.B * 20), Tint);
            if (Data.A == (int)SpellEffect.MultiplyResult || Data.A == (int)SpellEffect.LuckyOutcome)
            {
                // Uses the font of any loaded TMP text that has one, and falls back to the TMP
                // default font asset.
                var font = Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>().FirstOrDefault(t => t.font != null)?.font ?? TMPro.TMP_Settings.defaultFontAsset;
                var labelObject = new GameObject("Outcome"); labelObject.transform.SetParent(transform, false);
                label = labelObject.AddComponent<TMPro.TextMeshPro>(); label.font = font; label.fontSize = Data.A == (int)SpellEffect.MultiplyResult ? 9 : 3;
                label.alignment = TMPro.TextAlignmentOptions.Center; label.color = Tint; label.rectTransform.sizeDelta = new Vector2(4, 2);
                label.text = Data.A == (int)SpellEffect.MultiplyResult ? "?" : Loc.Text("lucky.outcome." + Data.B);
                if (Data.A == (int)SpellEffect.MultiplyResult)
                {
                    cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube.transform.SetParent(transform, false);
                    cube.transform.localScale = Vector3.one * .45f;
                    // The collider is disabled before Destroy, which takes effect only at the end
                    // of the frame, so the dice cube never collides.
                    var collider = cube.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
                    cube.GetComponent<Renderer>().sharedMaterial = SpellVfx.Ice;
                    SpellVfx.Tint(cube.GetComponent<Renderer>(), new Color(.3f, .13f, .04f, .9f));
                    SpellVfx.MeshObject("DicePips", cube.transform, SpellVfx.DicePips, SpellVfx.Glow, new Color(1.6f, 1.2f, .5f, 1f));
                }
            }
        }
        void Update()
        {
            // Auras are client visuals; they finish at the end time or as soon as no client is
            // active.
            if (Data.Until <= NetworkTime.time || !NetworkClient.active) { Finish(); return; }
            // Rink and iceberg auras never follow a target. Other kinds sit 0.8 above their target
            // when it resolves, and at the cast position otherwise.
            var identity = Data.A == (int)SpellEffect.IceRink || Data.A == (int)SpellEffect.Iceberg ? null : SpellRuntime.Identity(Data.Target);
            var origin = identity != null ? identity.transform.position + Vector3.up * .8f : Data.Position;
            if (Data.A == (int)SpellEffect.OrbitItem && identity != null)
            {
                // OrbitItem uses the puppet prop's rigidbody, then any child rigidbody, and falls
                // back to the target's transform.
                var body = identity.GetComponent<YAPYAP.NetworkPuppetProp>()?.Rigidbody ?? identity.GetComponentInChildren<Rigidbody>();
                origin = body != null ? body.worldCenterOfMass : identity.transform.position;
            }
            transform.position = origin;
            float u = Time.time - start; var color = Tint;
            for (int i = 0; i < particles.Length; i++)
            {
                // Freeze orbits slower (0.12 vs 0.5 rad/s), and each index is offset by 0.27 rad
                // so particles spread around the ring.
                float a = u * (Data.A == (int)SpellEffect.Freeze ? .12f : .5f) + i * .27f;
                // OrbitItem particles drift outward along their direction and wrap every 0.45
                // units. For example, particle 0 is 0.3 out at u=1, reaches 0.45 at u=1.5 and
                // jumps back to the centre.
                particles[i].position = Data.A == (int)SpellEffect.OrbitItem
                    ? directions[i] * Mathf.Repeat(u * .3f + i * .1f, .45f)
                    : new Vector3(Mathf.Cos(a) * .7f, directions[i].y * .8f, Mathf.Sin(a) * .7f);
                // Size pulses between 0.03 and 0.055 with sin² of the orbit angle.
                particles[i].startSize = .03f + .025f * Mathf.Sin(a) * Mathf.Sin(a);
                particles[i].startColor = color;
                if (Data.A == (int)SpellEffect.IceRink || Data.A == (int)SpellEffect.Iceberg)
                {
                    // Offsetting each particle by the golden ratio spreads their phases evenly.
                    // The spoke angle steps by the golden angle in radians, spreading the spokes evenly
                    // around the circle.
                    float phase = Mathf.Repeat(u * .22f + i * .618034f, 1f);
                    float spoke = i * 2.39996f + u * .045f;
                    // Rink particles hug the rim at about 0.96 of the radius with a small wobble;
                    // iceberg particles spread from 0.76 to 1.14 of the radius as phase rises.
                    float radius = Data.Velocity.x * (Data.A == (int)SpellEffect.IceRink ? .96f + .025f * Mathf.Sin(i + u) : .76f + phase * .38f);
                    // Rink particles rise from 0.055 to 0.295. On the iceberg, every third
                    // particle stays low (up to 0.41) and the rest climb to the full height
                    // Velocity.y.
                    float height = Data.A == (int)SpellEffect.IceRink ? .055f + phase * .24f : i % 3 == 0 ? .06f + phase * .35f : phase * Data.Velocity.y;
                    particles[i].position = new Vector3(Mathf.Cos(spoke) * radius, height, Mathf.Sin(spoke) * radius);
                    // Each particle fades in and out across its phase, and everything fades over
                    // the final 1.2 s; for example, with 0.6 s left the alpha is halved.
                    float fade = Mathf.Sin(phase * Mathf.PI) * Mathf.Clamp01((float)(Data.Until - NetworkTime.time) / 1.2f);
                    // Every third particle is a large, faint haze (alpha 0.15); the others shrink
                    // from 0.065 to 0.025 as phase grows.
                    particles[i].startSize = i % 3 == 0 ? (Data.A == (int)SpellEffect.IceRink ? .11f : .24f) : .025f + .04f * (1f - phase);
                    particles[i].startColor = new Color(.55f, .86f, 1f, fade * (i % 3 == 0 ? .15f : .55f));
                }
                // Lifetimes are refreshed every frame, so the particles that SetParticles writes
                // never expire on their own.
                particles[i].remainingLifetime = 1f; particles[i].startLifetime = 1f;
            }
            ps.SetParticles(particles, particles.Length);
            if (label != null)
            {
                // With a label present, the whole aura is lifted 1.4 above the origin.
                transform.position = origin + Vector3.up * 1.4f;
                var cam = YAPYAP.CameraManager.Instance?.currentCamera ?? Camera.main; if (cam != null) label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position);
                if (Data.A == (int)SpellEffect.MultiplyResult)
                {
                    // For the first 0.85 s the label cycles through faces 1–6 at 24 steps per
                    // second (u=0.5 gives 12 % 6 + 1 = 1), then shows the rolled result B.
                    label.text = u < .85f ? (((int)(u * 24f)) % 6 + 1).ToString() : Data.B.ToString();
                    // The cube tumbles while the faces cycle and is hidden once the result shows.
                    if (cube != null) { cube.transform.localRotation = Quaternion.Euler(u * 330f, u * 420f, u * 200f); cube.SetActive(u < .85f); }
                }
            }
        }
        /// <summary>
        /// Frost kinds share the frost colour. LuckyOutcome picks a colour for B from 1 to 4, and
        /// any other B gets the dark red. Kinds not listed use SpellVfx.Luck.
        /// </summary>
        Color Tint => Data.A == (int)SpellEffect.Freeze || Data.A == (int)SpellEffect.IceRink || Data.A == (int)SpellEffect.Iceberg ? SpellVfx.Frost : Data.A == (int)SpellEffect.OrbitItem ? ExtraVisual.Tint(ExtraId.Orbit) : Data.A == (int)SpellEffect.Giant ? ExtraVisual.Tint(ExtraId.FishRain) : Data.A == (int)SpellEffect.LuckyOutcome ? (Data.B == 1 ? new Color(.4f,1.5f,.7f,.8f) : Data.B == 2 ? new Color(1.7f,.45f,.15f,.8f) : Data.B == 3 ? new Color(.4f,1.2f,1.5f,.8f) : Data.B == 4 ? new Color(1.8f,1.5f,.5f,.8f) : new Color(.8f,.2f,.25f,.7f)) : SpellVfx.Luck;
        /// <summary>
        /// The guard keeps the burst from playing twice when both Update and another caller end the
        /// aura.
        /// </summary>
        internal void Finish() { if (finishing) return; finishing = true; SpellVfx.Burst(transform.position, Tint, 1f); Destroy(gameObject); }
        void OnDestroy() { if (SpellVfx.Auras.TryGetValue(Key, out var current) && current == this) SpellVfx.Auras.Remove(Key); }
    }

    // Destroys the procedural mesh it holds together with its object.
    internal sealed class SpellMeshOwner : MonoBehaviour
    {
        internal Mesh Mesh;
        void OnDestroy() { if (Mesh != null) Destroy(Mesh); }
    }

    /// <summary>
    /// Names and word parts are fixed at construction, while charges, cooldowns, ranges and damage
    /// are read from Balance on each access.
    /// </summary>
    internal sealed class SpellDefinition
    {
        internal readonly SpellId Id; internal readonly WandKind Kind; internal readonly string Key;
        internal readonly string NameRu, NameEn, DescriptionRu; // descriptions are Russian-only
        internal readonly string RootRu, RootEn, EndingRu, EndingEn;
        internal YAPYAP.Spell Owner;
        /// <summary>
        /// A shallow copy carrying the owner, so the shared catalog entry itself never gains an
        /// owner and the trait factors apply per wand.
        /// </summary>
        internal SpellDefinition ForOwner(YAPYAP.Spell owner) { var copy = (SpellDefinition)MemberwiseClone(); copy.Owner = owner; return copy; }
        /// <summary>
        /// The key is built from the lower-cased Id; for example, IceRink gives
        /// "spell.icerink.name".
        /// </summary>
        internal string LocalName { get { return Loc.Text("spell." + Id.ToString().ToLowerInvariant() + ".name"); } }
        internal string LocalDescription { get { return BalanceDescriptions.Custom(this); } }
        /// <summary>
        /// These values are looked up by the Id's name on every read, so balance changes take
        /// effect without rebuilding definitions.
        /// </summary>
        internal int Charges { get { return Balance.I(Id.ToString(), "Charges"); } }
        internal float Cooldown { get { return Balance.F(Id.ToString(), "CastCooldownSeconds"); } }
        internal float Regen { get { return Balance.F(Id.ToString(), "ChargeRegenSeconds"); } }
        /// <summary>
        /// The optional base value is multiplied by the wand's LongRange factor; Radius works the
        /// same way with Wide.
        /// </summary>
        internal float Range { get { return Balance.Optional(Id.ToString(), "CastRange") * WandModifierSystem.Factor(Owner, WandTrait.LongRange); } }
        internal float Radius { get { return Balance.Optional(Id.ToString(), "Radius") * WandModifierSystem.Factor(Owner, WandTrait.Wide); } }
        internal float Duration
        {
            get
            {
                // Anchor and FrostBind durations ignore the wand's lasting trait.
                return Balance.Optional(Id.ToString(), "Duration") * (Id == SpellId.Anchor || Id == SpellId.FrostBind ? 1f : WandModifierSystem.Factor(Owner, WandTrait.Lasting));
            }
        }
        /// <summary>
        /// Math.Round rounds halves to even by default; for example, base 10 with factor 1.25 gives
        /// 12.5, which rounds to 12.
        /// </summary>
        internal int Damage { get { return (int)System.Math.Round(Balance.OptionalInt(Id.ToString(), "Damage") * WandModifierSystem.Factor(Owner, WandTrait.Powerful)); } }
        /// <summary>
        /// Key is the catalog prefix plus the upper-cased Id (IceRink gives YAPYAPEXP_ICERINK), so
        /// Find can match it. Root words depend on the wand kind, and any kind other than Reality
        /// or Frost gets the third pair.
        /// </summary>
        internal SpellDefinition(SpellId id, WandKind kind, string nameRu, string nameEn, string endingRu, string endingEn, string descriptionRu)
        { Id = id; Kind = kind; Key = "YAPYAPEXP_" + id.ToString().ToUpperInvariant(); NameRu = Loc.For("ru", nameRu); NameEn = Loc.For("en", nameEn); DescriptionRu = Loc.For("ru", descriptionRu); RootRu = kind == WandKind.Reality ? "РЕА" : kind == WandKind.Frost ? "НИВА" : "АЛЕА"; RootEn = kind == WandKind.Reality ? "REA" : kind == WandKind.Frost ? "NIVA" : "ALEA"; EndingRu = endingRu; EndingEn = endingEn; }
    }

    internal static class SpellCatalog
    {
        internal const string Prefix = "YAPYAPEXP_"; internal const int SpellsPerWand = 4;
        internal static readonly SpellDefinition[] Frost = new[] { new SpellDefinition(SpellId.FrostBind, WandKind.Frost, "spell.frostbind.name", "spell.frostbind.name", "СТАЗИС", "STASIS", "spell.frostbind.description"), new SpellDefinition(SpellId.IceRink, WandKind.Frost, "spell.icerink.name", "spell.icerink.name", "КАТОК", "RINK", "spell.icerink.description"), new SpellDefinition(SpellId.Iceberg, WandKind.Frost, "spell.iceberg.name", "spell.iceberg.name", "БЕРГ", "BERG", "spell.iceberg.description") };
        internal static readonly SpellDefinition[] Chaos = new[] { new SpellDefinition(SpellId.Multiply, WandKind.Chaos, "spell.multiply.name", "spell.multiply.name", "МУЛЬТИ", "MULTI", "spell.multiply.description"), new SpellDefinition(SpellId.ScoreLuck, WandKind.Chaos, "spell.scoreluck.name", "spell.scoreluck.name", "ФОРТИС", "FORTIS", "spell.scoreluck.description"), new SpellDefinition(SpellId.LuckyEscape, WandKind.Chaos, "spell.luckyescape.name", "spell.luckyescape.name", "ШАНС", "CHANCE", "spell.luckyescape.description") };
        internal static readonly SpellDefinition[] Reality = new[] { new SpellDefinition(SpellId.ReverseGravity, WandKind.Reality, "spell.reversegravity.name", "spell.reversegravity.name", "ГРАВИС", "GRAVIS", "spell.reversegravity.description"), new SpellDefinition(SpellId.Randomize, WandKind.Reality, "spell.randomize.name", "spell.randomize.name", "МУТО", "MUTO", "spell.randomize.description"), new SpellDefinition(SpellId.Portal, WandKind.Reality, "spell.portal.name", "spell.portal.name", "ПОРТА", "PORTA", "spell.portal.description"), new SpellDefinition(SpellId.Anchor, WandKind.Reality, "spell.anchor.name", "spell.anchor.name", "ЯКОРЬ", "ANCHOR", "spell.anchor.description") };
        /// <summary>
        /// Any kind other than Reality or Frost returns the Chaos list.
        /// </summary>
        internal static SpellDefinition[] For(WandKind kind) { return kind == WandKind.Reality ? Reality : kind == WandKind.Frost ? Frost : Chaos; }
        /// <summary>
        /// Keys that are null, empty or lack the prefix are rejected before scanning. The three
        /// lists are then searched in order, and null is returned when no key matches.
        /// </summary>
        internal static SpellDefinition Find(string key) { if (string.IsNullOrEmpty(key) || !key.StartsWith(Prefix, StringComparison.Ordinal)) return null; foreach (var def in Frost) if (def.Key == key) return def; foreach (var def in Chaos) if (def.Key == key) return def; foreach (var def in Reality) if (def.Key == key) return def; return null; }
        /// <summary>
        /// Both overloads roll from the Multiply balance section; this one passes stable = false.
        /// </summary>
        internal static int Roll(System.Random random) { return SpellRules.RollFace(random, "Multiply", false); }
        internal static int Roll(System.Random random, bool stable) { return SpellRules.RollFace(random, "Multiply", stable); }
        /// <summary>
        /// Faces 1–6 map to localized "die.N" text, and any other value gives an empty string.
        /// </summary>
        internal static string RollName(int face, bool russian) { return face >= 1 && face <= 6 ? Loc.For(russian ? "ru" : "en", "die." + face) : ""; }
    }
}
