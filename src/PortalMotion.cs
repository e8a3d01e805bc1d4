/*
 * Converts a body's angular velocity to and from a text form, "spin:x|y|z", and rotates a player
 * controller's stored velocity vectors by a portal turn. Decode accepts only the exact prefix,
 * three parts and finite floats, and leaves zero in every failure case. Controller rotates private
 * movement fields through reflection and then forces the pawn off the ground.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Small portal helpers: spin packet text and turning the player's controller velocities.
internal static class PortalMotion
{
    /// <summary>
    /// The "R" format with the invariant culture lets each float parse back to the same value.
    /// </summary>
    internal static string Encode(Vector3 angular) => "spin:" +
        angular.x.ToString("R", CultureInfo.InvariantCulture) + "|" +
        angular.y.ToString("R", CultureInfo.InvariantCulture) + "|" +
        angular.z.ToString("R", CultureInfo.InvariantCulture);

    internal static bool Decode(string text, out Vector3 angular)
    {
        angular = Vector3.zero;
        if (text == null || !text.StartsWith("spin:", StringComparison.Ordinal)) return false;
        // Substring(5) drops the five-character "spin:" prefix; a fourth separator makes the
        // length check fail.
        var values = text.Substring(5).Split('|');
        if (values.Length != 3) return false;
        var components = new float[3];
        for (var i = 0; i < 3; i++)
        {
            if (!float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out components[i]) ||
                float.IsNaN(components[i]) || float.IsInfinity(components[i])) return false;
        }
        angular = new Vector3(components[0], components[1], components[2]);
        return true;
    }

    internal static void Controller(Pawn pawn, Quaternion turn)
    {
        var machine = pawn?.ControllerStateMachine;
        var movement = machine?.MoveJumpState?.MovementComponent;
        if (movement != null)
        {
            // Each field is looked up by name on every call; names not found are skipped, and the
            // rest are rotated in place by the turn.
            foreach (var name in new[] { "_goalVel", "_previousVelocity", "_lastGroundedMoveInput", "_targetDirection", "_externalVelocity" })
            {
                var field = AccessTools.Field(typeof(ControllerMovementComponent), name);
                if (field != null) field.SetValue(movement, turn * (Vector3)field.GetValue(movement));
            }
        }
        // Forcing ungrounded keeps the pawn from snapping back to its old ground after the
        // velocities are turned.
        machine?.GroundingComponent?.ForceUngrounded();
    }
}
