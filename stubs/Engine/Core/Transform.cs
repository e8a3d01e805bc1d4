// Stand-in for the Unity engine (UnityEngine): the transform hierarchy with local and world pose.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal static Transform Replace(GameObject go, Type type)
        {
            Transform old = go.transform;
            go.m_Components.RemoveAt(0);
            var t = (Transform)Create(type, go);
            go.m_Components.Remove(t);
            go.m_Components.Insert(0, t);
            t.m_Parent = old.m_Parent;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform c in t.m_Children) c.m_Parent = t;
            if (t.m_Parent is not null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
            old.m_Destroyed = true;
            return t;
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent is null) return m_LocalScale;
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent is not null) t = t.m_Parent;
                return t;
            }
        }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.m_Destroyed) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            for (Transform t = p; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("SetParent: a transform can't be parented to its own child."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_Parent?.m_Children.Remove(this);
            // A transform taken to the root stays in the scene of the hierarchy it leaves.
            m_GameObject.m_Scene = m_GameObject.scene;
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                if (p is null) localScale = scale;
                else
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
                }
            }
            StandInEngine.Refresh(m_GameObject);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.m_GameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            // A root transform keeps its place here, where Unity moves it to the end of its
            // scene's root objects.
            if (m_Parent is null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        /// <summary>
        /// Walks a copy taken at the start, so reparenting children inside a foreach neither skips
        /// nor repeats any; Unity's enumerator reads the live children by index instead.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
}
