// Stand-in for UnityEngine.AI (NavMesh, NavMeshAgent, NavMeshHit; the engine is not here). No NavMesh is baked here
// unless the start or a test bakes a walkable area (Engine.BakeNavMesh: an open, flat box with nothing in the way):
// without one, samples find nothing and an agent is never on a NavMesh; it holds what is set on it and does not move.
// An agent standing in a baked area takes a destination and walks straight to it at its speed each frame (no
// acceleration, avoidance or corners), stopping within its stopping distance.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        internal static readonly List<Bounds> s_Areas = new List<Bounds>();

        static NavMesh()
        {
            StandIn.Engine.Resetting += () => s_Areas.Clear();
        }

        internal static bool Contains(Vector3 position)
        {
            foreach (Bounds area in s_Areas)
            {
                if (area.Contains(position))
                    return true;
            }
            return false;
        }

        /// <summary>The closest point of a baked area within maxDistance of the source (areas are flat at their
        /// centre's height).</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            float best = float.MaxValue;
            foreach (Bounds area in s_Areas)
            {
                Vector3 point = area.ClosestPoint(sourcePosition);
                point.y = area.center.y;
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit.position = point;
                }
            }
            return best < float.MaxValue;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();

        static NavMeshAgent()
        {
            StandIn.Engine.Resetting += () => s_Agents.Clear();
        }

        public NavMeshAgent()
        {
            s_Agents.Add(this);
        }

        private bool m_HasPath;
        private Vector3 m_Destination;

        public Vector3 destination
        {
            get => m_Destination;
            set => SetDestination(value);
        }

        public Vector3 velocity { get; set; }
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.Contains(transform.position);
        public bool hasPath => m_HasPath && isOnNavMesh;

        // Unity: infinity while the remaining distance is unknown, as it is with no path.
        public float remainingDistance => hasPath ? Flat(m_Destination - transform.position).magnitude : float.PositiveInfinity;

        // Unity refuses a destination for an agent that is not on a NavMesh.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
                return false;
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>Walks each agent with a path towards its destination; the engine calls it once a frame.</summary>
        internal static void StepAgents(float deltaTime)
        {
            s_Agents.RemoveAll(a => a.m_Destroyed);
            foreach (NavMeshAgent agent in s_Agents.ToArray())
            {
                if (!agent.hasPath)
                {
                    agent.velocity = Vector3.zero;
                    continue;
                }
                Vector3 toTarget = Flat(agent.m_Destination - agent.transform.position);
                float distance = toTarget.magnitude;
                if (distance <= Mathf.Max(agent.stoppingDistance, 1e-4f))
                {
                    agent.velocity = Vector3.zero;
                    continue;
                }
                Vector3 direction = toTarget / distance;
                agent.transform.position += direction * Mathf.Min(agent.speed * deltaTime, distance);
                agent.velocity = direction * agent.speed;
            }
        }
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Bakes a walkable area for the NavMesh stand-in: an open, flat box (see UnityEngine.AI).</summary>
        public static void BakeNavMesh(Bounds area) => AI.NavMesh.s_Areas.Add(area);
    }
}
