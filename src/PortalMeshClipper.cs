/*
 * Clips one triangle against a plane, using signed distances already computed for each corner, and
 * keeps the side chosen by front. Each edge emits its start vertex if it is inside, plus an
 * interpolated crossing point where the sign changes. The result is 0, 3 or 4 vertices in winding
 * order.
 */
using UnityEngine;

namespace YAPYAPExpanded;

internal struct PortalClipVertex
{
    internal Vector3 P, N;
    internal Vector2 UV;
    internal Color C;
    internal Vector4 T;
    internal int SourceIndex;

    /// <summary>
    /// Interpolated vertices get SourceIndex -1, which marks them as new rather than copied from
    /// the source mesh.
    /// </summary>
    internal static PortalClipVertex Lerp(PortalClipVertex a, PortalClipVertex b, float t) => new()
    {
        P = Vector3.LerpUnclamped(a.P, b.P, t),
        N = Vector3.LerpUnclamped(a.N, b.N, t),
        UV = Vector2.LerpUnclamped(a.UV, b.UV, t),
        C = Color.LerpUnclamped(a.C, b.C, t),
        T = Vector4.LerpUnclamped(a.T, b.T, t),
        SourceIndex = -1
    };
}

internal static class PortalMeshClipper
{
    /// <summary>
    /// output must hold at least four vertices, since removing one corner turns the triangle into a
    /// quad.
    /// </summary>
    internal static int ClipTriangle(PortalClipVertex a, PortalClipVertex b, PortalClipVertex c,
        float da, float db, float dc, bool front, PortalClipVertex[] output)
    {
        // After the sign flip, positive distances are "inside".
        var sign = front ? 1f : -1f;
        da *= sign; db *= sign; dc *= sign;
        var count = 0;
        Edge(a, b, da, db, output, ref count);
        Edge(b, c, db, dc, output, ref count);
        Edge(c, a, dc, da, output, ref count);
        return count;
    }

    private static void Edge(PortalClipVertex a, PortalClipVertex b, float da, float db,
        PortalClipVertex[] output, ref int count)
    {
        // A distance of exactly zero counts as inside, so vertices lying on the plane are kept.
        var inside = da >= 0f;
        var nextInside = db >= 0f;
        if (inside) output[count++] = a;
        // Edge crossing: with da = 1 and db = -3, t = 1 / 4 = 0.25, a quarter of the way from a to
        // b.
        if (inside != nextInside) output[count++] = PortalClipVertex.Lerp(a, b, da / (da - db));
    }
}
