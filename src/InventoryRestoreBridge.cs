/*
 * Finds and places a prop in the local pawn's inventory by reflecting over YAPYAP's PawnInventory
 * and InventoryItem types. EnsureMetadata looks up the types, the two pickup methods and the item
 * members once, and GetPawnInventory caches the inventory component per local pawn. GetItems,
 * GetItemProp and IsItemEmpty read items tolerantly, and a failure becomes null or a default
 * rather than an exception. Slot lookups walk the items in enumeration order, counting from zero,
 * and return -1 when anything is missing or throws. TryPlaceInInventory chains these: reuse an
 * existing slot, resolve a usable slot, attempt a pickup, then confirm by looking the prop up
 * again.
 */
using System;
using System.Collections;
using System.Reflection;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class InventoryRestoreBridge
{
    private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Set before the lookup runs, so resolution happens at most once per process even if it fails;
    /// members it cannot find stay null, and callers then return -1, null or false.
    /// </summary>
    private static bool _metadataReady;
    private static Type? _pawnInventoryType;
    private static Type? _inventoryItemType;
    private static MethodInfo? _serverTryPickupInventorySlotOnly;
    private static MethodInfo? _serverTryPickup;
    private static PropertyInfo? _itemsProperty;
    private static FieldInfo? _itemsField;
    private static PropertyInfo? _itemPropProperty;
    private static PropertyInfo? _itemIsEmptyProperty;

    /// <summary>
    /// Cached together with _cachedInventory and reused only while Pawn.LocalInstance is still the
    /// same object.
    /// </summary>
    private static Pawn? _cachedPawn;
    private static Component? _cachedInventory;
    /// <summary>
    /// Keeps the not-ready message to one log line per process.
    /// </summary>
    private static bool _loggedNotReady;

    /// <summary>
    /// Ready means three things: the local pawn has a PawnInventory, its items can be read, and at
    /// least one of the two pickup methods was found.
    /// </summary>
    internal static bool IsReady()
    {
        object? inventory = GetPawnInventory();
        if (inventory == null) return false;

        bool ready = GetItems(inventory) != null &&
            (_serverTryPickupInventorySlotOnly != null || _serverTryPickup != null);

        if (!ready && !_loggedNotReady)
        {
            _loggedNotReady = true;
            Plugin.Log.LogInfo("Inventory restore: waiting for YAPYAP PawnInventory to become ready");
        }

        return ready;
    }

    internal static bool IsActuallyInInventory(GameObject obj)
    {
        if (obj == null) return false;
        NetworkPuppetProp prop = obj.GetComponentInChildren<NetworkPuppetProp>(true);
        return prop != null && FindActualInventorySlot(prop) >= 0;
    }

    /// <summary>
    /// Returns the prop's zero-based position in the items enumeration, or -1; an exception thrown
    /// mid-enumeration is logged and treated as not found.
    /// </summary>
    internal static int FindActualInventorySlot(NetworkPuppetProp wantedProp)
    {
        if (wantedProp == null) return -1;

        object? inventory = GetPawnInventory();
        if (inventory == null) return -1;

        IEnumerable? items = GetItems(inventory) as IEnumerable;
        if (items == null) return -1;

        int slot = 0;
        try
        {
            foreach (object item in items)
            {
                NetworkPuppetProp? prop = GetItemProp(item);
                if (prop != null && prop == wantedProp) return slot;
                slot++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Inventory slot lookup failed safely: " + ex.Message);
        }

        return -1;
    }

    /// <summary>
    /// Returns preferredSlot if that slot is empty, otherwise the first empty slot, or -1 when none
    /// is empty or enumeration throws. Example with slots 1 and 3 empty: preferred 3 gives 3, and
    /// preferred 2 gives 1. An out-of-range preference such as -1 simply yields the first empty
    /// slot.
    /// </summary>
    internal static int ResolveUsableSlot(int preferredSlot)
    {
        object? inventory = GetPawnInventory();
        if (inventory == null) return -1;

        IEnumerable? items = GetItems(inventory) as IEnumerable;
        if (items == null) return -1;

        int firstEmpty = -1;
        int slot = 0;
        try
        {
            foreach (object item in items)
            {
                if (IsItemEmpty(item))
                {
                    if (slot == preferredSlot) return slot;
                    if (firstEmpty < 0) firstEmpty = slot;
                }
                slot++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Inventory empty-slot lookup failed safely: " + ex.Message);
            return -1;
        }

        return firstEmpty;
    }

    /// <summary>
    /// Runs only on an active server. A prop already in a slot reports that slot without any pickup
    /// call. A pickup counts as successful only if a follow-up lookup finds the prop.
    /// </summary>
    internal static bool TryPlaceInInventory(GameObject obj, int preferredSlot, out int actualSlot)
    {
        actualSlot = -1;
        if (!NetworkServer.active || obj == null) return false;

        NetworkPuppetProp prop = obj.GetComponentInChildren<NetworkPuppetProp>(true);
        if (prop == null) return false;

        int existing = FindActualInventorySlot(prop);
        if (existing >= 0)
        {
            actualSlot = existing;
            return true;
        }

        object? inventory = GetPawnInventory();
        if (inventory == null) return false;

        int usableSlot = ResolveUsableSlot(preferredSlot);
        if (usableSlot < 0) return false;

        if (InvokePickupMethod(_serverTryPickupInventorySlotOnly, inventory, prop, usableSlot))
        {
            actualSlot = FindActualInventorySlot(prop);
            if (actualSlot >= 0) return true;
        }

        // Reached when the slot-only method is absent, fails, or leaves the prop unfound; the
        // general pickup then gets the same slot.
        if (InvokePickupMethod(_serverTryPickup, inventory, prop, usableSlot))
        {
            actualSlot = FindActualInventorySlot(prop);
            if (actualSlot >= 0) return true;
        }

        // A last lookup catches a pickup that stored the prop even though it returned false or
        // threw.
        actualSlot = FindActualInventorySlot(prop);
        return actualSlot >= 0;
    }

    internal static bool TryPlaceInInventory(GameObject obj, int preferredSlot)
    {
        return TryPlaceInInventory(obj, preferredSlot, out _);
    }

    /// <summary>
    /// Arguments follow the (NetworkPuppetProp, int) signature matched in EnsureMetadata. A bool
    /// result is used as-is. Any other result, including null from a void method, counts as
    /// success, which is why callers re-check the slot.
    /// </summary>
    private static bool InvokePickupMethod(MethodInfo? method, object inventory, NetworkPuppetProp prop, int slot)
    {
        if (method == null || inventory == null || prop == null) return false;

        try
        {
            object? result = method.Invoke(inventory, new object[] { prop, slot });
            if (result is bool b) return b;
            return true;
        }
        catch (TargetInvocationException tie)
        {
            // Reflection wraps the target's exception, so the inner message is the meaningful one
            // to log.
            Exception inner = tie.InnerException ?? tie;
            Plugin.Log.LogWarning("Native inventory pickup failed safely: " + inner.Message);
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Native inventory pickup failed safely: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The pawn check runs before the cache check so that losing the local pawn clears both cached
    /// values. A null GetComponent result is not treated as a cache hit, so the lookup is retried
    /// on the next call.
    /// </summary>
    private static object? GetPawnInventory()
    {
        EnsureMetadata();
        if (_pawnInventoryType == null) return null;

        Pawn? pawn = Pawn.LocalInstance;
        if (pawn == null)
        {
            _cachedPawn = null;
            _cachedInventory = null;
            return null;
        }

        if (_cachedPawn == pawn && _cachedInventory != null) return _cachedInventory;

        _cachedPawn = pawn;
        _cachedInventory = pawn.gameObject.GetComponent(_pawnInventoryType);
        return _cachedInventory;
    }

    /// <summary>
    /// Prefers the Items property and otherwise reads the inventoryItems field; any reflection
    /// failure yields null, which callers treat as not ready.
    /// </summary>
    private static object? GetItems(object? inventory)
    {
        if (inventory == null) return null;

        try
        {
            if (_itemsProperty != null) return _itemsProperty.GetValue(inventory, null);
            if (_itemsField != null) return _itemsField.GetValue(inventory);
        }
        catch
        {
        }

        return null;
    }

    private static NetworkPuppetProp? GetItemProp(object? item)
    {
        if (item == null || _itemPropProperty == null) return null;

        try
        {
            return _itemPropProperty.GetValue(item, null) as NetworkPuppetProp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null item counts as empty. When IsEmpty exists and yields a bool, that value decides.
    /// Otherwise an item is empty when it holds no prop.
    /// </summary>
    private static bool IsItemEmpty(object? item)
    {
        if (item == null) return true;

        if (_itemIsEmptyProperty != null)
        {
            try
            {
                object? value = _itemIsEmptyProperty.GetValue(item, null);
                if (value is bool emptyFlag) return emptyFlag;
            }
            catch
            {
            }
        }

        return GetItemProp(item) == null;
    }

    /// <summary>
    /// Both pickup methods are matched by exact parameter types, public or non-public. The
    /// inventoryItems field is searched only when the Items property is missing. The summary log
    /// shows which members were found.
    /// </summary>
    private static void EnsureMetadata()
    {
        if (_metadataReady) return;
        _metadataReady = true;

        try
        {
            Assembly asm = typeof(Pawn).Assembly;
            _pawnInventoryType = asm.GetType("YAPYAP.PawnInventory", false);
            _inventoryItemType = asm.GetType("YAPYAP.InventoryItem", false);

            if (_pawnInventoryType != null)
            {
                _serverTryPickupInventorySlotOnly = _pawnInventoryType.GetMethod(
                    "ServerTryPickupInventorySlotOnly",
                    InstanceFlags,
                    null,
                    new Type[] { typeof(NetworkPuppetProp), typeof(int) },
                    null);

                _serverTryPickup = _pawnInventoryType.GetMethod(
                    "ServerTryPickup",
                    InstanceFlags,
                    null,
                    new Type[] { typeof(NetworkPuppetProp), typeof(int) },
                    null);

                _itemsProperty = _pawnInventoryType.GetProperty("Items", InstanceFlags);
                if (_itemsProperty == null) _itemsField = _pawnInventoryType.GetField("inventoryItems", InstanceFlags);
            }

            if (_inventoryItemType != null)
            {
                _itemPropProperty = _inventoryItemType.GetProperty("PropInstance", InstanceFlags);
                _itemIsEmptyProperty = _inventoryItemType.GetProperty("IsEmpty", InstanceFlags);
            }

            Plugin.Log.LogInfo(
                "Native inventory bridge cached | " +
                "PawnInventory=" + (_pawnInventoryType != null) +
                " | Items=" + (_itemsProperty != null || _itemsField != null) +
                " | ServerTryPickupInventorySlotOnly=" + (_serverTryPickupInventorySlotOnly != null) +
                " | ServerTryPickup=" + (_serverTryPickup != null));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Native inventory bridge metadata cache failed: " + ex);
        }
    }
}
