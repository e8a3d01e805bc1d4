/*
 * Maps a collider to the NetworkIdentity of the object it belongs to and decides whether that
 * object may be multiplied, giving a reason string when it may not. An NPC is judged only on
 * whether it is killed, and players and unspawned objects are refused. Any other object must own a
 * pickup, destructible, valuable or rigidbody component and then pass
 * MultiplyTargetRules.Available.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Marker-free whitelist: live component type decides kind, then the native
// spawned network resource supplies an exact instance. No scene path, array
// index or registered mirror object is used, so restarts and changed sibling
// order remain valid. Players, held/stored, dead or shop sources are inert.
internal static class MultiplyTargets
{
    /// <summary>
    /// Returns the first matching component in the subtree, inactive ones included, whose nearest
    /// NetworkIdentity is this one, so parts of nested network objects are skipped; null if none.
    /// </summary>
    internal static TComponent? Owned<TComponent>(NetworkIdentity identity) where TComponent : Component
        => identity.GetComponentsInChildren<TComponent>(true).FirstOrDefault(c => c.GetComponentInParent<NetworkIdentity>() == identity);

    internal static bool TryResolve(Collider collider, out NetworkIdentity identity, out NpcBehaviour? npc, out string reason)
    {
        npc = collider.GetComponentInParent<NpcBehaviour>();
        // An NPC's own identity is preferred over whatever identity is nearest the collider.
        identity = npc != null ? npc.netIdentity : collider.GetComponentInParent<NetworkIdentity>();
        reason = null!;
        // A netId of 0 means the object is not spawned on the network.
        if (identity == null || identity.netId == 0) { reason = "target has no spawned network identity"; return false; }
        if (identity.GetComponent<Pawn>() != null) { reason = "players cannot be multiplied"; return false; }
        // The assignment expression sets reason and compares non-null, yielding false, so a dead
        // NPC returns false with a reason and a live one returns true with reason left null.
        if (npc != null) return !npc.IsKilled || (reason = "NPC is dead") == null;
        var prop = Owned<NetworkPuppetProp>(identity);
        var destroy = Owned<NetworkPhysicsPropDestroy>(identity);
        var valuable = Owned<ValuableObject>(identity);
        // The out parameter is copied to a local because C# lambdas cannot capture out parameters.
        NetworkIdentity self = identity; bool physics = identity.GetComponentsInChildren<Rigidbody>(true).Any(b => b.GetComponentInParent<NetworkIdentity>() == self);
        // The player flag is false because pawns were rejected above, and physical is true because
        // PhysicalProp already passed. Dead comes from the destructible's isDestroyed field, and
        // held means any prop state other than HoldingFree.
        if (MultiplyTargetRules.PhysicalProp(prop != null, destroy != null, valuable != null, physics)
            && MultiplyTargetRules.Available(false, destroy != null && (bool)typeof(NetworkPhysicsPropDestroy).GetField("isDestroyed", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(destroy)!,
                prop != null && prop.IsShopItem, prop != null && prop.CurrentState.state != PropState.HoldingFree, true)) return true;
        // The refusal reason lists every input to the decision so a rejected target can be
        // diagnosed from the log.
        reason = $"name={identity.name} asset={identity.assetId} pickupProp={prop != null} state={(prop == null ? "none" : prop.CurrentState.state.ToString())} shop={(prop != null && prop.IsShopItem)} destructible={destroy != null} valuable={valuable != null} body={physics} destroyed={destroy != null && (bool)typeof(NetworkPhysicsPropDestroy).GetField("isDestroyed", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(destroy)!}";
        return false;
    }
}
