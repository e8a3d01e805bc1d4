/*
 * Recomputes visibility for the game's light, room and generic cullers so that it matches a portal
 * camera's frustum. Private fields are read through reflection: it finds the manager's culling
 * context whose target is the given camera. Each managed cullable is then marked visible or hidden
 * from a bounding-box test against the frustum. Any exception is caught, and only the first one is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using YAPYAP;
using YAPYAP.Utilities;

namespace YAPYAPExpanded;

// Evaluates the game's lighting/room/generic culling for a portal camera
// against that camera's frustum.
internal static class PortalCulling
{
    private static bool warned;
    private static readonly FieldInfo Contexts = AccessTools.Field(typeof(CullingManager), "cameraCullingContexts");
    private static readonly FieldInfo Target = AccessTools.Field(typeof(CameraCullingContext), "targetCamera");
    private static readonly FieldInfo Lights = AccessTools.Field(typeof(CameraCullingContext), "lightCuller");
    private static readonly FieldInfo Rooms = AccessTools.Field(typeof(CameraCullingContext), "roomCuller");
    private static readonly FieldInfo Generic = AccessTools.Field(typeof(CameraCullingContext), "genericCuller");
    private static readonly FieldInfo[] Cullers = { Lights, Rooms, Generic };
    /// <summary>
    /// A single shared buffer that each call refills with the current camera's six frustum planes.
    /// </summary>
    private static readonly Plane[] Frustum = new Plane[6];

    internal static void Refresh(CullingManager manager, Camera camera)
    {
        if (manager == null || camera == null) return;
        try
        {
            if (!(Contexts.GetValue(manager) is List<CameraCullingContext> contexts)) return;
            GeometryUtility.CalculateFrustumPlanes(camera.cullingMatrix, Frustum);
            foreach (var context in contexts)
            {
                // Contexts that belong to other cameras are skipped; only the first match is
                // updated, because of the return below.
                if ((Camera)Target.GetValue(context) != camera) continue;
                foreach (var field in Cullers)
                {
                    if (!(field.GetValue(context) is CustomCulling culler)) continue;
                    culler.UpdateBoundingSpheres();
                    var bands = culler.GetNumberOfDistanceBands();
                    foreach (var item in culler.ManagedCullables)
                    {
                        if (item == null || !item.Enabled || item.Transform == null) continue;
                        // A floor of 0.01 gives zero-radius items a non-empty box; the cube of
                        // side 2r around the position encloses the item's bounding sphere.
                        var radius = Mathf.Max(0.01f, item.GetRadius());
                        var bounds = new Bounds(item.Transform.position, Vector3.one * (radius * 2f));
                        var visible = GeometryUtility.TestPlanesAABB(Frustum, bounds);
                        // Visible items get band 0, and hidden ones get the band count itself,
                        // which lies one past the last band index.
                        item.SetCullingState(camera, visible, visible ? 0 : bands, bands);
                    }
                }
                return;
            }
        }
        catch (Exception exception)
        {
            // After the first failure, later failures return silently for the rest of the process.
            if (warned) return;
            warned = true;
            Plugin.Log.LogWarning("Native portal culling refresh unavailable: " + exception.Message);
        }
    }
}
