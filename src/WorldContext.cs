/*
 * Tracks which YAPYAP save slot is active, using reflection on the arguments and instances of game
 * methods. WorldContextPatcher scans the game assembly once at Install and attaches Harmony
 * prefixes to SaveManager load and delete methods and to UISaveSlot load, play and select methods.
 * The load and UI prefixes feed a slot number into WorldContext. The delete prefix removes that
 * slot's wand file instead. A slot of -1 means none captured yet; the world key is then
 * "slot_unknown".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Mirror;
using YAPYAP;

namespace YAPYAPExpanded
{
    /// <summary>
    /// Captures YAPYAP's current save/world slot from vanilla methods.
    /// The slot is the identity for a run/server world.
    /// </summary>
    internal static class WorldContext
    {
        /// <summary>
        /// Starts at -1. SetSlot never stores a negative value, so once captured it stays a valid
        /// slot for the rest of the process.
        /// </summary>
        private static int _currentSaveSlot = -1;
        /// <summary>
        /// Incremented only when the slot actually changes; repeating the same slot leaves it
        /// alone.
        /// </summary>
        private static int _revision;

        internal static int CurrentSaveSlot => _currentSaveSlot;
        internal static int Revision => _revision;
        /// <summary>
        /// Slot 3 gives the key "slot_3", which WandPersistence uses in its file name.
        /// </summary>
        internal static string CurrentWorldKey =>
            _currentSaveSlot >= 0 ? "slot_" + _currentSaveSlot : "slot_unknown";

        internal static void CaptureSlotObject(object source)
        {
            SetSlot(ResolveSlotFromObject(source));
        }

        internal static void CaptureSlotArgs(object[] args)
        {
            SetSlot(ResolveSlotFromArgs(args));
        }

        /// <summary>
        /// Returns the first argument, left to right, that is itself a non-negative integer or
        /// exposes a slot member. The first non-negative integer argument wins whatever it stands
        /// for, and a negative one is passed over. Null args gives -1.
        /// </summary>
        internal static int ResolveSlotFromArgs(object[] args)
        {
            if (args == null)
                return -1;

            for (int i = 0; i < args.Length; i++)
            {
                int direct = ToNonNegativeInt(args[i]);
                if (direct >= 0)
                    return direct;

                int nested = ResolveSlotFromObject(args[i]);
                if (nested >= 0)
                    return nested;
            }

            return -1;
        }

        /// <summary>
        /// Looks for a slot value on an object in two passes. First it tries each fixed name,
        /// property before field, public or not, static or instance. Then it tries any field whose
        /// name contains "slot", ignoring case. Only integer values accepted by ToNonNegativeInt
        /// count, and any member that throws is skipped.
        /// </summary>
        internal static int ResolveSlotFromObject(object obj)
        {
            if (obj == null)
                return -1;

            Type t = obj.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            string[] names = { "SlotIndex", "slotIndex", "_slotIndex", "CurrentSlot", "currentSlot", "_currentSlot", "SelectedSlot", "selectedSlot", "_selectedSlot", "SaveSlot", "saveSlot", "_saveSlot" };
            foreach (string name in names)
            {
                PropertyInfo p = t.GetProperty(name, flags);
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    try
                    {
                        // Static getters are invoked with a null target, instance getters with the
                        // object.
                        object target = p.GetGetMethod(true) != null && p.GetGetMethod(true).IsStatic ? null : obj;
                        int slot = ToNonNegativeInt(p.GetValue(target, null));
                        if (slot >= 0)
                            return slot;
                    }
                    catch
                    {
                    }
                }

                FieldInfo f = t.GetField(name, flags);
                if (f != null)
                {
                    try
                    {
                        int slot = ToNonNegativeInt(f.GetValue(f.IsStatic ? null : obj));
                        if (slot >= 0)
                            return slot;
                    }
                    catch
                    {
                    }
                }
            }

            try
            {
                // Fallback pass over every field in the order GetFields returns them; the first
                // non-negative slot-named field wins.
                FieldInfo[] fields = t.GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (f.Name.IndexOf("slot", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    try
                    {
                        int slot = ToNonNegativeInt(f.GetValue(f.IsStatic ? null : obj));
                        if (slot >= 0)
                            return slot;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        internal static void SetSlotFromKnownValue(int slot)
        {
            SetSlot(slot);
        }

        /// <summary>
        /// Ignores negative and unchanged slots, so Revision and the log line move only on a real
        /// change.
        /// </summary>
        private static void SetSlot(int slot)
        {
            if (slot < 0)
                return;

            if (_currentSaveSlot == slot)
                return;

            _currentSaveSlot = slot;
            _revision++;
            Plugin.Log.LogInfo("WorldContext: active save/world = slot " + slot);
        }

        /// <summary>
        /// Accepts only boxed int, short, byte, uint and long. A uint of 3000000000 exceeds
        /// int.MaxValue and gives -1, as does long -5. Strings, floating values and any other type
        /// also give -1.
        /// </summary>
        private static int ToNonNegativeInt(object value)
        {
            if (value == null) return -1;
            try
            {
                if (value is int) return (int)value >= 0 ? (int)value : -1;
                if (value is short) { short s = (short)value; return s >= 0 ? s : -1; }
                if (value is byte) return (byte)value;
                if (value is uint) { uint u = (uint)value; return u <= int.MaxValue ? (int)u : -1; }
                if (value is long) { long l = (long)value; return l >= 0 && l <= int.MaxValue ? (int)l : -1; }
            }
            catch
            {
            }
            return -1;
        }
    }

    /// <summary>
    /// Patches the vanilla save-slot load, delete and UI selection methods.
    /// </summary>
    internal static class WorldContextPatcher
    {
        /// <summary>
        /// Remembers patched methods so a method matched twice, or a repeated Install, is never
        /// patched again.
        /// </summary>
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();

        /// <summary>
        /// Walks every type in the assembly that defines Pawn and picks methods by type and method
        /// name. When some types fail to load, the loadable subset from the exception is used, and
        /// its null entries are skipped below.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            int loadPatched = 0;
            int deletePatched = 0;
            int uiSlotPatched = 0;

            Type[] types;
            try
            {
                types = typeof(Pawn).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }

            if (types == null)
                types = new Type[0];

            MethodInfo saveLoadPrefix = AccessTools.Method(typeof(WorldContextPatcher), "CaptureLoadPrefix");
            MethodInfo saveDeletePrefix = AccessTools.Method(typeof(WorldContextPatcher), "CaptureDeletePrefix");
            MethodInfo uiSlotPrefix = AccessTools.Method(typeof(WorldContextPatcher), "CaptureUiSlotPrefix");

            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                if (type == null) continue;

                string typeName = type.Name ?? string.Empty;
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    continue;
                }

                // SaveManager methods must take an integer or slot-named parameter. A name with
                // "load" plus "save" or "slot", such as "LoadSaveSlot", becomes a load hook.
                // Otherwise "delete" or "remove" plus "save" or "slot", such as "DeleteSave",
                // becomes a delete hook. A name matching both is treated as load only.
                if (string.Equals(typeName, "SaveManager", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < methods.Length; j++)
                    {
                        MethodInfo m = methods[j];
                        if (m == null || m.ContainsGenericParameters) continue;
                        if (!HasSlotLikeParameter(m)) continue;

                        string n = m.Name ?? string.Empty;
                        if (n.IndexOf("load", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            (n.IndexOf("save", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             n.IndexOf("slot", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            if (PatchSafe(harmony, m, saveLoadPrefix)) loadPatched++;
                            continue;
                        }

                        if ((n.IndexOf("delete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             n.IndexOf("remove", StringComparison.OrdinalIgnoreCase) >= 0) &&
                            (n.IndexOf("save", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             n.IndexOf("slot", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            if (PatchSafe(harmony, m, saveDeletePrefix)) deletePatched++;
                            continue;
                        }
                    }
                }

                // UISaveSlot methods need no slot-like parameter, since their prefix reads the
                // slot from the instance first.
                if (string.Equals(typeName, "UISaveSlot", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < methods.Length; j++)
                    {
                        MethodInfo m = methods[j];
                        if (m == null || m.ContainsGenericParameters) continue;
                        string n = m.Name ?? string.Empty;
                        if (n.IndexOf("load", StringComparison.OrdinalIgnoreCase) < 0 &&
                            n.IndexOf("play", StringComparison.OrdinalIgnoreCase) < 0 &&
                            n.IndexOf("select", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        if (PatchSafe(harmony, m, uiSlotPrefix)) uiSlotPatched++;
                    }
                }
            }

            Plugin.Log.LogInfo("WorldContext patches installed | SaveManager load=" + loadPatched +
                               " delete=" + deletePatched + " | UISaveSlot=" + uiSlotPatched);

            // Delete hooks do not count here because they never set the slot. Without a load or UI
            // hook the slot stays -1, and WandPersistence keeps waiting.
            if (loadPatched == 0 && uiSlotPatched == 0)
                Plugin.Log.LogWarning("WorldContext: no save-slot entry method was found. Persistence will wait rather than share data between worlds.");
        }

        /// <summary>
        /// Returns true only for a method newly and successfully patched; a failed patch is logged
        /// and not recorded, so a later call may try it again.
        /// </summary>
        private static bool PatchSafe(Harmony harmony, MethodBase original, MethodInfo prefix)
        {
            if (original == null || prefix == null || Patched.Contains(original)) return false;
            try
            {
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                Patched.Add(original);
                Plugin.Log.LogInfo("WorldContext: patched " + original.DeclaringType.FullName + "." + original.Name);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("WorldContext: could not patch " + original.DeclaringType.FullName + "." + original.Name + ": " + e.Message);
                return false;
            }
    }

        /// <summary>
        /// True when any parameter has an integer type or a name containing "slot"; reflection
        /// errors count as false.
        /// </summary>
        private static bool HasSlotLikeParameter(MethodInfo method)
        {
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    if (type == typeof(int) || type == typeof(uint) || type == typeof(short) ||
                        type == typeof(byte) || type == typeof(long))
                        return true;

                    string name = parameters[i].Name ?? string.Empty;
                    if (name.IndexOf("slot", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Harmony fills __args with the patched method's arguments, letting one prefix serve
        /// methods of any signature.
        /// </summary>
        private static void CaptureLoadPrefix(object[] __args)
        {
            WorldContext.CaptureSlotArgs(__args);
        }

        /// <summary>
        /// Runs before the vanilla delete and leaves the current slot unchanged; it only removes
        /// the matching wand file.
        /// </summary>
        private static void CaptureDeletePrefix(object[] __args)
        {
            int slot = WorldContext.ResolveSlotFromArgs(__args);
            if (slot >= 0)
                WandPersistence.DeleteSaveForSlot(slot);
        }

        /// <summary>
        /// The slot held by the UI slot object takes precedence; the arguments are consulted only
        /// when the instance yields none.
        /// </summary>
        private static void CaptureUiSlotPrefix(object __instance, object[] __args)
        {
            int slot = WorldContext.ResolveSlotFromObject(__instance);
            if (slot < 0)
                slot = WorldContext.ResolveSlotFromArgs(__args);
            if (slot >= 0)
                WorldContext.SetSlotFromKnownValue(slot);
        }
    }
}
