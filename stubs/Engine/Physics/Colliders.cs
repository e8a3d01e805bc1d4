// Stand-in for the Unity engine (UnityEngine): colliders (box, sphere, capsule, mesh by its bounds) and their shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        public Collider() { s_All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Unity's material getter returns a copy of the shared material made for this collider;
        /// here it returns the shared one itself and creates a default one only when none is set,
        /// so changes through material reach every collider sharing it.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);

        internal bool Answers => enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy && m_GameObject.InScene && HasShape;
        internal virtual bool HasShape => true;

        internal Shape WorldShape()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var s = new Shape();
            Fill(ref s, m);
            return s;
        }

        internal virtual void Fill(ref Shape s, Matrix4x4 m) { }

        /// <summary>
        /// Unity gives empty bounds for a disabled collider or an inactive object; here enabled and
        /// active state are ignored, and only a collider without a shape gets zero size at its
        /// position.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (!HasShape) return new Bounds(transform.position, Vector3.zero);
                return WorldShape().Bounds;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Answers || !WorldShape().Raycast(ray.origin, ray.direction, out float d, out Vector3 n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * d, normal = n, distance = d, m_Collider = this };
            return true;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            s_All.Remove(this);
            Physics.Forget(this);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void Fill(ref Shape s, Matrix4x4 m) => s.SetBox(m, center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void Fill(ref Shape s, Matrix4x4 m)
        {
            Vector3 ls = m.lossyScale;
            Vector3 c = m.MultiplyPoint3x4(center);
            s.SetCapsule(c, c, radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void Fill(ref Shape s, Matrix4x4 m)
        {
            Vector3 ls = m.lossyScale;
            float axisScale = Mathf.Abs(ls[direction]);
            float r = radius * Mathf.Max(Mathf.Abs(ls[(direction + 1) % 3]), Mathf.Abs(ls[(direction + 2) % 3]));
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = m.MultiplyPoint3x4(center);
            Vector3 worldAxis = m.MultiplyVector(axis).normalized;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            s.SetCapsule(c - worldAxis * half, c + worldAxis * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool HasShape => sharedMesh is not null;
        /// <summary>
        /// The mesh is treated as its bounding box, moved by the object's matrix, for every query
        /// whether or not convex is set; Unity tests the real triangles or the convex hull.
        /// </summary>
        internal override void Fill(ref Shape s, Matrix4x4 m)
        {
            Bounds b = sharedMesh.bounds;
            s.SetBox(m, b.center, b.extents);
        }
    }

    internal struct Shape
    {
        bool m_Box;
        Vector3 m_Center, m_AxisX, m_AxisY, m_AxisZ, m_Half, m_A, m_B;
        float m_Radius;

        public void SetBox(Matrix4x4 m, Vector3 localCenter, Vector3 localHalf)
        {
            m_Box = true;
            m_Center = m.MultiplyPoint3x4(localCenter);
            Vector3 x = m.MultiplyVector(Vector3.right), y = m.MultiplyVector(Vector3.up), z = m.MultiplyVector(Vector3.forward);
            m_Half = new Vector3(Mathf.Abs(localHalf.x) * x.magnitude, Mathf.Abs(localHalf.y) * y.magnitude, Mathf.Abs(localHalf.z) * z.magnitude);
            m_AxisX = x.normalized; m_AxisY = y.normalized; m_AxisZ = z.normalized;
        }

        public void SetBox(Vector3 center, Vector3 half, Quaternion rotation)
        {
            m_Box = true;
            m_Center = center;
            m_Half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            m_AxisX = rotation * Vector3.right; m_AxisY = rotation * Vector3.up; m_AxisZ = rotation * Vector3.forward;
        }

        public void SetCapsule(Vector3 a, Vector3 b, float radius)
        {
            m_Box = false;
            m_A = a; m_B = b; m_Radius = radius;
        }

        public Bounds Bounds
        {
            get
            {
                if (!m_Box)
                {
                    var b = new Bounds(m_A, Vector3.zero);
                    b.Encapsulate(m_B);
                    b.Expand(m_Radius * 2f);
                    return b;
                }
                Vector3 e = new Vector3(
                    Mathf.Abs(m_AxisX.x) * m_Half.x + Mathf.Abs(m_AxisY.x) * m_Half.y + Mathf.Abs(m_AxisZ.x) * m_Half.z,
                    Mathf.Abs(m_AxisX.y) * m_Half.x + Mathf.Abs(m_AxisY.y) * m_Half.y + Mathf.Abs(m_AxisZ.y) * m_Half.z,
                    Mathf.Abs(m_AxisX.z) * m_Half.x + Mathf.Abs(m_AxisY.z) * m_Half.y + Mathf.Abs(m_AxisZ.z) * m_Half.z);
                return new Bounds(m_Center, e * 2f);
            }
        }

        Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - m_Center;
            return new Vector3(Vector3.Dot(d, m_AxisX), Vector3.Dot(d, m_AxisY), Vector3.Dot(d, m_AxisZ));
        }

        Vector3 ToWorld(Vector3 l) => m_Center + m_AxisX * l.x + m_AxisY * l.y + m_AxisZ * l.z;

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public Vector3 Closest(Vector3 p)
        {
            if (m_Box)
            {
                Vector3 l = ToLocal(p);
                return ToWorld(new Vector3(Mathf.Clamp(l.x, -m_Half.x, m_Half.x), Mathf.Clamp(l.y, -m_Half.y, m_Half.y), Mathf.Clamp(l.z, -m_Half.z, m_Half.z)));
            }
            Vector3 s = OnSegment(m_A, m_B, p);
            Vector3 d = p - s;
            float dist = d.magnitude;
            return dist <= m_Radius ? p : s + d / dist * m_Radius;
        }

        public float DistanceToSegment(Vector3 a, Vector3 b)
        {
            Vector3 p = (a + b) * 0.5f;
            for (int i = 0; i < 24; i++)
            {
                Vector3 q = Closest(p);
                Vector3 next = OnSegment(a, b, q);
                if ((next - p).sqrMagnitude < 1e-12f) { p = next; break; }
                p = next;
            }
            return (Closest(p) - p).magnitude;
        }

        public bool OverlapsBox(Shape box)
        {
            if (!m_Box) return box.DistanceToSegment(m_A, m_B) <= m_Radius;
            Vector3[] a = { m_AxisX, m_AxisY, m_AxisZ }, b = { box.m_AxisX, box.m_AxisY, box.m_AxisZ };
            var axes = new List<Vector3>(a);
            axes.AddRange(b);
            foreach (Vector3 u in a)
                foreach (Vector3 v in b)
                {
                    Vector3 c = Vector3.Cross(u, v);
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            Vector3 t = box.m_Center - m_Center;
            foreach (Vector3 axis in axes)
                if (Mathf.Abs(Vector3.Dot(t, axis)) > Project(axis) + box.Project(axis)) return false;
            return true;
        }

        float Project(Vector3 axis) =>
            m_Half.x * Mathf.Abs(Vector3.Dot(m_AxisX, axis)) + m_Half.y * Mathf.Abs(Vector3.Dot(m_AxisY, axis)) + m_Half.z * Mathf.Abs(Vector3.Dot(m_AxisZ, axis));

        public bool Raycast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            if (m_Box)
            {
                Vector3 o = ToLocal(origin), d = new Vector3(Vector3.Dot(dir, m_AxisX), Vector3.Dot(dir, m_AxisY), Vector3.Dot(dir, m_AxisZ));
                if (!Physics.RayBox(o, d, -m_Half, m_Half, out distance, out Vector3 ln) || distance < 0f) return false;
                normal = (m_AxisX * ln.x + m_AxisY * ln.y + m_AxisZ * ln.z).normalized;
                return true;
            }
            distance = -1f;
            if ((OnSegment(m_A, m_B, origin) - origin).sqrMagnitude <= m_Radius * m_Radius) return false;
            Vector3 ba = m_B - m_A, oa = origin - m_A;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
            float a = baba - bard * bard;
            if (baba > 1e-12f && a > 1e-9f)
            {
                float b = baba * Vector3.Dot(dir, oa) - baoa * bard, c = baba * Vector3.Dot(oa, oa) - baoa * baoa - m_Radius * m_Radius * baba;
                float h = b * b - a * c;
                if (h < 0f) return false;
                float t = (-b - Mathf.Sqrt(h)) / a, y = baoa + t * bard;
                if (y > 0f && y < baba && t >= 0f) distance = t;
            }
            if (distance < 0f)
            {
                foreach (Vector3 cap in new[] { m_A, m_B })
                {
                    Vector3 oc = origin - cap;
                    float b = Vector3.Dot(dir, oc), c = Vector3.Dot(oc, oc) - m_Radius * m_Radius, h = b * b - c;
                    if (h < 0f) continue;
                    float t = -b - Mathf.Sqrt(h);
                    if (t >= 0f && (distance < 0f || t < distance)) distance = t;
                }
            }
            if (distance < 0f) return false;
            Vector3 p = origin + dir * distance;
            normal = (p - OnSegment(m_A, m_B, p)).normalized;
            return true;
        }
    }
}
