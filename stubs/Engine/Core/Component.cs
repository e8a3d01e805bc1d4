// Stand-in for the Unity engine (UnityEngine): components, behaviours and scripts.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] static GameObject s_Constructing;
        internal GameObject m_GameObject;

        public Component() { m_GameObject = s_Constructing; }

        internal static Component Create(Type type, GameObject owner)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("Cannot add component of type " + type);
            GameObject previous = s_Constructing;
            s_Constructing = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = owner;
                owner.m_Components.Add(c);
                return c;
            }
            finally { s_Constructing = previous; }
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? ""; set { if (m_GameObject is not null) m_GameObject.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        /// <summary>
        /// This is a plain string comparison, so a tag that is not defined simply gives false;
        /// Unity reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) StandInEngine.Retire(mb);
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && m_GameObject is not null) StandInEngine.Refresh(mb);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_EnableCalled, m_Started;

        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => StandInEngine.StopCoroutine(this, routine, null);
        public void StopCoroutine(IEnumerator routine) => StandInEngine.StopCoroutine(this, null, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeAt;
        internal int m_WaitFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
}
