/*
 * Keeps custom wands across host sessions by writing them to a per-world text file and spawning
 * them back. Update, called repeatedly, drives everything. On the rising edge of
 * NetworkServer.active it resets session state, then binds to WorldContext's world key as soon as
 * a slot is known. RestoreDelay seconds later it runs Restore once. Restore spawns world rows
 * directly and queues inventory rows, which UpdatePendingInventoryRestore places once the host
 * inventory is ready. Saves that arrive before the restore has run, or while a wand is being
 * placed into an inventory, are only flagged and flushed later. CaptureBeforeMassInventoryDrop
 * opens a window in which SaveNow does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    /// <summary>
    /// Persists the custom wands of the host world, one file per save slot.
    ///
    /// Rows:
    ///   - "W": a wand lying in the world, with kind, position, rotation and the
    ///     modifier tail.
    ///   - "I": a wand in an inventory slot, with kind, slot and the modifier tail.
    ///     On restore it is queued and placed into the host's inventory once that
    ///     inventory is ready.
    /// Shop items are not saved.
    ///
    /// The file name uses the world key captured when the host session started, not
    /// the live slot. An old global file is migrated into the current world once.
    /// </summary>
    internal static class WandPersistence
    {
        /// <summary>
        /// Seconds of unscaled time between binding the session and running Restore; binding at
        /// t=10 restores at t=12.5.
        /// </summary>
        private const float RestoreDelay = 2.5f;
        /// <summary>
        /// Retry gap for a queued inventory wand while it has 10 or fewer failed attempts; after
        /// that the gap grows to 2 seconds.
        /// </summary>
        private const float InventoryRetryInterval = 0.75f;
        /// <summary>
        /// NetworkServer.active as seen on the previous Update, used to detect the start and stop
        /// edges of hosting.
        /// </summary>
        static bool _wasServerActive;
        static bool _restoredThisSession;
        static float _restoreAt;
        /// <summary>
        /// World key frozen when the session binds; while null, Restore never runs and SaveNow
        /// returns at once.
        /// </summary>
        static string _sessionWorldKey;
        /// <summary>
        /// Unscaled-time deadline before which SaveNow drops saves entirely; it does not flag them
        /// for later.
        /// </summary>
        static float _suspendSavesUntil;
        /// <summary>
        /// True only while TryPlaceInInventory runs, so saves triggered by that placement are
        /// flagged instead of written mid-change.
        /// </summary>
        static bool _insideInventoryRestore;
        /// <summary>
        /// A save was asked for while saving was held back; Update or UpdatePendingInventoryRestore
        /// performs it once the hold ends.
        /// </summary>
        static bool _saveRequestedAfterRestore;

        /// <summary>
        /// One inventory row waiting for a usable slot. PreferredSlot is -1 only when the row had
        /// no slot field. Trait and BasePrice are passed to WandModifierSystem.RestoreTail after
        /// spawning.
        /// </summary>
        sealed class PendingInventoryRestore
        {
            internal WandKind Kind;
            internal int PreferredSlot;
            internal float NextAttemptAt;
            internal int Attempts;
            internal int Trait;
            internal int BasePrice;
        }

        /// <summary>
        /// Filled by Restore, shrunk by UpdatePendingInventoryRestore and cleared on every session
        /// start, bind and stop. SaveNow writes what remains as "I" rows, so wands not yet placed
        /// are not lost by a save.
        /// </summary>
        static readonly List<PendingInventoryRestore> PendingInventory = new List<PendingInventoryRestore>();

        /// <summary>
        /// Single shared file from before per-world files; TryMigrateLegacySaveForCurrentWorld
        /// consumes it.
        /// </summary>
        static string LegacySavePath => Path.Combine(Paths.ConfigPath, "YAPYAPExpanded_wands.txt");

        /// <summary>
        /// Uses the frozen session key when present, so a slot change during the session cannot
        /// redirect the file. For slot 2 the name is "YAPYAPExpanded_wands_slot_2.txt", the same
        /// name DeleteSaveForSlot builds.
        /// </summary>
        static string SavePath
        {
            get
            {
                string world = string.IsNullOrEmpty(_sessionWorldKey)
                    ? WorldContext.CurrentWorldKey
                    : _sessionWorldKey;
                return Path.Combine(Paths.ConfigPath, "YAPYAPExpanded_wands_" + world + ".txt");
            }
        }

        internal static void Update()
        {
            bool serverActive = NetworkServer.active;
            // Start edge: clear every trace of a previous session. If no slot is known yet,
            // binding is left to the check below on a later call.
            if (serverActive && !_wasServerActive)
            {
                _sessionWorldKey = null;
                _restoredThisSession = false;
                PendingInventory.Clear();
                _suspendSavesUntil = 0f;
                _insideInventoryRestore = false;
                _saveRequestedAfterRestore = false;

                if (WorldContext.CurrentSaveSlot >= 0)
                    BeginWorldSession();
                else
                    Plugin.Log.LogWarning(
                        "Custom wand persistence: server started before a save/world slot was captured; waiting");
            }

            // Late binding for a slot that WorldContext captures after the server has already
            // started.
            if (serverActive && string.IsNullOrEmpty(_sessionWorldKey) &&
                WorldContext.CurrentSaveSlot >= 0)
                BeginWorldSession();

            if (serverActive && !string.IsNullOrEmpty(_sessionWorldKey))
            {
                // The flag is set before Restore runs, so a restore that throws is not retried in
                // this session.
                if (!_restoredThisSession && Time.unscaledTime >= _restoreAt)
                {
                    _restoredThisSession = true;
                    Restore();
                }

                if (_restoredThisSession && PendingInventory.Count > 0)
                    UpdatePendingInventoryRestore();

                // A deferred save is written only after every queued inventory wand is placed and
                // any mass-drop window has passed. Saving earlier would record a world still
                // missing those wands.
                if (_restoredThisSession && PendingInventory.Count == 0 &&
                    _saveRequestedAfterRestore && Time.unscaledTime >= _suspendSavesUntil)
                {
                    _saveRequestedAfterRestore = false;
                    SaveNow(false);
                }
            }

            // Stop edge: drop the queue and the frozen key so the next host session binds and
            // restores afresh.
            if (!serverActive && _wasServerActive)
            {
                _restoredThisSession = false;
                PendingInventory.Clear();
                NetworkWandRegistry.ResetSessionCache();
                _sessionWorldKey = null;
                _suspendSavesUntil = 0f;
                _insideInventoryRestore = false;
                _saveRequestedAfterRestore = false;
            }

            _wasServerActive = serverActive;
        }

        /// <summary>
        /// Rebinding also resets the restored flag and the queue, so each bind schedules exactly
        /// one new restore RestoreDelay seconds out.
        /// </summary>
        static void BeginWorldSession()
        {
            _sessionWorldKey = WorldContext.CurrentWorldKey;
            _restoredThisSession = false;
            PendingInventory.Clear();
            _restoreAt = Time.unscaledTime + RestoreDelay;
            Plugin.Log.LogInfo("Custom wand persistence: host session detected for " +
                               _sessionWorldKey + "; restore scheduled");
        }

        /// <summary>
        /// Entry point for callers that want a save. A save asked for during an inventory placement
        /// is only flagged; otherwise it goes through SaveNow's own checks.
        /// </summary>
        internal static void RequestSave(bool log)
        {
            if (_insideInventoryRestore)
                _saveRequestedAfterRestore = true;
            else
                SaveNow(log);
        }

        /// <summary>
        /// Saves once before a mass inventory drop, then suspends further saves for
        /// five seconds so the drop and the following teardown do not overwrite it.
        /// </summary>
        internal static void CaptureBeforeMassInventoryDrop(string reason)
        {
            // Only the first call inside a window saves. A call at t=100 saves and blocks until
            // t=105, so a second call at t=103 returns without saving.
            if (!NetworkServer.active || string.IsNullOrEmpty(_sessionWorldKey))
                return;

            float now = Time.unscaledTime;
            if (now < _suspendSavesUntil)
                return;

            SaveNow(true);
            Plugin.Log.LogInfo("Custom wand persistence: inventory snapshot captured before " + reason);
            _suspendSavesUntil = now + 5.0f;
        }

        /// <summary>
        /// Snapshots every live custom wand into rows and overwrites the world file. The checks run
        /// in order: server and bound key, restore done, not inside a placement, outside the
        /// mass-drop window. The first two deferrals set _saveRequestedAfterRestore; the window
        /// simply drops the save. With allowEmpty true, an empty row list still overwrites the
        /// file.
        /// </summary>
        internal static void SaveNow(bool log, bool allowEmpty = false)
        {
            if (!NetworkServer.active || string.IsNullOrEmpty(_sessionWorldKey))
                return;

            // Before Restore has run, the live world lacks the saved wands, so writing now would
            // replace the file with a partial set.
            if (!_restoredThisSession)
            {
                _saveRequestedAfterRestore = true;
                return;
            }

            if (_insideInventoryRestore)
            {
                _saveRequestedAfterRestore = true;
                return;
            }

            if (Time.unscaledTime < _suspendSavesUntil)
            {
                if (log)
                    Plugin.Log.LogInfo("Custom wand persistence: save skipped during vanilla mass-drop/teardown guard");
                return;
            }

            try
            {
                // Scans every NetworkIdentity and keeps only server-side instances whose asset id
                // belongs to the custom wand registry.
                NetworkIdentity[] all = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None);
                List<string> rows = new List<string>();
                bool hadLiveWand = false;
                for (int i = 0; i < all.Length; i++)
                {
                    NetworkIdentity identity = all[i];
                    if (identity == null || !identity.isServer)
                        continue;
                    if (!NetworkWandRegistry.IsOurAssetId(identity.assetId))
                        continue;
                    // Only spawned wands are saved, and those SpellRuntime reports as generated
                    // are skipped.
                    if (!NetworkServer.spawned.ContainsKey(identity.netId) || SpellRuntime.IsGenerated(identity.netId))
                        continue;

                    // Set before the shop and Gone checks below. A world whose only custom wands
                    // are shop items or Gone props therefore still counts as having live wands,
                    // and the file is rewritten empty.
                    hadLiveWand = true;
                    WandKind liveKind;
                    // The kind is looked up from the asset id and written by its enum name.
                    ShopPrices.TryCustom(identity.assetId, out liveKind);
                    NetworkPuppetProp puppet =
                        identity.GetComponentInChildren<NetworkPuppetProp>(true);

                    // Shop stock is never written to the file.
                    if (puppet != null && puppet.IsShopItem)
                        continue;

                    // A wand found in an inventory slot is saved as an "I" row; one stored in
                    // another player's inventory is left to the game's own save; anything else is
                    // saved with its world pose.
                    int actualPickupSlot = puppet != null
                        ? InventoryRestoreBridge.FindActualInventorySlot(puppet)
                        : -1;
                    // Row shape "I|kind|slot" followed by the modifier tail. Restore reads fields
                    // 3 and 4 of an "I" row as trait and base price.
                    if (actualPickupSlot >= 0)
                    {
                        rows.Add(
                            "I|" + liveKind + "|" +
                            actualPickupSlot.ToString(CultureInfo.InvariantCulture) +
                            WandModifierSystem.SaveTail(identity.netId));
                    }
                    else if (puppet != null && puppet.CurrentState.state == PropState.Gone)
                    {
                        continue;
                    }
                    else
                    {
                        // Row shape "W|kind|x|y|z|qx|qy|qz|qw" followed by the modifier tail.
                        // Restore needs at least these nine fields and reads fields 9 and 10, when
                        // present, as trait and base price.
                        Transform worldTransform = identity.transform;
                        Vector3 p = worldTransform.position;
                        Quaternion q = worldTransform.rotation;
                        string row =
                            "W|" +
                            liveKind + "|" +
                            F(p.x) + "|" + F(p.y) + "|" + F(p.z) + "|" +
                            F(q.x) + "|" + F(q.y) + "|" + F(q.z) + "|" + F(q.w) +
                            WandModifierSystem.SaveTail(identity.netId);
                        rows.Add(row);
                    }
                }

                // Wands still waiting for an inventory slot are kept as inventory rows.
                for (int i = 0; i < PendingInventory.Count; i++)
                {
                    // Written in the same field order Restore reads: kind, preferred slot, trait,
                    // base price.
                    PendingInventoryRestore pending = PendingInventory[i];
                    rows.Add(
                        "I|" + pending.Kind + "|" +
                        pending.PreferredSlot.ToString(CultureInfo.InvariantCulture) + "|" +
                        pending.Trait + "|" + pending.BasePrice.ToString());
                }

                // With nothing to write and no custom wand seen at all, the existing file is left
                // untouched unless allowEmpty asks for an empty file.
                if (rows.Count == 0 && !hadLiveWand && !allowEmpty)
                {
                    if (log)
                        Plugin.Log.LogInfo("Custom wand save: no live custom wands; keeping previous world persistence file");
                    return;
                }

                // WriteAllLines replaces the whole file; any exception is caught below and logged.
                File.WriteAllLines(SavePath, rows.ToArray());
                if (log)
                    Plugin.Log.LogInfo("Saved " + rows.Count + " custom wand record(s) to " + SavePath);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Custom wand save failed: " + ex);
            }
        }

        /// <summary>
        /// Runs once per session from Update. It reads the world file row by row, spawns "W" and
        /// legacy rows at their saved pose, and queues "I" rows for later placement. Malformed rows
        /// are skipped without stopping the rest.
        /// </summary>
        static void Restore()
        {
            if (!NetworkServer.active)
                return;
            // Migration runs before the existence check, so a legacy global file becomes this
            // world's file on first use.
            TryMigrateLegacySaveForCurrentWorld();

            if (!File.Exists(SavePath))
            {
                Plugin.Log.LogInfo("Custom wand persistence: no save file for " + _sessionWorldKey);
                return;
            }

            try
            {
                string[] rows = File.ReadAllLines(SavePath);
                int restored = 0;
                int queued = 0;

                for (int i = 0; i < rows.Length; i++)
                {
                    string row = rows[i];
                    // Blank lines and lines starting with '#' are treated as comments.
                    if (string.IsNullOrWhiteSpace(row) || row.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    string[] parts = row.Split('|');
                    // Any unparsable or undefined field skips only this row. Positions and
                    // rotations go through TryF, matching the invariant "R" format F writes.
                    if (parts.Length >= 9 && string.Equals(parts[0], "W", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!Enum.TryParse(parts[1], true, out WandKind kind) ||
                            !Enum.IsDefined(typeof(WandKind), kind) ||
                            !TryF(parts[2], out float x) ||
                            !TryF(parts[3], out float y) ||
                            !TryF(parts[4], out float z) ||
                            !TryF(parts[5], out float qx) ||
                            !TryF(parts[6], out float qy) ||
                            !TryF(parts[7], out float qz) ||
                            !TryF(parts[8], out float qw))
                            continue;

                        // When NativeWandPersistence.ConsumeWorldFallback returns true, this row
                        // is not spawned here. A save is flagged so the file is later rebuilt from
                        // the live world.
                        if (NativeWandPersistence.ConsumeWorldFallback(kind, new Vector3(x, y, z)))
                        {
                            _saveRequestedAfterRestore = true;
                            continue;
                        }

                        GameObject restoredInstance = NetworkWandRegistry.SpawnServerAt(
                            kind, new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw), true);

                        if (restoredInstance != null)
                        {
                            int restoredTrait = 0;
                            int restoredBasePrice = 0;
                            // Both tail fields must parse; otherwise the wand keeps whatever
                            // modifiers it spawned with.
                            if (parts.Length >= 11 &&
                                int.TryParse(parts[9], out restoredTrait) &&
                                int.TryParse(parts[10], out restoredBasePrice))
                            {
                                WandModifierSystem.RestoreTail(restoredInstance, restoredTrait, restoredBasePrice);
                            }

                            restored++;
                        }
                    }
                    else if (parts.Length >= 2 && string.Equals(parts[0], "I", StringComparison.OrdinalIgnoreCase) &&
                             Enum.TryParse(parts[1], true, out WandKind inventoryKind) &&
                             Enum.IsDefined(typeof(WandKind), inventoryKind))
                    {
                        if (NativeWandPersistence.ConsumeInventoryFallback(inventoryKind))
                        {
                            _saveRequestedAfterRestore = true;
                            continue;
                        }

                        // int.TryParse writes 0 on failure, so a present but unreadable slot field
                        // becomes 0, not -1.
                        int preferred = -1;
                        if (parts.Length >= 3)
                            int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out preferred);

                        // Trait and base price are read only when both fields exist; each
                        // unreadable one stays 0.
                        int trait = 0, basePrice = 0;
                        if (parts.Length >= 5)
                        {
                            int.TryParse(parts[3], out trait);
                            int.TryParse(parts[4], out basePrice);
                        }

                        // The first placement attempt comes 0.25 seconds after the restore, and
                        // only once the local pawn and inventory are ready.
                        PendingInventory.Add(new PendingInventoryRestore
                        {
                            Kind = inventoryKind,
                            Trait = trait,
                            BasePrice = basePrice,
                            PreferredSlot = preferred,
                            NextAttemptAt = Time.unscaledTime + 0.25f,
                            Attempts = 0
                        });
                        queued++;
                    }
                    else
                    {
                        // Legacy row without a prefix: kind, position and rotation.
                        if (parts.Length != 8 ||
                            !Enum.TryParse(parts[0], true, out WandKind legacyKind) ||
                            !TryF(parts[1], out float legacyX) ||
                            !TryF(parts[2], out float legacyY) ||
                            !TryF(parts[3], out float legacyZ) ||
                            !TryF(parts[4], out float legacyQx) ||
                            !TryF(parts[5], out float legacyQy) ||
                            !TryF(parts[6], out float legacyQz) ||
                            !TryF(parts[7], out float legacyQw))
                            continue;

                        GameObject legacyInstance = NetworkWandRegistry.SpawnServerAt(
                            legacyKind, new Vector3(legacyX, legacyY, legacyZ),
                            new Quaternion(legacyQx, legacyQy, legacyQz, legacyQw), true);
                        if (legacyInstance != null)
                        {
                            restored++;
                        }
                    }
                }

                // Queued wands are counted here even though they are not placed yet.
                Plugin.Log.LogInfo("Custom wand persistence for " + _sessionWorldKey + ": restored " + restored +
                                   " world wand(s), queued " + queued + " inventory wand(s)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Custom wand restore failed: " + ex);
            }
        }

        /// <summary>
        /// Tries each due queued wand: resolve a slot, spawn the wand at the local pawn, apply its
        /// modifier tail, and place it into that slot. It needs a local pawn and a ready inventory
        /// bridge. The loop runs backwards so RemoveAt(i) does not skip the next entry.
        /// </summary>
        static void UpdatePendingInventoryRestore()
        {
            if (PendingInventory.Count == 0 || Pawn.LocalInstance == null)
                return;

            if (!InventoryRestoreBridge.IsReady())
                return;

            float now = Time.unscaledTime;
            bool changed = false;

            for (int i = PendingInventory.Count - 1; i >= 0; i--)
            {
                PendingInventoryRestore pending = PendingInventory[i];
                if (now < pending.NextAttemptAt)
                    continue;

                int usableSlot = InventoryRestoreBridge.ResolveUsableSlot(pending.PreferredSlot);
                // No usable slot yet means backoff without spawning. After an 11th failure the
                // next try is 2 seconds away instead of 0.75.
                if (usableSlot < 0)
                {
                    pending.Attempts++;
                    pending.NextAttemptAt = now + (pending.Attempts > 10 ? 2.0f : InventoryRetryInterval);
                    continue;
                }

                // Spawned at the local pawn's position so the inventory code can take it from
                // there.
                GameObject inventoryInstance = NetworkWandRegistry.SpawnServerAt(
                    pending.Kind,
                    Pawn.LocalInstance.transform.position,
                    Quaternion.identity,
                    true);

                // A failed spawn retries at the short interval whatever the attempt count.
                if (inventoryInstance == null)
                {
                    pending.Attempts++;
                    pending.NextAttemptAt = now + InventoryRetryInterval;
                    continue;
                }

                WandModifierSystem.RestoreTail(inventoryInstance, pending.Trait, pending.BasePrice);

                bool inventoryPlaced = false;
                int actualSlot = -1;
                // The finally resets the flag even if placement throws, so saves are not held back
                // forever.
                _insideInventoryRestore = true;
                try
                {
                    inventoryPlaced = InventoryRestoreBridge.TryPlaceInInventory(inventoryInstance, usableSlot, out actualSlot);
                }
                finally
                {
                    _insideInventoryRestore = false;
                }

                // Placed: the entry leaves the queue, and the change triggers a save after the
                // loop.
                if (inventoryPlaced)
                {
                    Plugin.Log.LogInfo("Restored " + pending.Kind +
                                       " wand through native PawnInventory slot " + actualSlot);
                    PendingInventory.RemoveAt(i);
                    changed = true;
                    continue;
                }

                // A failed placement destroys the spawned copy so no stray world wand is left,
                // then retries later with the same backoff. The warning fires once, on exactly the
                // tenth failure.
                if (NetworkServer.active && inventoryInstance != null)
                    NetworkServer.Destroy(inventoryInstance);

                pending.Attempts++;
                pending.NextAttemptAt = now + (pending.Attempts > 10 ? 2.0f : InventoryRetryInterval);
                if (pending.Attempts == 10)
                    Plugin.Log.LogWarning("Inventory restore for " + pending.Kind +
                                          " is still waiting; no world copy was left behind");
            }

            // At most one save per call, covering both newly placed wands and any save deferred
            // during placement.
            if (changed || _saveRequestedAfterRestore)
            {
                _saveRequestedAfterRestore = false;
                SaveNow(false);
            }
        }

        /// <summary>
        /// Copies the legacy file into the current world only when this world has no file yet. It
        /// then renames the legacy file to an archive name, or deletes it if that archive already
        /// exists. For slot_1 the archive is "YAPYAPExpanded_wands.txt.migrated_to_slot_1". Once
        /// the legacy file is gone, no other world migrates it. Errors are only logged.
        /// </summary>
        static void TryMigrateLegacySaveForCurrentWorld()
        {
            if (File.Exists(SavePath) || !File.Exists(LegacySavePath))
                return;

            try
            {
                File.Copy(LegacySavePath, SavePath, false);
                string archived = LegacySavePath + ".migrated_to_" + _sessionWorldKey;
                if (!File.Exists(archived))
                    File.Move(LegacySavePath, archived);
                else
                    File.Delete(LegacySavePath);
                Plugin.Log.LogInfo("Migrated old global custom-wand save into " + _sessionWorldKey +
                                   ". Each YAPYAP save slot now has its own wand file.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Legacy wand save migration skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Round-trip "R" format with the invariant culture, so saved floats parse back to the same
        /// value on any locale.
        /// </summary>
        static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant-culture parse that matches F's output.
        /// </summary>
        static bool TryF(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Builds the file name for key "slot_N" directly, the same name SavePath yields for that
        /// slot. Negative slots and missing files are ignored, and failures only log a warning.
        /// </summary>
        internal static void DeleteSaveForSlot(int slot)
        {
            if (slot < 0)
                return;

            try
            {
                string path = Path.Combine(Paths.ConfigPath,
                    "YAPYAPExpanded_wands_slot_" + slot + ".txt");
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Plugin.Log.LogInfo("Deleted custom wand persistence together with YAPYAP save slot " + slot);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not delete custom wand persistence for slot " + slot + ": " + ex.Message);
            }
        }
    }
}
