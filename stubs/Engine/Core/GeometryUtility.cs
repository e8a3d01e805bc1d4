// Stand-in for the Unity engine (UnityEngine): frustum planes and plane-box tests.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = Make(r3 + r0);
            planes[1] = Make(r3 - r0);
            planes[2] = Make(r3 + r1);
            planes[3] = Make(r3 - r1);
            planes[4] = Make(r3 + r2);
            planes[5] = Make(r3 - r2);
        }

        static Plane Make(Vector4 v)
        {
            var n = new Vector3(v.x, v.y, v.z);
            float len = n.magnitude;
            return new Plane { normal = n / len, distance = v.w / len };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }
    }
}
