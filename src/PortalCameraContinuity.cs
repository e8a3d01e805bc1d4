/*
 * Applies a fading roll correction to a Cinemachine camera so its view returns smoothly to
 * gravity-up after a warp. Warp measures the camera's roll against gravity and records the start
 * time on the single component held in a static field, adding that component to the camera if
 * needed. At the Finalize stage the callback eases the roll to zero over the configured duration.
 * Clear zeroes the roll and drops the static.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace YAPYAPExpanded;

// Eases out the camera roll left over after a portal crossing.
internal sealed class PortalCameraContinuity : CinemachineExtension
{
    /// <summary>
    /// Only one camera holds an active roll; switching to another camera zeroes the previous one's
    /// roll.
    /// </summary>
    private static PortalCameraContinuity current;
    private float roll, started;

    internal static void Warp(CinemachineCamera camera, Quaternion orientation, Vector3 gravityUp)
    {
        if (camera == null) return;
        if (current == null || current.gameObject != camera.gameObject)
        {
            if (current != null) current.roll = 0f;
            current = camera.GetComponent<PortalCameraContinuity>() ?? camera.gameObject.AddComponent<PortalCameraContinuity>();
        }
        var forward = orientation * Vector3.forward;
        var up = Vector3.ProjectOnPlane(gravityUp, forward);
        // If gravity runs along the view axis its projection vanishes, so the camera's own up is
        // used instead, which gives a roll of zero.
        if (up.sqrMagnitude < 0.0001f) up = Vector3.Cross(forward, orientation * Vector3.right);
        current.roll = Vector3.SignedAngle(up, orientation * Vector3.up, forward);
        current.started = Time.unscaledTime;
    }

    protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase camera, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
    {
        if (stage != CinemachineCore.Stage.Finalize || Mathf.Abs(roll) < 0.001f) return;
        var duration = PortalViewSettings.ReorientationSeconds;
        // Unscaled time keeps the ease independent of time scale; for example, 0.25 s into a 0.5 s
        // duration gives t = 0.5, which stays 0.5 after smoothstep, so half the roll is applied.
        var t = duration <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - started) / duration);
        if (t >= 1f) { roll = 0f; return; }
        t = t * t * (3f - 2f * t);
        state.OrientationCorrection *= Quaternion.AngleAxis(roll * (1f - t), Vector3.forward);
    }

    internal static void Clear()
    {
        if (current != null) current.roll = 0f;
        current = null;
    }
}
