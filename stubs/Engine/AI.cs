// Stand-in for the Unity engine (UnityEngine.AI): navigation agents, obstacles and mesh queries.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int areaMask { get; set; }
        public int agentTypeID { get; set; }
    }

    public static class NavMesh
    {
        // With no baked navigation mesh every point counts as on it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public float speed { get; set; } = 3.5f;
        public int areaMask { get; set; } = -1;
        public int agentTypeID { get; set; }

        public bool Warp(Vector3 newPosition)
        {
            if (!enabled) return false;
            transform.position = newPosition;
            isOnNavMesh = true;
            hasPath = false;
            return true;
        }

        /// <summary>
        /// Adds the offset straight to the transform with no check against any navigation mesh;
        /// Unity's agent keeps such a move on the navigation mesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;

        public void ResetPath() => hasPath = false;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            // The path counts as found the moment the destination is set; in Unity path planning
            // can take later frames, with pathPending true in the meantime.
            hasPath = true;
            return true;
        }
    }

    public enum NavMeshObstacleShape { Capsule, Box }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
