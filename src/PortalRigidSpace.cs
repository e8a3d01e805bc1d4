/*
 * A rigid transform, rotation then translation, that carries points and directions from a portal
 * entrance frame to its exit frame, with helpers to normalise, invert and compose it.
 */
using System;
using UnityEngine;

namespace YAPYAPExpanded
{
    internal struct PortalRigidSpace
    {
        internal Quaternion Rotation;
        internal Vector3 Translation;
        internal static PortalRigidSpace Identity => new() { Rotation = Quaternion.identity };

        /// <summary>
        /// Normalises in double precision and throws on a zero-length, NaN or infinite quaternion.
        /// </summary>
        internal static Quaternion Unit(Quaternion q)
        {
            var n = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
            if (n < 1e-12 || double.IsNaN(n) || double.IsInfinity(n))
                throw new ArgumentException("Invalid portal rotation");
            return new Quaternion((float)(q.x / n), (float)(q.y / n), (float)(q.z / n), (float)(q.w / n));
        }

        /// <summary>
        /// The conjugate, which is the inverse only of a unit quaternion.
        /// </summary>
        internal static Quaternion InverseUnit(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        internal Vector3 Point(Vector3 point) => Translation + Rotation * point;
        internal Vector3 Vector(Vector3 vector) => Rotation * vector;
        internal Vector3 Unpoint(Vector3 point) => InverseUnit(Rotation) * (point - Translation);
        internal Vector3 Unvector(Vector3 vector) => InverseUnit(Rotation) * vector;

        internal PortalRigidSpace Inverse()
        {
            var r = InverseUnit(Rotation);
            return new PortalRigidSpace { Rotation = r, Translation = -(r * Translation) };
        }

        /// <summary>
        /// before is applied first: the result's Point(p) equals after.Point(before.Point(p)).
        /// </summary>
        internal static PortalRigidSpace Compose(PortalRigidSpace after, PortalRigidSpace before) =>
            new() { Rotation = Unit(after.Rotation * before.Rotation), Translation = after.Point(before.Translation) };

        // Maps the entrance frame onto the exit frame, turned half a turn about the local up axis
        // so that entering one side means leaving the other.
        internal static PortalRigidSpace Between(Vector3 from, Quaternion fromFrame, Vector3 to, Quaternion toFrame)
        {
            var turn = new Quaternion(0f, 1f, 0f, 0f); // half turn about local up
            var rot = Unit(Unit(toFrame) * turn * InverseUnit(Unit(fromFrame)));
            // The translation makes the entrance point land on the exit point. Example: with
            // identity frames, a point one unit along +z from the entrance lands one unit along -z
            // from the exit.
            return new PortalRigidSpace { Rotation = rot, Translation = to - rot * from };
        }
    }
}
