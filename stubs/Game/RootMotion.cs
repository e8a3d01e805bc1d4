// Stand-in for the game's bundled RootMotion PuppetMaster: the networked puppet's body sync.
using Mirror;
using UnityEngine;

namespace RootMotion.Dynamics
{
    /// <summary>
    /// Each physics step, the server copies every listed rigidbody's pose and velocities into
    /// arrays, and clients write those arrays back onto the bodies; nothing shown moves the arrays
    /// between machines.
    /// </summary>
    public class NetworkPuppetCustom : NetworkBehaviour
    {
        [SerializeField] private Rigidbody[] syncRigidbodies = new Rigidbody[0];
        private Vector3[] positions = new Vector3[0];
        private Vector3[] rotations = new Vector3[0];
        private Vector3[] velocities = new Vector3[0];
        private Vector3[] angularVelocities = new Vector3[0];

        private void FixedUpdate()
        {
            if (positions.Length != syncRigidbodies.Length)
            {
                positions = new Vector3[syncRigidbodies.Length];
                rotations = new Vector3[syncRigidbodies.Length];
                velocities = new Vector3[syncRigidbodies.Length];
                angularVelocities = new Vector3[syncRigidbodies.Length];
            }
            for (int i = 0; i < syncRigidbodies.Length; i++)
            {
                Rigidbody body = syncRigidbodies[i];
                if (body == null) continue;
                if (NetworkServer.active)
                {
                    positions[i] = body.position;
                    rotations[i] = body.rotation.eulerAngles;
                    velocities[i] = body.linearVelocity;
                    angularVelocities[i] = body.angularVelocity;
                }
                else
                {
                    body.position = positions[i];
                    body.rotation = Quaternion.Euler(rotations[i]);
                    if (!body.isKinematic) { body.linearVelocity = velocities[i]; body.angularVelocity = angularVelocities[i]; }
                }
            }
        }
    }
}
