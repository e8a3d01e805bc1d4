// Stand-in for the Unity engine (UnityEngine): Instantiate, a copy of a hierarchy and its components' fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Instantiation
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source is null)
            {
                Object copy = original.CloneShallow();
                copy.TakeNewIdentity();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) StandInEngine.Awake(so);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            bool active = source.m_ActiveSelf;
            root.m_ActiveSelf = false;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);

            Transform t = root.transform;
            if (parent is not null)
            {
                if (worldPositionStays && position is null)
                {
                    t.rotation = source.transform.rotation;
                    t.position = source.transform.position;
                    t.localScale = source.transform.lossyScale;
                }
                t.SetParent(parent, worldPositionStays);
            }
            if (position is not null) t.SetPositionAndRotation(position.Value, rotation.Value);
            root.m_ActiveSelf = active;
            StandInEngine.Refresh(root);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.m_ActiveSelf = source.m_ActiveSelf;
            Transform st = source.transform;
            Transform t = st.GetType() == typeof(Transform) ? go.transform : Transform.Replace(go, st.GetType());
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[source] = go;
            map[st] = t;
            foreach (Component c in source.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = Component.Create(c.GetType(), go);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
            }
            foreach (Transform child in st.m_Children.ToArray())
            {
                GameObject cc = CopyTree(child.m_GameObject, map);
                cc.transform.m_Parent = t;
                t.m_Children.Add(cc.transform);
            }
            return go;
        }

        static bool IsOwnBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type type = source.GetType(); type is not null && !IsOwnBase(type) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(Fields))
                {
                    // Private fields are copied here whether or not they carry SerializeField,
                    // unlike Unity's Instantiate, which copies only serialized fields (public ones
                    // or those marked SerializeField).
                    if (f.IsLiteral || f.IsInitOnly || f.IsNotSerialized || !Copyable(f.FieldType)) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
                }
        }

        static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t == typeof(object)) return false;
            // Any value type is copied here even without the Serializable attribute, unlike Unity,
            // which copies custom structs and classes only when they are marked Serializable.
            return t.IsValueType || t.IsSerializable;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map, depth));
                    return copy;
                }
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || depth >= 10 || t.IsValueType && t.Assembly == typeof(Object).Assembly) return value;
            object clone = t.IsValueType ? value : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }
    }
}
