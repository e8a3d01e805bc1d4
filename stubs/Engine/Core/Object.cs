// Stand-in for the Unity engine (UnityEngine): the base object with Unity's null semantics, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave exist here, while Unity's HideFlags also has HideInHierarchy,
    /// HideInInspector, DontSaveInEditor, NotEditable, DontSaveInBuild, DontUnloadUnusedAsset and
    /// DontSave.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_NextId;
        internal static readonly List<Object> s_All = new List<Object>();

        int m_InstanceID;
        string m_Name;
        internal bool m_Destroyed;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_All.Add(this);
        }

        public virtual string name
        {
            get => m_Name ?? "";
            set => m_Name = value;
        }

        public int GetInstanceID() => m_InstanceID;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null && y is null) return true;
            if (y is null) return x.m_Destroyed;
            if (x is null) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            StandInEngine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, while Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_Scene = SceneManagement.Scene.DontDestroyOnLoad;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiation.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiation.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiation.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Instantiation.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Instantiation.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Instantiation.Clone(original, null, false, position, rotation);

        internal virtual Object CloneShallow() => (Object)MemberwiseClone();
        internal void TakeNewIdentity()
        {
            m_InstanceID = ++s_NextId;
            s_All.Add(this);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)Live(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (Object o in s_All.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (o is Component && go is null) continue;
                if (go is not null && !includeInactive && !(go.activeInHierarchy && go.InScene)) continue;
                yield return o;
            }
        }
    }
}
