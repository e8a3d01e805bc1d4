// Stand-in for the Unity engine (UnityEngine): game objects, their components and active flags.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene = SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Component.Create(typeof(Transform), this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, unlike Unity, which accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, whose setter throws a UnityException for a
        /// tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.root.gameObject.m_Scene;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_Destroyed) return false;
                return true;
            }
        }

        internal bool InScene => transform.root.m_GameObject.m_Scene.handle != 0;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            StandInEngine.Refresh(this);
        }

        /// <summary>
        /// A plain string comparison here, so a tag that is not defined just gives false; Unity's
        /// CompareTag also reports an error for such a tag.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return null;
                return Transform.Replace(this, componentType);
            }
            Component c = Component.Create(componentType, this);
            StandInEngine.Refresh(this);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component is not null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c is not null) return c;
            foreach (Transform child in transform.m_Children.ToArray())
            {
                c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c is not null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }
        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (Transform child in transform.m_Children.ToArray())
                child.m_GameObject.CollectInChildren(includeInactive, results);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(includeInactive, list);
            return list.FindAll(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(type);
                if (c is not null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_GameObject.m_Components)
                    if (!c.m_Destroyed && c is T x) results.Add(x);
            }
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in Live(typeof(GameObject), false))
            {
                var go = (GameObject)o;
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    string head = slash < 0 ? path : path.Substring(0, slash);
                    if (go.transform.m_Parent is not null || go.name != head) continue;
                    Transform found = slash < 0 ? go.transform : go.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.m_GameObject.activeInHierarchy) return found.m_GameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Cylinder falls through to here and gets a MeshCollider in this stub, unlike
                // Unity, where a created cylinder gets a CapsuleCollider.
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Transform t = transform;
            m_ActiveSelf = false;
            StandInEngine.Refresh(this);
            foreach (Transform child in t.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i > 0; i--) m_Components[i].DestroyNow();
            t.m_Parent?.m_Children.Remove(t);
            t.m_Destroyed = true;
            m_Destroyed = true;
        }
    }
}
