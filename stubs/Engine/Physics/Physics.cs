// Stand-in for the Unity engine (UnityEngine): scene queries, ignore pairs and the plain physics step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body != null ? body.transform : m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        static readonly HashSet<(Collider, Collider)> s_Ignored = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void Reset()
        {
            s_Ignored.Clear();
            Collider.s_All.Clear();
            Rigidbody.s_All.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 is null || collider2 is null) return;
            var key = Pair(collider1, collider2);
            if (ignore) s_Ignored.Add(key);
            else s_Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 is not null && collider2 is not null && s_Ignored.Contains(Pair(collider1, collider2));

        static (Collider, Collider) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        internal static void Forget(Collider c) => s_Ignored.RemoveWhere(p => ReferenceEquals(p.Item1, c) || ReferenceEquals(p.Item2, c));

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Collider.s_All.ToArray())
                if (c.Answers && (layerMask & (1 << c.m_GameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.WorldShape().Raycast(origin, dir, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, m_Collider = c });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come back sorted nearest first in this stub, for RaycastAll and RaycastNonAlloc as
        /// well; Unity gives the hits of those two calls in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.WorldShape().DistanceToSegment(position, position) <= radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.WorldShape().DistanceToSegment(point0, point1) <= radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Shape();
            box.SetBox(center, halfExtents, orientation.Equals(default(Quaternion)) ? Quaternion.identity : orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.WorldShape().OverlapsBox(box)).ToArray();
        }

        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = Vector3.zero;
                    normal[i] = sign;
                }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            distance = tmin;
            return true;
        }

        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Rigidbody.s_All.ToArray()) body.Integrate(dt);
        }
    }
}
