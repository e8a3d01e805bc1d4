// Stand-in for the Unity engine (UnityEngine): the frame loop (not Unity API) that plays frames for the start and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInEngine
    {
        enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

        static readonly string[] s_MsgNames = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();

        public static void PlayFrame(float deltaTime = 1f / 60f)
        {
            FlushDestroy();
            Time.BeginFrame(deltaTime);
            InputSystem.StandInDevices.BeginFrame();
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.m_Time + 1e-6f)
            {
                Time.m_FixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Broadcast(Msg.FixedUpdate);
                    RunCoroutines(c => c.m_Wait is WaitForFixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally { Time.inFixedTimeStep = false; }
            }
            RunStarts();
            Broadcast(Msg.Update);
            RunCoroutines(c => c.m_Wait is not WaitForEndOfFrame && c.m_Wait is not WaitForFixedUpdate && c.m_WaitFrame < Time.frameCount && Ready(c));
            Broadcast(Msg.LateUpdate);
            // OnGUI is sent once per frame here, while Unity sends it once per GUI event, so at
            // least a layout call and a repaint call each frame.
            Broadcast(Msg.OnGUI);
            RunCoroutines(c => c.m_Wait is WaitForEndOfFrame);
            FlushDestroy();
        }

        public static void Play(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += deltaTime) PlayFrame(deltaTime);
        }

        public static void Reset()
        {
            foreach (Object o in Object.s_All.ToArray())
                if (o is GameObject go && !go.m_Destroyed && go.transform.m_Parent is null) go.DestroyNow();
            foreach (Object o in Object.s_All.ToArray()) o.DestroyNow();
            Object.s_All.Clear();
            s_PendingStart.Clear();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            Time.Reset(keepClock: true);
            Physics.Reset();
            InputSystem.StandInDevices.Reset();
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            if (!s_PendingDestroy.Any(p => ReferenceEquals(p.obj, obj))) s_PendingDestroy.Add((obj, Time.time + delay));
        }

        static void FlushDestroy()
        {
            var due = s_PendingDestroy.Where(p => p.due <= Time.time).ToList();
            s_PendingDestroy.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) p.obj.DestroyNow();
            Object.s_All.RemoveAll(o => o.m_Destroyed);
        }

        internal static void Refresh(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb) Refresh(mb);
            foreach (Transform child in go.transform.m_Children.ToArray()) Refresh(child.m_GameObject);
        }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject is null) return;
            bool active = mb.m_GameObject.activeInHierarchy && mb.m_GameObject.InScene;
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, Msg.Awake);
                if (mb.m_Destroyed) return;
                active = mb.m_GameObject.activeInHierarchy && mb.m_GameObject.InScene;
            }
            bool want = active && mb.m_Enabled;
            if (want && !mb.m_EnableCalled)
            {
                mb.m_EnableCalled = true;
                if (!mb.m_Started && !s_PendingStart.Contains(mb)) s_PendingStart.Add(mb);
                Send(mb, Msg.OnEnable);
            }
            else if (!want && mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                Send(mb, Msg.OnDisable);
                if (!active) StopCoroutine(mb, null, null);
            }
        }

        internal static void Retire(MonoBehaviour mb)
        {
            if (mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                Send(mb, Msg.OnDisable);
            }
            StopCoroutine(mb, null, null);
            s_PendingStart.Remove(mb);
            if (mb.m_Awoken) Send(mb, Msg.OnDestroy);
        }

        static void RunStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                MonoBehaviour[] batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    Send(mb, Msg.Start);
                }
            }
        }

        static void Broadcast(Msg msg)
        {
            var targets = Object.s_All.OfType<MonoBehaviour>()
                .Where(mb => Method(mb.GetType(), msg) is not null)
                .OrderBy(mb => Order(mb.GetType())).ToArray();
            foreach (MonoBehaviour mb in targets)
                if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, msg);
        }

        static int Order(Type t)
        {
            if (!s_Order.TryGetValue(t, out int order))
                s_Order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        static MethodInfo Method(Type type, Msg msg)
        {
            if (!s_Messages.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[s_MsgNames.Length];
                for (int i = 0; i < methods.Length; i++)
                    for (Type t = type; t is not null && t != typeof(MonoBehaviour) && methods[i] is null; t = t.BaseType)
                        methods[i] = t.GetMethod(s_MsgNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[type] = methods;
            }
            return methods[(int)msg];
        }

        static void Send(MonoBehaviour mb, Msg msg)
        {
            MethodInfo m = Method(mb.GetType(), msg);
            if (m is null) return;
            try
            {
                object result = m.Invoke(mb, null);
                if (msg == Msg.Start && result is IEnumerator routine) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
        }

        /// <summary>
        /// Only enabled behaviours on active objects, and only an OnCollisionEnter that takes a
        /// Collision, get the call here. Unity also sends collision messages to disabled behaviours
        /// and accepts the method with no parameter.
        /// </summary>
        internal static void SendCollisionEnter(GameObject go, Collision collision)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || !mb.isActiveAndEnabled) continue;
                MethodInfo m = null;
                for (Type t = mb.GetType(); t is not null && t != typeof(MonoBehaviour) && m is null; t = t.BaseType)
                    m = t.GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(Collision) }, null);
                try { m?.Invoke(mb, new object[] { collision }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            }
        }

        internal static void Awake(ScriptableObject so)
        {
            foreach (string name in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = null;
                for (Type t = so.GetType(); t is not null && m is null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                try { m?.Invoke(so, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, so); }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (owner.m_GameObject is null || !owner.m_GameObject.activeInHierarchy || owner.m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine coroutine, IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner) && (coroutine is null && routine is null || ReferenceEquals(c, coroutine) || ReferenceEquals(c.m_Routine, routine)))
                {
                    c.m_Done = true;
                    s_Coroutines.Remove(c);
                }
        }

        static bool Ready(Coroutine c) => c.m_Wait switch
        {
            WaitForSeconds _ => Time.time >= c.m_ResumeAt,
            Coroutine other => other.m_Done,
            _ => true
        };

        static void RunCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && ready(c)) Step(c);
        }

        static void Step(Coroutine c)
        {
            while (c.m_Stack.Count > 0)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    c.m_Stack.Clear();
                    break;
                }
                if (c.m_Done) return;
                if (!more) { c.m_Stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                c.m_Wait = current;
                c.m_WaitFrame = Time.frameCount;
                if (current is WaitForSeconds w) c.m_ResumeAt = Time.time + w.m_Seconds;
                return;
            }
            c.m_Done = true;
            s_Coroutines.Remove(c);
        }
    }
}
