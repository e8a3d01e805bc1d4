/*
 * Reverses gravity for bodies inside timed spherical zones and makes player controllers and the
 * camera behave correctly while upside down. On the server, FixedUpdate scans each zone every
 * physics tick. It claims qualifying rigidbodies, records their original rotation and motion
 * flags, and rolls them 180°. It then pushes them with twice the inverse of gravity. Bodies that
 * leave every zone are released and restored. Inverted pawns are tracked by netId in Inverted and
 * announced to clients with ReleaseEvent messages, which Receive applies. Harmony patches from
 * Install replace up, down and gravity inside the controller code, so grounding, jumping, turning,
 * leaning, steering and the camera follow the flipped frame. Clear undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
internal sealed partial class LocalGravitySystem
{
    /// <summary>
    /// Each claimed body maps to the state saved before claiming, which Release restores; being
    /// present here is also enough for BodyGravity to report reversed gravity.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Rigidbody, Claim> Claims = new();
    private static readonly HashSet<uint> Inverted = new();
    /// <summary>
    /// Read and negated around each jump component tick by JumpGravity and RestoreJumpGravity.
    /// </summary>
    private static readonly FieldInfo JumpForceField = typeof(ControllerJumpComponent).GetField("_gravitationalForce", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// On clients, maps an inverted netId to the network time its inversion lapses; client
    /// FixedUpdate releases entries whose time has passed, unless a new message renews them first.
    /// </summary>
    private static readonly Dictionary<uint, double> RemoteUntil = new();
    internal static Vector3 BodyGravity(Rigidbody body) { return Claims.ContainsKey(body) || IsInverted(body.GetComponentInParent<Pawn>()) ? -Physics.gravity : Physics.gravity; }
    /// <summary>
    /// Returns false with every out value false when the body is not claimed.
    /// </summary>
    internal static bool TryOriginalMotion(Rigidbody body, out bool gravity, out bool kinematic, out bool upright)
    { if (Claims.TryGetValue(body, out Claim c)) { gravity = c.Gravity; kinematic = c.Kinematic; upright = c.NpcUpright; return true; } gravity = kinematic = upright = false; return false; }
    internal static bool IsInverted(Pawn pawn) { return pawn != null && Inverted.Contains(pawn.netId); }
    /// <summary>
    /// Replaces any zone the pawn already owns; at network time 100 with duration 8 the zone ends
    /// at 108.
    /// </summary>
    internal static bool Create(Pawn pawn, float radius, float duration) { Zones[pawn.netId] = new Zone { Owner = pawn.netId, Radius = radius, Until = NetworkTime.time + duration }; return true; }
    /// <summary>
    /// Resolves the pawn behind any patched instance, trying direct pawns, controller states,
    /// components, then a reflected State property; a null result reads as not inverted everywhere.
    /// </summary>
    private static Pawn PawnOf(object component)
    {
        if (component is Pawn direct) return direct;
        if (component is ControllerState state) return state.Pawn;
        if (component is Component c) return c.GetComponentInParent<Pawn>();
        return AccessTools.Property(component.GetType(), "State")?.GetValue(component) is ControllerState owner ? owner.Pawn : null;
    }
    /// <summary>
    /// Applies plain transpilers first, then the prefix, postfix and finalizer patches on specific
    /// methods.
    /// </summary>
    internal static void Install(Harmony h)
    {
        GravityLandingSafety.Install(h);
        // Every declared, non-generic instance method with a body whose name is in the list gets
        // DirectionPatch, including all overloads sharing a name, so Ldarg_0 in the rewrite always
        // loads the instance.
        foreach (Type type in new[] { typeof(ControllerGroundingComponent), typeof(ControllerRideHeightComponent), typeof(ControllerJumpComponent), typeof(ControllerMovementComponent), typeof(PawnControllerStateMachine), typeof(ControllerStateMoveJump) })
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (method.GetMethodBody() != null && !method.IsGenericMethod && new[] { "Initialize", "FixedUpdateState", "ComputeGroundHit", "HandleGroundCheck", "MaintainHeight", "ComputeLockedCrouch", "IsLockedCrouch", "PerformJump", "HandleFalling", "HandleRising", "UpdateJumpState", "FixedUpdateComponent", "HandleRotation", "SvFixedUpdateGroundDownwardsForce" }.Contains(method.Name))
                    h.Patch(method, transpiler: new HarmonyMethod(typeof(LocalGravitySystem), nameof(DirectionPatch)));
        // A prefix, so the ray direction is replaced before ComputeGroundHit uses it.
        h.Patch(AccessTools.Method(typeof(ControllerGroundingComponent), nameof(ControllerGroundingComponent.ComputeGroundHit)), new HarmonyMethod(typeof(LocalGravitySystem), nameof(GroundRay)));
        // The negated jump force is put back by a finalizer, so it is restored even when
        // FixedUpdateComponent throws.
        h.Patch(AccessTools.Method(typeof(ControllerJumpComponent), nameof(ControllerJumpComponent.FixedUpdateComponent)), new HarmonyMethod(typeof(LocalGravitySystem), nameof(JumpGravity)), null, null, new HarmonyMethod(typeof(LocalGravitySystem), nameof(RestoreJumpGravity)));
        h.Patch(AccessTools.Method(typeof(ControllerMovementComponent), nameof(ControllerMovementComponent.HandleRotation)), new HarmonyMethod(typeof(LocalGravitySystem), nameof(Rotate)));
        h.Patch(AccessTools.Method(typeof(PawnCamera), nameof(PawnCamera.UpdateTargets)), postfix: new HarmonyMethod(typeof(LocalGravitySystem), nameof(OrientCameraTargets)));
        h.Patch(AccessTools.Method(typeof(CinemachinePanTilt), "GetReferenceFrame"), postfix: new HarmonyMethod(typeof(LocalGravitySystem), nameof(GravityReference)));
        h.Patch(AccessTools.Method(typeof(CinemachineBrain), nameof(CinemachineBrain.ManualUpdate)), new HarmonyMethod(typeof(LocalGravitySystem), nameof(CameraGravity)));
        h.Patch(AccessTools.Method(typeof(ControllerMovementComponent), "AdjustInputToFaceCamera"), new HarmonyMethod(typeof(LocalGravitySystem), nameof(MoveInput)));
        // Same prefix and finalizer pairing as the jump patch, here around the settings lean
        // factor.
        h.Patch(AccessTools.Method(typeof(ControllerMovementComponent), nameof(ControllerMovementComponent.FixedUpdateComponent)), new HarmonyMethod(typeof(LocalGravitySystem), nameof(LeanBegin)), null, null, new HarmonyMethod(typeof(LocalGravitySystem), nameof(LeanEnd)));
    }
    /// <summary>
    /// Holds the body's rotation and motion flags at claim time, plus the NPC and its
    /// forceUprightOnNavigationDisabled value when the body belongs to one.
    /// </summary>
    private sealed class Claim { internal Rigidbody Body; internal Quaternion Rotation; internal bool Gravity, Kinematic; internal NpcBehaviour Npc; internal bool NpcUpright; }

    /// <summary>
    /// Rewrites IL so that Vector3.up, Vector3.down and Physics.gravity become Up, Down and Gravity
    /// of the instance. Vertical speeds and the jump Sqrt result pass through Vertical. Rotations
    /// from Quaternion.Euler in the jump state pass through UprightFrame.
    /// </summary>
    private static IEnumerable<CodeInstruction> DirectionPatch(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = source.ToList();
        // These two methods are passed through unchanged.
        if (__originalMethod.DeclaringType == typeof(PawnControllerStateMachine) && (__originalMethod.Name == nameof(PawnControllerStateMachine.GetCapsuleBottomPoint) || __originalMethod.Name == nameof(PawnControllerStateMachine.GetActiveCapsuleOrigin))) { foreach (CodeInstruction i in code) yield return i; yield break; }
        bool jump = __originalMethod.DeclaringType == typeof(ControllerJumpComponent);
        bool perform = jump && __originalMethod.Name == nameof(ControllerJumpComponent.PerformJump);
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction c = code[i]; string helper = null;
            if (c.operand is MethodInfo vector && vector.DeclaringType == typeof(Vector3)) helper = vector.Name == "get_up" ? "Up" : vector.Name == "get_down" ? "Down" : null;
            // Gravity is left unreplaced in PerformJump and the jump component's Initialize, so
            // those keep the world gravity value.
            if (!perform && !(jump && __originalMethod.Name == nameof(ControllerJumpComponent.Initialize)) && c.operand is MethodInfo gravity && gravity.DeclaringType == typeof(Physics) && gravity.Name == "get_gravity") helper = "Gravity";
            // The replacement moves the getter's labels and exception blocks onto the new Ldarg_0,
            // so branches into it still land. The helper leaves a Vector3 on the stack just as the
            // getter did.
            if (helper != null) { CodeInstruction loadInstance = new(OpCodes.Ldarg_0); CopyLabels(c, loadInstance); loadInstance.blocks.AddRange(c.blocks); yield return loadInstance; yield return new CodeInstruction(OpCodes.Call, typeof(LocalGravitySystem).GetMethod(helper, BindingFlags.Static|BindingFlags.NonPublic)); continue; }
            yield return c;
            // UprightFrame pops the Euler result and the instance and pushes a Quaternion back, so
            // the stack stays balanced.
            if (__originalMethod.DeclaringType == typeof(ControllerStateMoveJump) && c.operand is MethodInfo euler && euler.DeclaringType == typeof(Quaternion) && euler.Name == "Euler") { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, typeof(LocalGravitySystem).GetMethod(nameof(UprightFrame), BindingFlags.Static|BindingFlags.NonPublic)); }
            bool verticalSpeed = c.opcode == OpCodes.Ldfld && c.operand is FieldInfo velocity && velocity.DeclaringType == typeof(Vector3) && velocity.Name == "y";
            bool jumpSpeed = perform && c.operand is MethodInfo sqrt && sqrt.DeclaringType == typeof(Mathf) && sqrt.Name == "Sqrt";
            // A y read after get_linearVelocity, any Vector3.y read in the ride-height component,
            // and the Sqrt in PerformJump each gain a Vertical call that negates the float for
            // inverted pawns.
            if (jumpSpeed || (verticalSpeed && (i > 0 && code[i - 1].operand is MethodInfo speed && speed.Name == "get_linearVelocity" || __originalMethod.DeclaringType == typeof(ControllerRideHeightComponent)))) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, typeof(LocalGravitySystem).GetMethod(nameof(Vertical), BindingFlags.Static|BindingFlags.NonPublic)); }
        }
    }
    /// <summary>
    /// For inverted pawns, returns a rotation facing the body's horizontal forward with world down
    /// as up. When that forward is nearly vertical (squared length at most 0.001), it instead rolls
    /// the native rotation 180° about its forward.
    /// </summary>
    private static Quaternion UprightFrame(Quaternion native, object state) { Pawn pawn = PawnOf(state); if (!IsInverted(pawn) || pawn.Rigidbody == null) return native; Vector3 f = Vector3.ProjectOnPlane(pawn.Rigidbody.rotation * Vector3.forward, Vector3.down); return f.sqrMagnitude <= .001f ? native * Quaternion.AngleAxis(180, Vector3.forward) : Quaternion.LookRotation(f, Vector3.down); }
    /// <summary>
    /// Labels are appended through reflection on CodeInstruction's labels field, keeping any labels
    /// the target already had.
    /// </summary>
    private static void CopyLabels(CodeInstruction source, CodeInstruction target) { FieldInfo labels = typeof(CodeInstruction).GetField("labels"); System.Collections.IList from = (System.Collections.IList)labels.GetValue(source), to = (System.Collections.IList)labels.GetValue(target); foreach (object label in from) to.Add(label); }
    private static float Vertical(float v, object c) { return IsInverted(PawnOf(c)) ? -v : v; }
    internal static Vector3 Up(object c) { return IsInverted(PawnOf(c)) ? Vector3.down : Vector3.up; }
    private static Vector3 Down(object c) { return -Up(c); }
    private static Vector3 Gravity(object c) { return IsInverted(PawnOf(c)) ? -Physics.gravity : Physics.gravity; }
    /// <summary>
    /// Points the cached ground ray along Down, so inverted pawns probe toward the ceiling.
    /// </summary>
    private static void GroundRay(ControllerGroundingComponent __instance) { FieldInfo f = AccessTools.Field(typeof(ControllerGroundingComponent), "_groundRay"); Ray r = (Ray)f.GetValue(__instance); r.direction = Down(__instance); f.SetValue(__instance, r); }
    private struct JumpForceScope { internal Vector3 Original; internal bool Applied; }
    private static void JumpGravity(ControllerJumpComponent __instance, out JumpForceScope __state) { __state = default; if (!IsInverted(PawnOf(__instance))) return; __state.Original = (Vector3)JumpForceField.GetValue(__instance); __state.Applied = true; JumpForceField.SetValue(__instance, -__state.Original); }
    /// <summary>
    /// The original is written back only if the field still holds the negated value, so a value the
    /// method itself changed during the tick is kept.
    /// </summary>
    private static Exception RestoreJumpGravity(ControllerJumpComponent __instance, JumpForceScope __state, Exception __exception) { if (__state.Applied && (Vector3)JumpForceField.GetValue(__instance) == -__state.Original) JumpForceField.SetValue(__instance, __state.Original); return __exception; }
    /// <summary>
    /// Replaces turning for inverted pawns: a positive RotationLock blocks turning, and a near-zero
    /// horizontal direction leaves the rotation as is. Otherwise the body faces the direction with
    /// down as up. Returning false skips the original whenever inverted.
    /// </summary>
    private static bool Rotate(ControllerMovementComponent __instance, Vector3 __0) { Pawn pawn = PawnOf(__instance); if (!IsInverted(pawn)) return true; if (__instance.RotationLock > 0) return false; Vector3 f = Vector3.ProjectOnPlane(__0, Vector3.down); if (f.sqrMagnitude > .001f) pawn.Rigidbody.MoveRotation(Quaternion.LookRotation(f, Vector3.down)); return false; }
    /// <summary>
    /// Builds camera-relative movement in the flipped frame. If the camera looks forward along +z,
    /// Cross(down, forward) is (-1,0,0), so input (1,0) moves toward world -x. That matches screen
    /// right once the camera is rolled 180°. A near-vertical camera falls back to the pawn's
    /// forward.
    /// </summary>
    private static bool MoveInput(ControllerMovementComponent __instance, Vector2 __0, ref Vector3 __result) { if (!IsInverted(PawnOf(__instance)) || CameraManager.Instance == null) return true; Camera camera = CameraManager.Instance.MainCamera; if (camera == null) return true; Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.down).normalized; if (forward.sqrMagnitude < .01f) forward = PawnOf(__instance).transform.forward; __result = Vector3.Cross(Vector3.down, forward).normalized * __0.x + forward * __0.y; return false; }
    /// <summary>
    /// Stores the settings' lean factor and forces it negative for inverted pawns; the settings
    /// object is reached through reflection on every call.
    /// </summary>
    private static void LeanBegin(ControllerMovementComponent __instance, out float __state) { object settings = AccessTools.Field(typeof(ControllerMovementComponent), "_settings").GetValue(__instance); FieldInfo f = AccessTools.Field(settings.GetType(), "leanFactor"); __state = (float)f.GetValue(settings); if (IsInverted(PawnOf(__instance))) f.SetValue(settings, -Mathf.Abs(__state)); }
    /// <summary>
    /// Always writes the stored factor back, inverted or not, including after an exception.
    /// </summary>
    private static Exception LeanEnd(ControllerMovementComponent __instance, float __state, Exception __exception) { object settings = AccessTools.Field(typeof(ControllerMovementComponent), "_settings").GetValue(__instance); if (settings != null) AccessTools.Field(settings.GetType(), "leanFactor").SetValue(settings, __state); return __exception; }
    /// <summary>
    /// While a world-up override is active, the main virtual camera's pan and tilt use the flipped
    /// up transform as their reference frame.
    /// </summary>
    private static void GravityReference(CinemachinePanTilt __instance, ref Quaternion __result) { if (gravityBrain != null && gravityUp != null && CameraManager.Instance != null && __instance.VirtualCamera == CameraManager.Instance.cinemachineCam) __result = gravityUp.rotation; }
    /// <summary>
    /// Camera state shared by CameraGravity, GravityReference and RestoreCamera; cameraInverted
    /// records whether the 180° camera roll has been applied.
    /// </summary>
    private static CinemachineBrain gravityBrain;
    private static Transform oldWorldUp, gravityUp;
    private static bool cameraInverted;

    /// <summary>
    /// Runs before the main-camera brain updates. While the local pawn is inverted, alive and not
    /// polymorphed, the brain's world up is overridden with a transform whose up is world down.
    /// Otherwise the previous override is restored and that transform destroyed. On each change of
    /// state, the camera is snapped by a 180° roll about its view axis without blending.
    /// </summary>
    private static void CameraGravity(CinemachineBrain __instance)
    {
        Pawn pawn = Pawn.LocalInstance;
        CameraManager manager = CameraManager.Instance;
        if (manager == null || __instance.OutputCamera != manager.MainCamera) return;
        bool inverted = IsInverted(pawn) && !pawn.IsPolymorphed && !pawn.IsDead;
        if (inverted)
        {
            // Switching to another brain first restores the old one, which also clears
            // cameraInverted, so the roll below is applied again for the new brain.
            if (gravityBrain != __instance) { RestoreCamera(); gravityBrain = __instance; oldWorldUp = __instance.WorldUpOverride; gravityUp = new GameObject("ExpandedGravityUp").transform; gravityUp.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.down); }
            __instance.WorldUpOverride = gravityUp;
        }
        else if (gravityBrain != null) { gravityBrain.WorldUpOverride = oldWorldUp; if (gravityUp != null) UnityEngine.Object.Destroy(gravityUp.gameObject); gravityBrain = null; gravityUp = null; oldWorldUp = null; }
        if (cameraInverted == inverted) return;
        cameraInverted = inverted;
        // Forcing the rolled pose and invalidating the previous state keeps Cinemachine from
        // interpolating through the flip.
        if (manager.cinemachineCam != null) { Camera camera = manager.MainCamera; Quaternion newRotation = camera.transform.rotation * Quaternion.AngleAxis(180, Vector3.forward); var virtualCamera = (CinemachineVirtualCameraBase)manager.cinemachineCam; virtualCamera.ForceCameraPosition(camera.transform.position, newRotation); virtualCamera.PreviousStateIsValid = false; }
    }
    /// <summary>
    /// After the pawn camera updates its targets, an inverted pawn's yaw root is re-aimed around
    /// world down. The camera transform takes the full look rotation, roll included.
    /// </summary>
    private static void OrientCameraTargets(PawnCamera __instance, Quaternion __0)
    {
        if (!IsInverted(AccessTools.Field(typeof(PawnCamera), "pawn").GetValue(__instance) as Pawn)) return;
        Transform yaw = AccessTools.Field(typeof(PawnCamera), "lookRootYaw").GetValue(__instance) as Transform;
        Vector3 forward = Vector3.ProjectOnPlane(__0 * Vector3.forward, Vector3.down);
        if (yaw != null && forward.sqrMagnitude > .001f) yaw.rotation = Quaternion.LookRotation(forward, Vector3.down);
        if (AccessTools.Field(typeof(PawnCamera), "camTransform").GetValue(__instance) is Transform cam) cam.rotation = Quaternion.LookRotation(__0 * Vector3.forward, __0 * Vector3.up);
    }
    /// <summary>
    /// Puts back the saved world-up override, destroys the helper transform and resets every camera
    /// field, cameraInverted included.
    /// </summary>
    private static void RestoreCamera()
    {
        if (gravityBrain != null) gravityBrain.WorldUpOverride = oldWorldUp;
        if (gravityUp != null) UnityEngine.Object.Destroy(gravityUp.gameObject);
        gravityBrain = null; gravityUp = null; oldWorldUp = null; cameraInverted = false;
    }
    /// <summary>
    /// Keeps Inverted, the disabled grounder IK and the physics state consistent for one pawn.
    /// Grounding is reset only when the value actually changes.
    /// </summary>
    private static void SetInverted(Pawn pawn, bool inverted)
    {
        if (pawn == null) return;
        // Computed before Inverted is modified, so repeated calls with the same value skip the
        // landing and grounding resets.
        bool changed = IsInverted(pawn) != inverted;
        if (inverted) Inverted.Add(pawn.netId); else Inverted.Remove(pawn.netId);
        // The grounder IK is disabled while inverted; its earlier enabled flag is saved once per
        // pawn and restored on release.
        if (inverted && !Grounders.ContainsKey(pawn.netId))
        {
            PawnView view = pawn.GetComponentInChildren<PawnView>(true);
            Behaviour fbbik = view == null ? null : AccessTools.Property(typeof(PawnView), "GrounderFBBIK")?.GetValue(view) as Behaviour;
            if (fbbik != null) { Grounders[pawn.netId] = (fbbik, fbbik.enabled); fbbik.enabled = false; }
        }
        if (!inverted && Grounders.TryGetValue(pawn.netId, out var previous)) { if (previous.Item1 != null) previous.Item1.enabled = previous.Item2; Grounders.Remove(pawn.netId); }
        if (pawn.Rigidbody == null) return;
        // Keeps only spin about world up, dropping tumble built up before the flip.
        pawn.Rigidbody.angularVelocity = Vector3.Project(pawn.Rigidbody.angularVelocity, Vector3.up);
        if (changed) GravityLandingSafety.Begin(pawn);
        PawnControllerStateMachine machine = pawn.GetComponent<PawnControllerStateMachine>();
        ControllerGroundingComponent grounding = machine?.GroundingComponent;
        // Forces a fresh ground detection against the new up direction instead of reusing the last
        // hit.
        if (changed && grounding != null)
        {
            grounding.ForceUngrounded();
            AccessTools.Method(typeof(ControllerGroundingComponent), "UpdateGroundState").Invoke(grounding, new object[] { false, inverted ? Vector3.down : Vector3.up });
            AccessTools.Field(typeof(ControllerGroundingComponent), "_didLastRayHit").SetValue(grounding, false);
        }
    }
    /// <summary>
    /// Drops the pawn's zone, releases its claim if any, clears inversion and its lease, then tells
    /// clients to release it.
    /// </summary>
    internal static void ReleasePawn(Pawn pawn)
    {
        if (pawn == null) return;
        Zones.Remove(pawn.netId);
        if (pawn.Rigidbody != null && Claims.TryGetValue(pawn.Rigidbody, out var claim)) Release(claim);
        SetInverted(pawn, false); RemoteUntil.Remove(pawn.netId);
        ReleaseNetwork.Send(new ReleaseEvent { Kind = 5, Target = pawn.netId, B = 1 });
    }
    /// <summary>
    /// Rotates root about pivot: root (0,0,0), pivot (0,1,0) and a 180° turn about z give (0,1,0) +
    /// (0,1,0) = (0,2,0).
    /// </summary>
    internal static Vector3 PivotPosition(Vector3 root, Vector3 pivot, Quaternion turn) { return pivot + turn * (root - pivot); }
    /// <summary>
    /// Rotates the pawn about its active capsule centre, or centre of mass when there is no
    /// capsule, so a flip turns it in place instead of swinging it around its root.
    /// </summary>
    private static void OrientPawn(Pawn pawn, Quaternion rotation)
    {
        Rigidbody body = pawn.Rigidbody;
        if (body == null) return;
        CapsuleCollider capsule = pawn.GetComponent<PawnControllerStateMachine>()?.GetActiveCapsuleCollider();
        Vector3 pivot = capsule != null ? capsule.transform.TransformPoint(capsule.center) : body.worldCenterOfMass;
        // The turn is the change from the current rotation, so it can be applied to the root
        // offset.
        Quaternion turn = rotation * Quaternion.Inverse(body.rotation);
        PawnPoseWarp.Apply(pawn, PivotPosition(body.position, pivot, turn), rotation, Quaternion.identity, true);
    }
    /// <summary>
    /// Keeps the body's heading but removes pitch and roll; the fallback is used when the body
    /// faces straight up or down.
    /// </summary>
    private static void Upright(Rigidbody body, Quaternion fallback)
    {
        Vector3 f = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up);
        Quaternion target = f.sqrMagnitude > .001f ? Quaternion.LookRotation(f, Vector3.up) : fallback;
        Pawn pawn = body.GetComponent<Pawn>();
        if (pawn != null) OrientPawn(pawn, target); else body.rotation = target;
    }
    internal static void ReleaseBody(Rigidbody body) { if (body != null && Claims.TryGetValue(body, out var c)) Release(c); }
    /// <summary>
    /// Un-inverts, uprights and announces a pawn, then restores the saved motion flags unless
    /// PortalNpcTransit owns the NPC's motion. A living NPC is also uprighted, given back its
    /// upright flag and kinematic state, and has navigation resumed.
    /// </summary>
    private static void Release(Claim c)
    {
        if (c.Body != null)
        {
            Pawn pawn = c.Body.GetComponent<Pawn>();
            if (pawn != null) { SetInverted(pawn, false); Upright(c.Body, c.Rotation); ReleaseNetwork.Send(new ReleaseEvent { Kind = 5, Target = pawn.netId, B = 1 }); }
            if (!PortalNpcTransit.OwnsMotion(c.Npc))
            {
                c.Body.useGravity = c.Gravity;
                c.Body.isKinematic = c.Kinematic;
                if (c.Npc != null && !c.Npc.IsKilled)
                {
                    Upright(c.Body, c.Rotation);
                    AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").SetValue(c.Npc, c.NpcUpright);
                    c.Npc.IsKinematic = c.Kinematic;
                    c.Npc.ResumeNavigation();
                }
            }
        }
        // The claim is dropped even when the body is gone or its motion stays with the transit.
        Claims.Remove(c.Body);
    }
    private void FixedUpdate()
    {
        // Clients only keep their own pawn reversed and expire leases; the zone scan and claims
        // run on the server alone.
        GravityLandingSafety.Tick();
        if (!NetworkServer.active)
        {
            Pawn local = Pawn.LocalInstance;
            // Gravity plus -2g nets -g: with g = (0,-9.81,0) the pawn feels (0,+9.81,0). This
            // applies only when the body is simulated and uses gravity.
            if (IsInverted(local) && local.Rigidbody != null && !local.Rigidbody.isKinematic && local.Rigidbody.useGravity)
                local.Rigidbody.AddForce(-2f * Physics.gravity, ForceMode.Acceleration);
            // Iterates a copy because Receive removes the lease from RemoteUntil.
            foreach (KeyValuePair<uint, double> lease in RemoteUntil.ToArray())
                if (lease.Value <= NetworkTime.time) Receive(new ReleaseEvent { Target = lease.Key, B = 1 });
            return;
        }
        // Collects every body found in any zone this tick; claimed bodies missing from it are
        // released below.
        HashSet<Rigidbody> present = new();
        foreach (KeyValuePair<uint, Zone> item in Zones.ToArray())
        {
            // Zones that have expired or whose inducer is no longer spawned are removed.
            if (item.Value.Until <= NetworkTime.time || !NetworkServer.spawned.TryGetValue(item.Key, out NetworkIdentity inducer)) { Zones.Remove(item.Key); continue; }
            Pawn inducerPawn = inducer.GetComponent<Pawn>();
            if (inducerPawn != null && (inducerPawn.IsDead || inducerPawn.IsExtracted)) { Zones.Remove(item.Key); continue; }
            // Every layer is tested and triggers are ignored.
            foreach (Collider collider in Physics.OverlapSphere(inducer.transform.position, item.Value.Radius, ~0, QueryTriggerInteraction.Ignore))
            {
                Pawn pawn = collider.GetComponentInParent<Pawn>();
                NpcBehaviour npc = collider.GetComponentInParent<NpcBehaviour>();
                // Prefers the pawn's body, then the NPC's, then the collider's attached body, and
                // PawnPoseWarp.ActorBody maps that to the body to use.
                Rigidbody r = pawn?.Rigidbody ?? npc?.Rigidbody ?? collider.attachedRigidbody;
                Rigidbody body = PawnPoseWarp.ActorBody(r);
                // Skips bodies heavier than the balance limit and bodies with every constraint
                // frozen.
                if (body == null || body.mass > Balance.F("ReverseGravity","MaximumBodyMass") || body.constraints == RigidbodyConstraints.FreezeAll) continue;
                pawn = body.GetComponentInParent<Pawn>() ?? pawn;
                npc = body.GetComponentInParent<NpcBehaviour>() ?? npc;
                NetworkPuppetProp prop = collider.GetComponentInParent<NetworkPuppetProp>() ?? body.GetComponentInParent<NetworkPuppetProp>();
                // Props are taken only outside the shop and only in the HoldingFree state.
                if (prop != null && (prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree)) continue;
                if (pawn != null && (pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed)) continue;
                if (npc != null && (npc.IsKilled || npc.IsPolymorphed)) continue;
                present.Add(body);
                // A body already claimed is only marked present, so its saved state is captured
                // once.
                if (Claims.ContainsKey(body)) continue;
                Claim c = new Claim { Body = body, Rotation = body.rotation, Gravity = body.useGravity, Kinematic = body.isKinematic, Npc = npc };
                Claims[body] = c;
                if (npc != null)
                {
                    c.NpcUpright = (bool)AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").GetValue(npc);
                    AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").SetValue(npc, false);
                    npc.PauseNavigation(); npc.IsKinematic = false;
                }
                body.isKinematic = false;
                // Pawns keep their own gravity flag; any other body is made to use gravity so the
                // push below has something to overturn.
                body.useGravity = pawn != null ? c.Gravity : true;
                // Each flip is a 180° roll about the body's own forward; pawns turn about their
                // pivot, NPC bodies are rotated directly and other bodies are left as they are.
                if (pawn != null)
                    OrientPawn(pawn, Quaternion.AngleAxis(180f, body.rotation * Vector3.forward) * body.rotation);
                else if (npc != null)
                    body.rotation = Quaternion.AngleAxis(180f, body.rotation * Vector3.forward) * body.rotation;
                // Clients get the zone's end time as the lease for the inverted pawn.
                if (pawn != null) { SetInverted(pawn, true); ReleaseNetwork.Send(new ReleaseEvent { Kind = 5, Target = pawn.netId, Until = item.Value.Until }); }
            }
        }
        // Destroyed bodies and bodies outside every zone are released; the rest get the -2g push
        // when they use gravity.
        foreach (Claim c in Claims.Values.ToArray())
        {
            if (c.Body == null || !present.Contains(c.Body)) Release(c);
            else if (c.Body.useGravity) c.Body.AddForce(-2f * Physics.gravity, ForceMode.Acceleration);
        }
    }
    /// <summary>
    /// A message with B equal to 1 clears inversion and its lease; any other value sets inversion
    /// with a lease until Until. The local pawn goes through SetInverted for its grounding and IK
    /// effects, while others only change set membership. A non-server local pawn is flipped or
    /// uprighted only on a real change.
    /// </summary>
    internal static void Receive(ReleaseEvent m)
    {
        bool wasInverted = Inverted.Contains(m.Target);
        Pawn local = Pawn.LocalInstance;
        if (m.B == 1)
        {
            if (local != null && local.netId == m.Target) SetInverted(local, false); else Inverted.Remove(m.Target);
            RemoteUntil.Remove(m.Target);
            if (wasInverted && !NetworkServer.active && local != null && local.netId == m.Target && local.Rigidbody != null)
                Upright(local.Rigidbody, Quaternion.identity);
        }
        else
        {
            if (local != null && local.netId == m.Target) SetInverted(local, true); else Inverted.Add(m.Target);
            RemoteUntil[m.Target] = m.Until;
            if (!wasInverted && !NetworkServer.active && local != null && local.netId == m.Target && local.Rigidbody != null)
            {
                Rigidbody body = local.Rigidbody;
                OrientPawn(local, Quaternion.AngleAxis(180f, body.rotation * Vector3.forward) * body.rotation);
            }
        }
    }
    /// <summary>
    /// Resends inversion for every claimed pawn with a lease two seconds from now, extending
    /// clients' RemoteUntil.
    /// </summary>
    internal static void Snapshot()
    {
        foreach (Claim c in Claims.Values) if (c.Body != null) { Pawn pawn = c.Body.GetComponent<Pawn>(); if (pawn != null) ReleaseNetwork.Send(new ReleaseEvent { Kind = 5, Target = pawn.netId, Until = NetworkTime.time + 2.0 }); }
    }
    /// <summary>
    /// Resets everything once neither a server nor a client is running.
    /// </summary>
    private void Update() { if (!NetworkServer.active && !NetworkClient.active) Clear(); }
    internal static void Clear()
    {
        Pawn local = Pawn.LocalInstance;
        // The local pawn is uprighted here only when unclaimed, since claimed bodies are uprighted
        // by Release below.
        if (local != null && IsInverted(local) && local.Rigidbody != null && !Claims.ContainsKey(local.Rigidbody))
            Upright(local.Rigidbody, Quaternion.identity);
        foreach (Claim c in Claims.Values.ToArray()) Release(c);
        // Releases claims before clearing the rest, then restores grounder IK flags and the camera
        // and empties every set.
        Claims.Clear(); Zones.Clear(); foreach (var ground in Grounders.Values) if (ground.Item1 != null) ground.Item1.enabled = ground.Item2; Grounders.Clear(); RestoreCamera(); Inverted.Clear(); RemoteUntil.Clear(); GravityLandingSafety.Clear();
    }
    private void OnDisable() { Clear(); }
}
}
