using System;
using System.Collections.Generic;
using UnityEngine;

namespace YAPYAPExpanded
{
    internal sealed class PortalRimMesh
    {
        internal Vector3[] Vertices;
        internal Color[] Colors;
        internal Vector2[] Uv;
        internal int[] Triangles;
    }

    // Builds the coloured rim drawn around a portal opening.
    internal static class PortalRimGeometry
    {
        private static bool Finite(float x) => !(float.IsNaN(x) || float.IsInfinity(x));

        internal static float Setting(float value, float fallback, float min, float max)
        {
            if (!Finite(value)) return fallback;
            // Non-finite input takes the fallback, then the result is clamped to min..max.
            return Math.Max(min, Math.Min(max, value));
        }

        internal static float Opacity(float time, float opacity, bool pulse, float period, int side)
        {
            opacity = Setting(opacity, .9f, 0, 1);
            period = Setting(period, 3.5f, .5f, 12);
            if (!pulse || !Finite(time)) return opacity;
            // Sides differ by a quarter period in phase, so the two faces never peak together.
            double phase = time * 2 * Math.PI / period + side * Math.PI * .5;
            // Pulse swings opacity between 88% and 100% of the setting.
            return opacity * (.94f + .06f * (float)Math.Sin(phase));
        }

        /// <summary>
        /// One Stadium quad per segment, each spanning its share of the turn. The band is 0.27
        /// thick in width units, so its inner edge stays at 0.97 × radius and a wider rim grows
        /// outward only. Side 1 is tinted a deeper violet than side 0.
        /// </summary>
        internal static PortalRimMesh Build(float radius, float width, int side, int segments)
        {
            var rim = new RimBuffers { radius = radius, width = width, points = new List<Vector3>(), colors = new List<Color>(),
                uv = new List<Vector2>(), triangles = new List<int>() };
            var tint = side == 0 ? new Color(.72f, .42f, 1f, 1f) : new Color(.55f, .28f, .95f, 1f);
            // Half a segment's length, in the local units Stadium scales, so that neighbouring quads
            // meet at the band's outer edge and overlap a little inside it.
            float half = (.97f + .27f * width) * (float)Math.Tan(Math.PI / segments) / width;
            for (int i = 0; i < segments; i++)
                Stadium((float)(i * 2 * Math.PI / segments), -half, 0f, half, 0f, .27f, tint, ref rim);
            return new PortalRimMesh { Vertices = rim.points.ToArray(), Colors = rim.colors.ToArray(), Uv = rim.uv.ToArray(),
                Triangles = rim.triangles.ToArray() };
        }

        /// <summary>
        /// Adds one quad for the segment from a to b, widened by thickness, then rotated by angle
        /// around the ring.
        /// </summary>
        private static void Stadium(float angle, float ax, float ay, float bx, float by,
            float thickness, Color tint, ref RimBuffers rim)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment has no direction for a normal and adds nothing.
            if (len < 1E-06f) return;
            float nx = -dy / len * thickness * .5f;
            float ny = dx / len * thickness * .5f;
            float ca = (float)Math.Cos(angle);
            float sa = (float)Math.Sin(angle);
            // The segment's centre line sits at this distance from the centre, growing with width;
            // width 1 gives 1.105 × radius.
            float orbit = rim.radius * (.97f + .135f * rim.width);
            int first = rim.points.Count;
            AddPoint(ax + nx, ay + ny, ref rim);
            AddPoint(bx + nx, by + ny, ref rim);
            AddPoint(bx - nx, by - ny, ref rim);
            AddPoint(ax - nx, ay - ny, ref rim);
            rim.triangles.Add(first); rim.triangles.Add(first + 1); rim.triangles.Add(first + 2);
            rim.triangles.Add(first); rim.triangles.Add(first + 2); rim.triangles.Add(first + 3);

            void AddPoint(float x, float y, ref RimBuffers r)
            {
                // Local coordinates scale with radius × width before the orbit offset is added.
                x *= r.radius * r.width;
                y *= r.radius * r.width;
                r.points.Add(new Vector3(ca * (orbit + y) - sa * x, sa * (orbit + y) + ca * x,
                    .025f * r.radius));
                r.colors.Add(tint);
                r.uv.Add(new Vector2(.5f, .5f));
            }
        }

        private struct RimBuffers
        {
            public float radius, width;
            public List<Vector3> points;
            public List<Color> colors;
            public List<Vector2> uv;
            public List<int> triangles;
        }
    }
}
