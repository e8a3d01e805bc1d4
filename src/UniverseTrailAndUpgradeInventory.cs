/*
 * Adds two client-side features: a rotating particle galaxy drawn around a wand prop, and a player
 * inventory and walk speed that grow with upgrades. UniverseTrailSettings reads config values
 * once; UniverseTrail then builds its star pattern from UniverseGalaxyLayout and animates it each
 * frame. UpgradeInventory patches the inventory, the inventory UI and movement with Harmony, so
 * that fixed three-slot limits and the walk speed sum come from Capacity, LastSlot and ScaleSpeed.
 * UpgradeSlotRow holds the cloned extra slots in a row above the first three, and SlotNumberStyle
 * outlines their number labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using YAPYAP;
using Object = UnityEngine.Object;

namespace YAPYAPExpanded {
    /// <summary>
    /// Builds a fixed spiral star pattern in local space. Points are spread over the arms, and
    /// their radius grows with the square root of their order.
    /// </summary>
    internal static class UniverseGalaxyLayout {
        internal static GalaxyStar[] Create(int count, int arms, float inner, float outer, float thickness, float size) {
            // The accepted ranges match the MaxStars and Arms config ranges, so any configured
            // value passes this check. Other values throw.
            if (count < 48 || count > 240 || arms < 2 || arms > 6 || inner <= 0f || outer <= inner || thickness <= 0f || size <= 0f) throw new ArgumentOutOfRangeException("galaxy layout");
            GalaxyStar[] output = new GalaxyStar[count];
            // A fixed seed gives the same layout on every run and every client.
            System.Random random = new System.Random(4141);
            for (int i = 0; i < count; i++) {
                // For 160 stars, star 0 gets fraction 0.003125 and the last star gets 0.996875, so
                // no star sits exactly on the inner or outer radius.
                float fraction = (i + 0.5f) / count;
                // The square root spreads stars evenly by area rather than by radius. With inner
                // .085 and outer .165, star 0 lands at about .085 + .08 * .056 ≈ .0895.
                float radius = inner + (outer - inner) * (float)Math.Sqrt(fraction);
                // The arm is chosen by i modulo the arm count. The angle then sweeps 6.5 radians
                // from inner to outer, plus up to ±0.14 radians of random jitter.
                float angle = (i % arms) * Mathf.PI * 2f / arms + fraction * 6.5f + (float)(random.NextDouble() - 0.5) * .28f;
                float height = (float)(random.NextDouble() - 0.5) * thickness;
                float colour = (float)random.NextDouble();
                float bright = .45f + .70f * (float)random.NextDouble();
                // Every third star becomes a large, faint glow. Its size is 4.3 times the base and
                // its alpha is .30, instead of a random brightness with full alpha.
                bool glow = i % 3 == 0;
                // Every 19th star gets one fixed colour. Other stars blend between two tints by
                // the random colour value.
                output[i] = new GalaxyStar { X = (float)Math.Cos(angle) * radius, Y = height, Z = (float)Math.Sin(angle) * radius, R = i % 19 == 0 ? 1f : .32f + .44f * colour, G = i % 19 == 0 ? .82f : .55f - .28f * colour, B = i % 19 == 0 ? .45f : 1f, Size = size * (glow ? 4.3f : bright), Alpha = glow ? .30f : 1f };
            }
            return output;
        }
    }

    /// <summary>
    /// Created on a child of a NetworkPuppetWandProp. It fills a particle system only through
    /// SetParticles, so no particle is ever emitted by the system itself.
    /// </summary>
    internal sealed class UniverseTrail : MonoBehaviour {
        private ParticleSystem stars;
        private ParticleSystem.Particle[] particles;
        private Vector3[] positions;
        private Color[] colors;
        private float[] sizes;
        private NetworkPuppetWandProp owner;
        private ParticleSystemRenderer renderer;
        private Material material;
        private Texture2D texture;
        private Camera viewer;
        private float nextCamera;
        private float nextTick;
        private void Start() {
            owner = GetComponentInParent<NetworkPuppetWandProp>();
            // The component turns itself off when the feature is disabled, when no network client
            // is running, or when there is no wand prop parent. In those cases none of the fields
            // below are set, and LateUpdate returns at once because stars is null.
            if (!UniverseTrailSettings.Enabled || !NetworkClient.active || owner == null) { enabled = false; return; }
            // The particle shader from the Universal pipeline is tried first, then a sprite
            // shader. If neither is found or supported, the trail turns itself off.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported) { enabled = false; return; }
            // Queue 3000 is Unity's transparent queue. Together with SrcAlpha/One blending and
            // ZWrite off, this makes the stars additive.
            material = new Material(shader) { name = "Reality_OrbGalaxy", renderQueue = 3000 };
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            // Draws a 32×32 soft dot whose alpha is (1 − distance)². Near the centre, distance is
            // about .044 and alpha about .91; at the corners the value clamps to 0.
            texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color[] output = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
                float dx = (x + .5f) / 16f - 1f, dy = (y + .5f) / 16f - 1f;
                float intensity = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                output[y * 32 + x] = new Color(1f, 1f, 1f, intensity * intensity);
            }
            texture.SetPixels(output);
            texture.wrapMode = TextureWrapMode.Clamp;
            // Passing true as the second argument drops the CPU copy and makes the texture
            // non-readable once it is uploaded.
            texture.Apply(false, true);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which GetComponent
            // picks up below.
            stars = gameObject.AddComponent<ParticleSystem>();
            stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = stars.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // The particle budget must match the array length built below. Otherwise SetParticles
            // would drop stars.
            main.maxParticles = UniverseTrailSettings.MaxStars;
            main.startSpeed = 0f;
            // A very long lifetime with no emission keeps each star alive. LateUpdate also resets
            // the lifetime on every tick.
            main.startLifetime = 1000f;
            // Hierarchy scaling makes the model-metre sizes follow the staff's scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.cullingMode = ParticleSystemCullingMode.Pause;
            ParticleSystem.EmissionModule emission = stars.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = stars.shape;
            shape.enabled = false;
            ParticleSystem.CollisionModule collision = stars.collision;
            collision.enabled = false;
            renderer = GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.renderMode = ParticleSystemRenderMode.Billboard; // billboards keep the stars visible from any staff angle
            int count = UniverseTrailSettings.MaxStars;
            particles = new ParticleSystem.Particle[count];
            positions = new Vector3[count];
            colors = new Color[count];
            sizes = new float[count];
            // Max() keeps the outer radius at least .025 beyond the inner one, so Create's check
            // that outer is greater than inner holds.
            GalaxyStar[] source = UniverseGalaxyLayout.Create(count, UniverseTrailSettings.Arms, UniverseTrailSettings.InnerRadius, Mathf.Max(UniverseTrailSettings.InnerRadius + .025f, UniverseTrailSettings.OuterRadius), UniverseTrailSettings.Thickness, UniverseTrailSettings.StarSize);
            // The base positions, colours and sizes are kept apart from the particles, so each
            // tick can rebuild them from the unrotated layout.
            for (int i = 0; i < count; i++) { GalaxyStar star = source[i]; positions[i] = new Vector3(star.X, star.Y, star.Z); colors[i] = new Color(star.R, star.G, star.B, star.Alpha); sizes[i] = star.Size; }
            stars.Play();
        }

        private void LateUpdate() {
            if (stars == null) return;
            // Camera.main is looked up at most twice a second rather than every frame.
            if (Time.unscaledTime >= nextCamera) { viewer = Camera.main; nextCamera = Time.unscaledTime + .5f; }
            // Stars are drawn only when the prop is not Gone, the camera's culling mask includes
            // this layer, and the camera is within MaxDistance. The distance test compares squared
            // values to avoid a square root.
            bool visible = viewer != null && owner != null && owner.CurrentState.state != PropState.Gone && viewer.isActiveAndEnabled && (viewer.cullingMask & (1 << gameObject.layer)) != 0 && (viewer.transform.position - transform.position).sqrMagnitude < UniverseTrailSettings.MaxDistance * UniverseTrailSettings.MaxDistance;
            renderer.enabled = visible;
            // While hidden, the renderer is off and the particles are not rewritten.
            if (!visible || Time.time < nextTick) return;
            // With SampleRate 24, the stars update about every 0.042 seconds of game time, however
            // high the frame rate is.
            nextTick = Time.time + 1f / UniverseTrailSettings.SampleRate;
            // Tilt sets a fixed lean. Yaw grows by RotationSpeed degrees per second, so at 8 the
            // galaxy turns once every 45 seconds.
            Quaternion turn = Quaternion.Euler(UniverseTrailSettings.Tilt, Time.time * UniverseTrailSettings.RotationSpeed, 0f);
            for (int i = 0; i < particles.Length; i++) {
                particles[i].position = turn * positions[i];
                // The twinkle factor swings between .7 and 1.0. Each star's phase is offset by i *
                // .73, so the stars do not pulse together.
                Color colour = colors[i]; colour.a *= UniverseTrailSettings.Opacity * (.7f + .3f * Mathf.Sin(Time.time * 1.4f + i * .73f));
                particles[i].startColor = colour;
                particles[i].startSize = sizes[i];
                particles[i].remainingLifetime = 1000f;
                particles[i].startLifetime = 1000f;
                particles[i].velocity = Vector3.zero;
            }
            stars.SetParticles(particles, particles.Length);
        }

        private void OnEnable() { if (stars != null) stars.Play(); }
        /// <summary>
        /// Clearing on disable stops frozen stars from staying on screen. OnEnable restarts the
        /// system, and the next LateUpdate tick refills it.
        /// </summary>
        private void OnDisable() { if (stars != null) stars.Clear(); }
        /// <summary>
        /// The material and texture are made at runtime and are not destroyed with the GameObject,
        /// so they are freed here.
        /// </summary>
        private void OnDestroy() {
            if (material != null) Object.Destroy(material);
            if (texture != null) Object.Destroy(texture);
        }
    }

    /// <summary>
    /// These values are read once by Install and then read directly by every UniverseTrail, so an
    /// edit takes effect only after a restart.
    /// </summary>
    internal static class UniverseTrailSettings {
        internal static bool Enabled = true;
        internal static float InnerRadius = .085f, OuterRadius = .165f, Thickness = .016f, Opacity = .52f, MaxDistance = 35f, SampleRate = 24f, StarSize = .009f;
        internal static float RotationSpeed = 8f;
        internal static float Tilt = 64f;
        internal static int MaxStars = 160, Arms = 4;
        internal static void Install(ConfigFile c) {
            Enabled = c.Bind("Visuals.UniverseGalaxy", "Enabled", true, "Local cosmetic galaxy around the approved Reality staff orb. Does not change its geometry or gameplay. Restart after editing.").Value;
            InnerRadius = N(c, "Visuals.UniverseGalaxy", "InnerRadius", .085f, .08f, .11f, "Inner empty region in model metres; keeps the orb and decorations visible.");
            OuterRadius = N(c, "Visuals.UniverseGalaxy", "OuterRadius", .165f, .14f, .22f, "Outer spiral arm radius in model metres.");
            Thickness = N(c, "Visuals.UniverseGalaxy", "Thickness", .016f, .005f, .035f, "Volumetric star layer thickness in model metres; the galaxy is not a flat billboard.");
            Opacity = N(c, "Visuals.UniverseGalaxy", "Opacity", .52f, .1f, .7f, "Maximum star transparency. Does not alter the model materials.");
            MaxDistance = N(c, "Visuals.UniverseGalaxy", "MaxDistance", 35f, 5f, 60f, "Camera distance beyond which the local galaxy is hidden.");
            SampleRate = N(c, "Visuals.UniverseGalaxy", "SampleRate", 24f, 10f, 40f, "Maximum local particle animation updates per second.");
            StarSize = N(c, "Visuals.UniverseGalaxy", "StarSize", .009f, .003f, .018f, "Typical small star size in model metres.");
            RotationSpeed = N(c, "Visuals.UniverseGalaxy", "RotationSpeed", 8f, 0f, 25f, "Galaxy rotation degrees per second around the staff orb.");
            Tilt = N(c, "Visuals.UniverseGalaxy", "Tilt", 64f, 30f, 80f, "Galaxy plane tilt in degrees relative to the staff.");
            MaxStars = c.Bind("Visuals.UniverseGalaxy", "MaxStars", 160, new ConfigDescription("Hard particle budget per visible staff. Local only; restart after editing.", new AcceptableValueRange<int>(48, 240))).Value;
            Arms = c.Bind("Visuals.UniverseGalaxy", "Arms", 4, new ConfigDescription("Number of local spiral arms. Restart after editing.", new AcceptableValueRange<int>(2, 6))).Value;
        }
        /// <summary>
        /// Binds a float with a range. The note about restarting is added to each description.
        /// </summary>
        private static float N(ConfigFile c, string s, string k, float d, float min, float max, string text) { return c.Bind(s, k, d, new ConfigDescription(text + " Local only; restart after editing.", new FiniteRange(min, max, d))).Value; }
        /// <summary>
        /// A plain range check would clamp NaN or infinity into an unpredictable value. This range
        /// rejects them and returns the default instead.
        /// </summary>
        private sealed class FiniteRange : AcceptableValueRange<float> {
            private readonly float fallback;
            internal FiniteRange(float a, float b, float d) : base(a, b) { fallback = d; }
            public override object Clamp(object v) { float f = (float)v; return float.IsNaN(f) || float.IsInfinity(f) ? fallback : base.Clamp(v); }
            public override bool IsValid(object v) { float f = (float)v; return !float.IsNaN(f) && !float.IsInfinity(f) && base.IsValid(v); }
        }
    }

    internal static class UpgradeInventory {
        /// <summary>
        /// Each of these inventory methods must contain a fixed 3 that Install can replace. Install
        /// throws if any of them is missing.
        /// </summary>
        internal static readonly string[] CapacityMethods = { "OnStartServer", "OnStartClient", "ServerSerializeToKvp", "ServerTryRestoreFromKvp", "IsFull", "ServerTryAddItem", "ServerAddItemToSlot",
            "ServerRemoveFromSlot", "SelectSlotWithMainHand", "UserCode_CmdMoveItemInInventory__UInt32__Int32", "UserCode_CmdSwapSlotWithRightHand__Int32", "UserCode_CmdCycleSlot__Boolean" };
        /// <summary>
        /// Private fields and properties are looked up by name once. The hooks below use them to
        /// read the UI slot array and the player's rigidbody.
        /// </summary>
        private static readonly FieldInfo Slots = typeof(UIInventory).GetField("inventorySlots", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerInventory = typeof(UIInventory).GetField("_playerInventory", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo MovementBody = typeof(BaseControllerComponent).GetProperty("Rigidbody", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Install(Harmony harmony) {
            // The same transpiler is applied to every listed method. ExpandCapacity decides by the
            // method name whether a 2 is also replaced.
            foreach (string name in CapacityMethods) harmony.Patch(AccessTools.Method(typeof(PawnInventory), name) ?? throw new MissingMethodException(name), transpiler: new HarmonyMethod(typeof(UpgradeInventory), nameof(ExpandCapacity)));
            // This runs before restoring saved items, so that the upgrade slots exist before items
            // are placed into them.
            harmony.Patch(AccessTools.Method(typeof(PawnInventory), "ServerTryRestoreFromKvp"), prefix: new HarmonyMethod(typeof(UpgradeInventory), nameof(BeforeRestore)));
            harmony.Patch(AccessTools.Method(typeof(UIInventory), "RefreshInventoryDisplay"), prefix: new HarmonyMethod(typeof(UpgradeInventory), nameof(RefreshSlots)));
            harmony.Patch(AccessTools.Method(typeof(UIInventory), "IsMouseOverUI"), postfix: new HarmonyMethod(typeof(UpgradeInventory), nameof(ExtraSlotHover)));
            harmony.Patch(AccessTools.Method(typeof(ControllerMovementComponent), "FixedUpdateComponent"), transpiler: new HarmonyMethod(typeof(UpgradeInventory), nameof(MovementSpeed)));
        }

        /// <summary>
        /// Returns 3 when the inventory is null. Otherwise it adds the upgrade capacity to the
        /// extra progression slots, but never returns less than the number of items held. For
        /// example, 4 from upgrades, 1 extra slot and 3 items gives 5.
        /// </summary>
        internal static int Capacity(PawnInventory inventory) {
            if (inventory == null) return 3;
            Pawn pawn = inventory.GetComponent<Pawn>();
            return Math.Max(UpgradeRules.Capacity(CharacterUpgrades.Levels(pawn).Inventory) + PlayerProgression.ExtraSlots(pawn), inventory.Items.Count);
        }
        internal static int LastSlot(PawnInventory inventory) { return Capacity(inventory) - 1; }
        private static void BeforeRestore(PawnInventory __instance) { CharacterUpgrades.EnsureSlots(__instance.GetComponent<Pawn>()); }

        // Replace every baked-in three-slot ceiling used by item movement, secondary hand, and slot switching.
        internal static IEnumerable<CodeInstruction> ExpandCapacity(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            bool lastIndex = __originalMethod.Name == "ServerSerializeToKvp" || __originalMethod.Name == "ServerTryRestoreFromKvp" || __originalMethod.Name == "UserCode_CmdCycleSlot__Boolean";
            int replacements = 0;
            List<CodeInstruction> code = instructions.ToList();
            for (int index = 0; index < code.Count; index++) {
                CodeInstruction instruction = code[index];
                bool writesIndex = index + 1 < code.Count && code[index + 1].operand is MethodInfo target && ((target.DeclaringType == typeof(Mathf) && target.Name == "Clamp") || target.Name == "set_NetworkCurrentMainHandSlot");
                bool capacity = instruction.LoadsConstant(3) || (lastIndex && writesIndex && instruction.LoadsConstant(2));
                if (capacity) {
                    // The original instruction is copied so that any branch labels on it carry
                    // over to the new ldarg.0. Jumps to that spot still land correctly.
                    CodeInstruction loadThis = new CodeInstruction(instruction);
                    // ldarg.0 loads the PawnInventory instance, and the static call that follows
                    // takes it as its argument.
                    loadThis.opcode = OpCodes.Ldarg_0;
                    loadThis.operand = null;
                    yield return loadThis;
                    yield return new CodeInstruction(OpCodes.Call, typeof(UpgradeInventory).GetMethod(instruction.LoadsConstant(3) ? nameof(Capacity) : nameof(LastSlot), BindingFlags.Static | BindingFlags.NonPublic));
                    replacements++;
                } else yield return instruction;
            }
            // The check runs after the last instruction is yielded. If nothing matched, the
            // exception makes the patch fail instead of leaving the limit at three.
            if (replacements == 0) throw new InvalidOperationException("Inventory capacity IL changed: " + __originalMethod.Name);
        }

        /// <summary>
        /// After the Add that directly follows the AdditiveWalkSpeed getter, the summed speed is
        /// passed through ScaleSpeed. ScaleSpeed leaves one float on the stack, so the code after
        /// it runs unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> MovementSpeed(IEnumerable<CodeInstruction> instructions) {
            bool found = false, additive = false;
            foreach (CodeInstruction input in instructions) {
                yield return input;
                if (additive && input.opcode == OpCodes.Add) {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, typeof(UpgradeInventory).GetMethod(nameof(ScaleSpeed), BindingFlags.Static | BindingFlags.NonPublic));
                    found = true;
                }
                // The flag is set again after every instruction, so only an Add right after the
                // getter call matches.
                additive = input.operand is MethodInfo source && source.Name == "get_AdditiveWalkSpeed";
            }
            if (!found) throw new InvalidOperationException("Player speed IL changed");
        }

        /// <summary>
        /// Until BalanceSync reports that gameplay is ready, the speed passes through unchanged.
        /// After that it is multiplied by the upgrade factor and the progression factor. For
        /// example, factors of 1.1 and 1 turn 4 into 4.4.
        /// </summary>
        internal static float ScaleSpeed(float value, ControllerMovementComponent movement) {
            Rigidbody body = MovementBody.GetValue(movement) as Rigidbody;
            Pawn pawn = body != null ? body.GetComponentInParent<Pawn>() : null;
            return BalanceSync.GameplayReady ? value * UpgradeRules.Speed(CharacterUpgrades.Levels(pawn).Speed) * PlayerProgression.Speed(pawn) : value;
        }

        /// <summary>
        /// Runs before the display refresh. It clones slots so that every held item has a UI slot,
        /// and hides slots beyond what is needed.
        /// </summary>
        private static void RefreshSlots(UIInventory __instance) {
            var inventory = PlayerInventory.GetValue(__instance) as PawnInventory;
            if (inventory == null) return;
            var slots = Slots.GetValue(__instance) as UIInventorySlot[];
            if (slots == null || slots.Length == 0) return;
            // The count here comes from the number of items rather than Capacity, and never drops
            // below the three built-in slots.
            int needed = Math.Max(3, inventory.Items.Count);
            UpgradeSlotRow row = __instance.GetComponent<UpgradeSlotRow>();
            if (slots.Length < needed) {
                if (row == null) row = __instance.gameObject.AddComponent<UpgradeSlotRow>();
                row.EnsureRoot(slots[2].transform.parent);
                var list = new List<UIInventorySlot>(slots);
                // The third built-in slot serves as the template, and its parent hosts the extra
                // row.
                UIInventorySlot template = slots[2];
                while (list.Count < needed) {
                    // With 5 items and 3 slots, this loop clones slots at index 3 and 4, labels
                    // them "4" and "5", and initializes them with those indexes.
                    UIInventorySlot extra = Object.Instantiate(template, row.Root);
                    extra.name = "YAPYAPExpanded_InventorySlot_" + list.Count;
                    extra.Initialize(list.Count, __instance);
                    extra.ClearSlot();
                    // Only labels that read "3" are renumbered. Each gets an outline style.
                    foreach (TMP_Text text in extra.GetComponentsInChildren<TMP_Text>(true)) if (text.text?.Trim() == "3") { text.text = (list.Count + 1).ToString(); text.gameObject.AddComponent<SlotNumberStyle>().Setup(text); }
                    list.Add(extra);
                }
                slots = list.ToArray();
                // The larger array is written back, so the original refresh code iterates over the
                // extra slots as well.
                Slots.SetValue(__instance, slots);
            }
            for (int index = 0; index < slots.Length; index++) slots[index].gameObject.SetActive(index < needed);
            if (row != null) { row.Slots = slots; row.Arrange(); }
        }

        /// <summary>
        /// The pointer counts as over the UI when the built-in check says so or when it is over the
        /// extra row. This postfix never turns a true result into false.
        /// </summary>
        private static void ExtraSlotHover(UIInventory __instance, ref bool __result) {
            UpgradeSlotRow row = __instance.GetComponent<UpgradeSlotRow>();
            if (!__result && row != null) __result = row.ContainsPointer();
        }
    }

    /// <summary>
    /// Gives a renumbered label its own copy of the font material with an outline. Other labels
    /// that share the font keep their look.
    /// </summary>
    internal sealed class SlotNumberStyle : MonoBehaviour {
        private Material material;
        internal void Setup(TMP_Text label) {
            if (label.fontSharedMaterial == null) return;
            material = new Material(label.fontSharedMaterial) { name = "ExpandedSlotNumber" };
            if (material.HasProperty("_OutlineColor")) material.SetColor("_OutlineColor", new Color(.025f, .015f, .07f, 1f));
            if (material.HasProperty("_OutlineWidth")) material.SetFloat("_OutlineWidth", .18f);
            material.EnableKeyword("OUTLINE_ON");
            label.fontSharedMaterial = material;
            label.UpdateMeshPadding();
        }
        private void OnDestroy() { if (material != null) Object.Destroy(material); }
    }

    /// <summary>
    /// Holds the extra slots (index 3 and up) in a centred row above the built-in three. It
    /// arranges them again every frame, so the row follows any change in the built-in layout.
    /// </summary>
    internal sealed class UpgradeSlotRow : MonoBehaviour {
        internal RectTransform Root;
        internal UIInventorySlot[] Slots;
        private readonly Vector3[] corners = new Vector3[4];
        internal void EnsureRoot(Transform parent) {
            if (Root != null) return;
            Root = new GameObject("YAPYAPExpanded_ExtraSlotRow", typeof(RectTransform), typeof(LayoutElement)).GetComponent<RectTransform>();
            Root.SetParent(parent, false);
            // Ignoring layout stops the parent layout group from placing the row, so Arrange alone
            // decides its position.
            Root.GetComponent<LayoutElement>().ignoreLayout = true;
            Root.pivot = Root.anchorMin = Root.anchorMax = new Vector2(.5f, .5f);
        }
        private void LateUpdate() { Arrange(); }

        internal void Arrange() {
            // With three slots or fewer there is nothing to arrange.
            if (Root == null || Slots == null || Slots.Length <= 3) return;
            int count = 0;
            for (int index = 3; index < Slots.Length; index++) if (Slots[index].gameObject.activeSelf) count++;
            Root.gameObject.SetActive(count > 0);
            if (count == 0) return;
            // Every slot corner is converted into the parent's local space, so the built-in slots
            // and the row are measured in the same frame of reference.
            Transform owner = Root.parent;
            float left = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity, width = 0f, height = 0f;
            for (int index = 0; index < 3; index++) {
                ((RectTransform)Slots[index].transform).GetWorldCorners(corners);
                float slotLeft = float.PositiveInfinity, slotRight = float.NegativeInfinity, slotBottom = float.PositiveInfinity, slotTop = float.NegativeInfinity;
                foreach (Vector3 corner in corners) { Vector3 local = owner.InverseTransformPoint(corner); slotLeft = Mathf.Min(slotLeft, local.x); slotRight = Mathf.Max(slotRight, local.x); slotBottom = Mathf.Min(slotBottom, local.y); slotTop = Mathf.Max(slotTop, local.y); }
                left = Mathf.Min(left, slotLeft); right = Mathf.Max(right, slotRight); top = Mathf.Max(top, slotTop); width = Mathf.Max(width, slotRight - slotLeft); height = Mathf.Max(height, slotTop - slotBottom);
            }
            // A slot under one unit in size means the built-in layout has not been built yet, so
            // arranging waits for a later frame.
            if (width < 1f || height < 1f) return;
            const float gap = 8f;
            // With two extra slots 60 wide and an 8 gap, the row is 128 wide. It sits one gap
            // above the tallest built-in slot and is centred over them.
            Root.sizeDelta = new Vector2(count * width + (count - 1) * gap, height);
            Root.localPosition = new Vector3((left + right) / 2f, top + gap + height / 2f, 0f);
            int position = 0;
            for (int index = 3; index < Slots.Length; index++) {
                var rectTransform = (RectTransform)Slots[index].transform;
                if (!rectTransform.gameObject.activeSelf) continue;
                rectTransform.pivot = rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(.5f, .5f);
                rectTransform.localScale = Vector3.one;
                rectTransform.localRotation = Quaternion.identity;
                rectTransform.sizeDelta = new Vector2(width, height);
                // Only active slots take a position, so hidden slots leave no gaps in the row.
                rectTransform.anchoredPosition = new Vector2(SlotOffset(position++, count, width, gap), 0f);
            }
        }

        /// <summary>
        /// Returns the centre of slot index when count slots are spread evenly around zero. For
        /// count 2, width 60 and gap 8, the results are −34 and 34.
        /// </summary>
        internal static float SlotOffset(int index, int count, float width, float gap) { return (index - (count - 1) * .5f) * (width + gap); }

        internal bool ContainsPointer() {
            if (Root == null || !Root.gameObject.activeInHierarchy) return false;
            Canvas canvas = Root.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas needs a null camera for the hit test. Other canvas
            // modes use the canvas's own camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(Root, Input.mousePosition, camera);
        }
        /// <summary>
        /// The row object is a child of the built-in slot parent rather than of this component, so
        /// it is destroyed here explicitly.
        /// </summary>
        private void OnDestroy() { if (Root != null) Object.Destroy(Root.gameObject); }
    }
}
