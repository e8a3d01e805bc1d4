/*
 * Draws a see-through ring mesh around a circular portal and provides float-only geometry checks
 * for placing and crossing portals. Create makes a GameObject at the given pose, and Build fills
 * it once with ring data from PortalRimGeometry and a private copy of the UI default material.
 * LateUpdate then runs at most fifteen times a second of unscaled time. It moves the ring onto a
 * layer the active camera renders and, when pulsing is on, rewrites the material alpha.
 * PortalRules holds stateless predicates in coordinates where the opening spans x and y and z is
 * the signed distance from its plane.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;

namespace YAPYAPExpanded
{
    /// <summary>
    /// The high order value makes this LateUpdate run after components with lower order values, so
    /// the layer and alpha it sets come last in the frame.
    /// </summary>
    [DefaultExecutionOrder(10001)]
    internal sealed class PortalRimVisual : MonoBehaviour
    {
        private Material material;
        private Mesh mesh;
        private MeshRenderer rim;
        /// <summary>
        /// Passed to both the mesh builder and the pulse opacity, so each side gets its own
        /// geometry and phase input.
        /// </summary>
        private int side;
        /// <summary>
        /// Unscaled time before which LateUpdate does nothing.
        /// </summary>
        private float nextTick;

        /// <summary>
        /// The caller owns the returned GameObject. Destroying it runs OnDestroy, which frees the
        /// mesh and material.
        /// </summary>
        internal static GameObject Create(string name, Vector3 position, Quaternion rotation, float radius, int side)
        {
            var owner = new GameObject(name);
            owner.transform.SetPositionAndRotation(position, rotation);
            owner.AddComponent<PortalRimVisual>().Build(radius, side);
            return owner;
        }

        private void Build(float radius, int portalSide)
        {
            side = portalSide;
            // The ring is built only once, so later changes to RimWidth do not reshape an existing
            // rim.
            PortalRimMesh data = PortalRimGeometry.Build(
                radius, PortalViewSettings.RimWidth, side, 96);
            mesh = new Mesh { name = "RealityPortalRim" };
            mesh.vertices = data.Vertices;
            mesh.colors = data.Colors;
            mesh.uv = data.Uv;
            mesh.triangles = data.Triangles;
            // The vertices are assigned directly, so the bounds must be recomputed. Unity uses
            // them for culling and for rim.isVisible.
            mesh.RecalculateBounds();
            // Copying the material keeps per-rim alpha changes off the material shared by UI
            // graphics.
            material = new Material(UnityEngine.UI.Graphic.defaultGraphicMaterial)
            { name = "RealityPortalRimTint" };
            // Culling off shows both faces of the ring. ZWrite off keeps the translucent ring from
            // hiding what lies behind it.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            // The UI shader reads its depth test from this property. LessEqual lets world geometry
            // in front hide the ring.
            material.SetFloat("unity_GUIZTestMode", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            material.SetColor("_Color", new Color(
                1f, 1f, 1f, PortalViewSettings.RimOpacity));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            rim = gameObject.AddComponent<MeshRenderer>();
            rim.sharedMaterial = material;
            rim.shadowCastingMode = ShadowCastingMode.Off;
            rim.receiveShadows = false;
            rim.lightProbeUsage = LightProbeUsage.Off;
            rim.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // An opacity of zero disables the renderer rather than drawing a fully transparent
            // ring.
            rim.enabled = PortalViewSettings.RimOpacity > 0f;
        }

        private void LateUpdate()
        {
            if (rim == null || material == null
                || Time.unscaledTime < nextTick) return;
            // For example, work done at t = 2.0 s is next allowed at about 2.067 s, whatever
            // Time.timeScale is.
            nextTick = Time.unscaledTime + 1f / 15f;
            // Prefers the current camera and falls back to the main one. With no CameraManager
            // instance, output is null and the layer is left unchanged.
            Camera output = YAPYAP.CameraManager.Instance?.currentCamera
                ?? YAPYAP.CameraManager.Instance?.MainCamera;
            if (output != null)
            {
                // A negative result means the camera culls every candidate layer, and the rim is
                // then hidden.
                int visibleLayer = PortalSystem.PortalView.VisibleLayer(
                    output.cullingMask, gameObject.layer);
                rim.enabled = visibleLayer >= 0
                    && PortalViewSettings.RimOpacity > 0f;
                if (visibleLayer >= 0) gameObject.layer = visibleLayer;
            }
            // Skips the per-tick material write when the rim is off, culled, or not pulsing.
            if (!rim.enabled || !rim.isVisible
                || !PortalViewSettings.RimPulse) return;
            material.SetColor("_Color", new Color(1f, 1f, 1f,
                PortalRimGeometry.Opacity(Time.unscaledTime,
                    PortalViewSettings.RimOpacity, true,
                    PortalViewSettings.RimPulseSeconds, side)));
        }

        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }

    internal static class PortalRules
    {
        /// <summary>
        /// Accepts a signed distance between 0.02 and 0.10 with alignment of at least 0.95. For
        /// example, 0.03 passes and 0.11 fails.
        /// </summary>
        internal static bool PlacementFace(
            float signedDistance, float alignment)
        {
            return !float.IsNaN(signedDistance)
                && !float.IsInfinity(signedDistance)
                && !float.IsNaN(alignment) && !float.IsInfinity(alignment)
                && Math.Abs(signedDistance - 0.06f) <= 0.04f
                && alignment >= 0.95f;
        }
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// A normal whose vertical part has magnitude at least 0.7 counts, so both floors and
        /// ceilings qualify.
        /// </summary>
        internal static bool BodyReference(float normalY)
        {
            return Finite(normalY) && Math.Abs(normalY) >= 0.7f;
        }
        /// <summary>
        /// The upper distance bound grows with backing depth. A depth of 0.5 allows distances from
        /// 0.02 up to 0.6.
        /// </summary>
        internal static bool OpeningFace(
            float distance, float alignment, float backingDepth)
        {
            return Finite(distance) && Finite(alignment)
                && Finite(backingDepth) && backingDepth >= 0f
                && distance >= 0.02f
                && distance <= 0.1f + backingDepth
                && alignment >= 0.95f;
        }
        /// <summary>
        /// If before is already within the band, the result is true and fraction stays 0. Otherwise
        /// the value is interpolated linearly toward zero, with fraction clamped to 0..1. For
        /// example, before 1, after -1 and band 0.1 give fraction 0.5 and a value of 0, so the
        /// result is true.
        /// </summary>
        internal static bool Preparation(float before, float after,
            float band, out float fraction)
        {
            fraction = 0f;
            if (!Finite(before) || !Finite(after) || !Finite(band)
                || band <= 0f) return false;
            if (Math.Abs(before) <= band) return true;
            float delta = after - before;
            if (delta == 0f) return false;
            fraction = Math.Max(0f, Math.Min(1f, -before / delta));
            return Math.Abs(before + delta * fraction) <= band;
        }
        /// <summary>
        /// Negating z turns a point behind the plane into a positive distance. The squared bound of
        /// 0.8 r² keeps the point within about 0.894 of the radius.
        /// </summary>
        internal static bool SupportInOpening(float x, float y, float z,
            float normalAlignment, float radius,
            float backingDepth = 0f)
        {
            return radius > 0f && !float.IsNaN(radius) && !float.IsInfinity(radius)
                && OpeningFace(-z, normalAlignment, backingDepth)
                && x * x + y * y < radius * radius * 0.8f;
        }
        /// <summary>
        /// Measures from the circle centre to the nearest point of the rectangle. With x = 2,
        /// halfWidth 1 and y = 0, dx is 1, so the shapes overlap only if the radius exceeds 1.
        /// </summary>
        internal static bool Overlaps(float x, float y,
            float halfWidth, float halfHeight, float radius)
        {
            if (radius <= 0f || halfWidth < 0f || halfHeight < 0f) return false;
            double dx = Math.Max(0f, Math.Abs(x) - halfWidth);
            double dy = Math.Max(0f, Math.Abs(y) - halfHeight);
            return dx * dx + dy * dy < radius * radius;
        }
        /// <summary>
        /// Requires the farthest rectangle corner to lie strictly inside the circle. With x 0.5,
        /// halfWidth 0.5 and halfHeight 0.5, the extents are 1 and 0.5, so the radius must exceed
        /// about 1.118.
        /// </summary>
        internal static bool Fits(float x, float y,
            float halfWidth, float halfHeight, float radius)
        {
            double extentX = Math.Abs(x) + halfWidth;
            double extentY = Math.Abs(y) + halfHeight;
            return radius > 0f && halfWidth >= 0f && halfHeight >= 0f
                && Math.Pow(extentX, 2) + Math.Pow(extentY, 2) < radius * radius;
        }
        /// <summary>
        /// The segment endpoints sit at the centre plus or minus axis times halfSegment. The
        /// farther endpoint plus the capsule radius must stay inside the circle.
        /// </summary>
        internal static bool FitsCapsule(float x, float y,
            float axisX, float axisY, float halfSegment,
            float capsuleRadius, float radius)
        {
            if (radius <= 0f || capsuleRadius < 0f || halfSegment < 0f)
            {
                return false;
            }
            double boundaryX = axisX * halfSegment;
            double boundaryY = axisY * halfSegment;
            double first = Math.Sqrt(
                (x + boundaryX) * (x + boundaryX)
                + (y + boundaryY) * (y + boundaryY));
            double second = Math.Sqrt(
                (x - boundaryX) * (x - boundaryX)
                + (y - boundaryY) * (y - boundaryY));
            return Math.Max(first, second) + capsuleRadius < radius;
        }
        /// <summary>
        /// Requires the previous point in front of the plane and the current one at or behind it,
        /// then finds where the path meets z = 0. From (0,0,1) to (2,0,-1), fraction is 0.5 and the
        /// hit is at x = 1.
        /// </summary>
        internal static bool Crosses(float px, float py, float pz,
            float x, float y, float z, float radius)
        {
            if (radius <= 0f || pz <= 0f || z > 0f || z >= pz) return false;
            double fraction = (double)pz / (pz - z);
            double offsetX = px + (x - px) * fraction;
            double offsetY = py + (y - py) * fraction;
            return offsetX * offsetX + offsetY * offsetY < radius * radius;
        }
        /// <summary>
        /// Gives the part of the step taken before reaching the plane. For example, 0.3 to -0.1
        /// gives 0.75. A crossing always gives a value above 0, so 0 means no crossing.
        /// </summary>
        internal static float CrossingFraction(float before, float after)
        {
            return (before > 0f && after <= 0f && before > after)
                ? before / (before - after) : 0f;
        }
    }
}
