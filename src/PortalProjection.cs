using UnityEngine;

namespace YAPYAPExpanded
{
    // Off-axis perspective projection through a round portal opening of the given radius.
    internal static class PortalProjection
    {
        // `depth` is the distance from the eye to the portal plane; the near plane sits just
        // beyond it.
        internal static bool TryBuild(
            float eyeX,
            float eyeY,
            float depth,
            float radius,
            float far,
            out Matrix4x4 projection
        )
        {
            projection = default;
            if (!Finite(eyeX) || !Finite(eyeY) || !Finite(depth) || !Finite(radius) || !Finite(far)
                || depth <= 0.0001f || radius <= 0f || far <= depth + 0.001f)
                return false;
            // The near plane sits 0.001 past the portal so geometry between the eye and the
            // opening is clipped away.
            var near = depth + 0.001f;
            // With the eye at (eyeX, eyeY) the window edges at ±radius map to clip ±1; e.g. depth
            // 2, radius 1 gives scale 2.
            projection.m00 = depth / radius;
            projection.m02 = -eyeX / radius;
            projection.m11 = depth / radius;
            projection.m12 = -eyeY / radius;
            // Computed in double so a large far over a small near loses less precision before the
            // finite check.
            projection.m22 = (float)(-((double)far + near) / (far - near));
            projection.m23 = (float)(-2d * far * near / (far - near));
            projection.m32 = -1f;
            if (!Finite(projection.m00) || !Finite(projection.m02) || !Finite(projection.m11)
                || !Finite(projection.m12) || !Finite(projection.m22) || !Finite(projection.m23))
            {
                projection = default;
                return false;
            }
            return true;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
