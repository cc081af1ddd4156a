/*
 * Defines the track as a singly linked chain of nodes, each with a speed tier and a next node,
 * plus the ride's entry point and an editor preview. Carts take the ride's start node, then follow
 * GetNextNode, read GetSpeed and test IsApproximatelyThere at each node.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RollerCoasterNode : MonoBehaviour
{
    private enum RollerCoasterSpeed
    {
        Slow,
        Normal,
        Fast,
        SuperFast,
        Insane
    }

    [SerializeField] private RollerCoasterSpeed speedType = RollerCoasterSpeed.Normal;
    [SerializeField] private RollerCoasterNode nextNode = default;

    private const float ApproximatelyDistance = 0.5f;

    /// <summary>
    /// Indexed by the enum's integer value, so entries must stay in the same order as
    /// RollerCoasterSpeed; Normal reads index 1, which is 5 units per second.
    /// </summary>
    private static readonly float[] speeds = new float[]
    {
        2.0f,
        5.0f,
        10.0f,
        15.0f,
        30.0f,
    };

    public RollerCoasterNode GetNextNode()
    {
        return nextNode;
    }

    public float GetSpeed()
    {
        return speeds[(int)speedType];
    }

    public bool HasNextNode()
    {
        return nextNode != null;
    }

    public bool IsApproximatelyThere(Vector3 position)
    {
        // Uses an inclusive 0.5 unit radius; carts use it both to move on to the next node and to
        // detect the end of the ride.
        return Vector3.Distance(transform.position, position) <= ApproximatelyDistance;
    }

    public void SetNextNode(RollerCoasterNode nextNode)
    {
        if (nextNode)
        {
            // Turns the node to face its successor; carts slerp toward this rotation while heading
            // for the node.
            transform.LookAt(nextNode.transform, Vector3.up);
        }
        this.nextNode = nextNode;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawCube(transform.position, Vector3.one * 0.4f);
    }
}

public class RollerCoasterRide : MonoBehaviour
{
    [SerializeField] private RollerCoasterNode startNode = default;

    public RollerCoasterNode GetStartNode()
    {
        return startNode;
    }
}

public class RollerCoasterTrack : MonoBehaviour
{
    private RollerCoasterNode[] rollerCoasterNodes = default;

    private void Awake()
    {
        rollerCoasterNodes = GetComponentsInChildren<RollerCoasterNode>();
    }

    /// <summary>
    /// Re-reads the children on every draw so editor changes show at once. Lines join consecutive
    /// children in hierarchy order, not the nextNode links. Cubes are red for nodes with no next
    /// node and green otherwise, and the last node reuses the colour of the node before it.
    /// </summary>
    private void OnDrawGizmos()
    {
        rollerCoasterNodes = GetComponentsInChildren<RollerCoasterNode>();
        if (rollerCoasterNodes.Length >= 2)
        {
            for (int i = 0; i < rollerCoasterNodes.Length - 1; i++)
            {
                RollerCoasterNode currentNode = rollerCoasterNodes[i];
                RollerCoasterNode nextNode = rollerCoasterNodes[i + 1];

                // We don't have the next node, we're at the end
                if (!currentNode.HasNextNode())
                {
                    Gizmos.color = Color.red;
                }
                else if (currentNode.HasNextNode())
                {
                    Gizmos.color = Color.green;
                }
                
                Gizmos.DrawCube(currentNode.transform.position, Vector3.one * 0.3f);
                if (nextNode)
                {
                    Gizmos.DrawLine(currentNode.transform.position, nextNode.transform.position);
                }
            }

            if (rollerCoasterNodes.Length > 0)
            {
                Gizmos.DrawCube(rollerCoasterNodes[rollerCoasterNodes.Length - 1].transform.position, Vector3.one * 0.3f);
            }
        }
    }
}
