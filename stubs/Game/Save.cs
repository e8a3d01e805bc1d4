// Stand-in for the game: the service registry and the save manager, which keeps its slots in memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace YAPYAP
{
    public static class Service
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service) where T : class { services[typeof(T)] = service; }

        public static void Unregister<T>(T service) where T : class
        {
            if (services.TryGetValue(typeof(T), out object current) && current == service) services.Remove(typeof(T));
        }

        public static bool Get<T>(out T service) where T : class
        {
            service = services.TryGetValue(typeof(T), out object found) ? (T)found : null;
            return service != null;
        }
    }

    public class SaveManager : MonoBehaviour
    {
        private sealed class Slot
        {
            public readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
            public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

            public Slot Copy()
            {
                Slot copy = new Slot();
                foreach (KeyValuePair<string, int> pair in Ints) copy.Ints[pair.Key] = pair.Value;
                foreach (KeyValuePair<string, string> pair in Strings) copy.Strings[pair.Key] = pair.Value;
                return copy;
            }
        }

        private readonly Dictionary<int, Slot> written = new Dictionary<int, Slot>();
        private Slot current = new Slot();
        private int currentSlot = -1;

        private void Awake() { Service.Register(this); }

        private void OnDestroy() { Service.Unregister(this); }

        private bool IsSlotValid() => currentSlot >= 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadSlot(int slot)
        {
            currentSlot = slot;
            current = written.TryGetValue(slot, out Slot saved) ? saved.Copy() : new Slot();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteSlot(int slot)
        {
            written.Remove(slot);
            if (slot == currentSlot) current = new Slot();
        }

        public void WriteCurrent()
        {
            if (IsSlotValid()) written[currentSlot] = current.Copy();
        }

        public bool TryGetInt(string key, out int value) => current.Ints.TryGetValue(key, out value);

        public void SetInt(string key, int value) { current.Ints[key] = value; }

        public bool TryGetString(string key, out string value) => current.Strings.TryGetValue(key, out value);

        public void SetString(string key, string value) { current.Strings[key] = value; }
    }
}
