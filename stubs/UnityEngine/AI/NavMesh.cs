// Stand-in for UnityEngine.AI (NavMesh, NavMeshAgent, NavMeshHit; the engine is not here): no NavMesh is baked here, so
// samples find nothing and an agent is never on a NavMesh; the agent holds what is set on it and does not move.
using System;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            return false;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool isOnNavMesh => false;
        // Unity: infinity while the remaining distance is unknown, as it is with no path.
        public float remainingDistance => float.PositiveInfinity;

        // Unity refuses a destination for an agent that is not on a NavMesh.
        public bool SetDestination(Vector3 target) => false;
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }
}
