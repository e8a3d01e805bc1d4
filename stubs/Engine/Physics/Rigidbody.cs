// Stand-in for the Unity engine (UnityEngine): rigid bodies with forces, gravity and a plain integration step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        Vector3 m_Velocity, m_AngularVelocity, m_Force, m_Torque;
        float m_Mass = 1f;
        bool m_Sleeping;
        Collider m_Contact;

        public Rigidbody() { s_All.Add(this); }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Stored only: nothing here smooths the transform between steps, unlike Unity, which does
        /// so for Interpolate and Extrapolate.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// The centre of mass here is always the transform's position; Unity derives it from the
        /// attached colliders unless centerOfMass is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>
        /// Writes go straight to the transform in this stub, while Unity moves the body and updates
        /// the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// MovePosition and MoveRotation move the transform at once here; Unity applies them during
        /// the next physics step and interpolates kinematic bodies.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
        public void WakeUp() { m_Sleeping = false; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * m_Mass; break;
                case ForceMode.Impulse: m_Velocity += force / m_Mass; break;
                case ForceMode.VelocityChange: m_Velocity += force; break;
            }
        }

        /// <summary>
        /// Torque is divided by mass here, while Unity uses the body's inertia tensor, so angular
        /// results differ from the engine's.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_Torque += torque * m_Mass; break;
                case ForceMode.Impulse: m_AngularVelocity += torque / m_Mass; break;
                case ForceMode.VelocityChange: m_AngularVelocity += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        internal void Integrate(float dt)
        {
            if (m_Destroyed || m_GameObject is null || !m_GameObject.activeInHierarchy || !m_GameObject.InScene) return;
            if (isKinematic || m_Sleeping) { m_Force = m_Torque = Vector3.zero; return; }
            Vector3 accel = m_Force / m_Mass + (useGravity ? Physics.gravity : Vector3.zero);
            m_Velocity += accel * dt;
            m_Velocity *= 1f / (1f + linearDamping * dt);
            m_AngularVelocity += m_Torque / m_Mass * dt;
            m_AngularVelocity *= 1f / (1f + 0.05f * dt);
            m_Force = m_Torque = Vector3.zero;
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) m_Velocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) m_Velocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) m_Velocity.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) m_AngularVelocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) m_AngularVelocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) m_AngularVelocity.z = 0f;
            Transform t = transform;
            t.position += Sweep(m_Velocity * dt);
            float w = m_AngularVelocity.magnitude;
            if (w > 0f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * t.rotation;
        }

        // A move that meets a collider keeps its part along the surface: only the part into the surface is removed,
        // and the rest is swept again from where the body stopped.
        Vector3 Sweep(Vector3 move)
        {
            Vector3 done = Vector3.zero;
            bool touched = false;
            for (int pass = 0; pass < 3 && move.sqrMagnitude >= 1e-14f; pass++)
            {
                Vector3 step = SweepOnce(move, done, out Vector3 normal);
                done += step;
                if (normal == Vector3.zero) break;
                touched = true;
                move -= step;
                float into = Vector3.Dot(move, normal);
                if (into < 0f) move -= normal * into;
                into = Vector3.Dot(m_Velocity, normal);
                if (into < 0f) m_Velocity -= normal * into;
            }
            if (!touched) m_Contact = null;
            return done;
        }

        Vector3 SweepOnce(Vector3 move, Vector3 offset, out Vector3 normal)
        {
            const float skin = 0.001f;
            normal = Vector3.zero;
            float length = move.magnitude;
            if (length < 1e-7f) return move;
            var own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.Answers && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            if (own.Count == 0) return move;
            Bounds b = own[0].bounds;
            foreach (Collider c in own) b.Encapsulate(c.bounds);
            b.center += offset;
            Vector3 dir = move / length, e = b.extents;
            float reach = Mathf.Abs(dir.x) * e.x + Mathf.Abs(dir.y) * e.y + Mathf.Abs(dir.z) * e.z;
            var origins = new List<(Vector3 point, float lead)> { (b.center, reach) };
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(e * 0.98f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                float ahead = Vector3.Dot(corner - b.center, dir);
                if (ahead > 0f) origins.Add((corner, reach - ahead));
            }
            float allowed = length;
            Vector3 contact = Vector3.zero;
            Collider blocker = null;
            foreach (Collider other in Collider.s_All.ToArray())
            {
                if (!other.Answers || other.isTrigger || own.Contains(other) || other.attachedRigidbody == this) continue;
                if (own.Exists(c => Physics.GetIgnoreCollision(c, other))) continue;
                Shape shape = other.WorldShape();
                foreach ((Vector3 point, float lead) in origins)
                    if (shape.Raycast(point, dir, out float d, out Vector3 n) && d - lead < allowed)
                    {
                        allowed = Mathf.Max(0f, d - lead - skin);
                        normal = n;
                        contact = point + dir * d;
                        blocker = other;
                    }
            }
            if (allowed >= length) { normal = Vector3.zero; return move; }
            // A new contact is reported before it takes away the speed into the surface.
            if (blocker != m_Contact) StandInEngine.SendCollisionEnter(m_GameObject, new Collision(m_Contact = blocker, new ContactPoint(contact, normal)));
            return dir * allowed;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            s_All.Remove(this);
        }
    }
}
