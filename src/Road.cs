/*
 * Represents a road as its child nodes, taken in hierarchy order, together with a speed limit.
 * Opening or closing the road only changes whether vehicles may move onto its first node, and the
 * last node counts as its end. Editor gizmos re-read the nodes and draw the segments near the
 * scene camera, colored by the type of node each one leads to.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Road : MonoBehaviour
{
    /// <summary>
    /// Each value is the limit in mph, so GetRoadSpeed returns, for example, 60 for MPH60.
    /// </summary>
    public enum RoadSpeed
    {
        MPH70 = 70,
        MPH60 = 60,
        MPH50 = 50,
        MPH40 = 40,
        MPH30 = 30,
        MPH20 = 20,
        MPH10 = 10,
    }

    [SerializeField]
    private RoadSpeed roadSpeed = RoadSpeed.MPH60;

    private RoadNodeBase[] nodes;

    void Awake()
    {
        // Cached here; the gizmo methods replace this array with a fresh lookup each time they
        // draw.
        nodes = GetComponentsInChildren<RoadNodeBase>();
    }

    public void EnableRoad()
    {
        if (nodes == null || nodes.Length == 0)
        {
            return;
        }

        // Only the first node is switched, which stops traffic from entering the road at all.
        nodes[0]?.SetCanMoveToNode(true);
    }

    public void DisableRoad()
    {
        if (nodes == null || nodes.Length == 0)
        {
            return;
        }

        nodes[0]?.SetCanMoveToNode(false);
    }

    public RoadNodeBase[] GetRoadNodes()
    {
        return nodes;
    }

    public int GetRoadSpeed()
    {
        return (int)roadSpeed;
    }

    public RoadNodeBase GetEndRoadNode()
    {
        // An empty road has no end node, so this returns null.
        if (nodes.Length != 0)
        {
            return nodes[nodes.Length - 1];
        }

        return null;
    }

    private void OnDrawGizmos()
    {
        nodes = GetComponentsInChildren<RoadNodeBase>();
        Camera activeCamera = Camera.current;
        if (!activeCamera)
        {
            return;
        }

        if (nodes.Length >= 2)
        {
            Vector3 pos = activeCamera.transform.position;
            for (int i = 0; i < nodes.Length - 1; i++)
            {
                RoadNodeBase nodeFrom = nodes[i];
                RoadNodeBase nodeTo = nodes[i + 1];
                // Compares squared distances: 200 * 200 = 40000, so only segments whose start node
                // is within 200 units of the camera are drawn.
                if ((pos - nodeFrom.transform.position).sqrMagnitude < 200.0f * 200.0f)
                {
                    // Magenta marks a segment into a bridge node and yellow one into a decider
                    // node. Red overrides both when either node has no next node.
                    Color colorDefault = nodeTo is RoadNodeBridge ? Color.magenta : Color.green;
                    Color colorActive =
                        nodeTo is RoadNodeRoadDecider ? Color.yellow : colorDefault;
                    Gizmos.color = nodeFrom.GetNextNode() == null || nodeTo.GetNextNode() == null
                        ? Color.red
                        : colorActive;

                    Vector3 localPosFrom = activeCamera.WorldToViewportPoint(nodes[i].transform.position);
                    Vector3 localPosTo = activeCamera.WorldToViewportPoint(nodes[i + 1].transform.position);

                    // Viewport x and y between 0 and 1 mean the point is on screen. A segment is
                    // drawn if either end is on screen, but the sphere only when its start is.
                    bool bDrawFrom = localPosFrom.x >= 0.0f && localPosFrom.x <= 1.0f && localPosFrom.y >= 0.0f && localPosFrom.y <= 1.0f;
                    bool bDrawTo = localPosTo.x >= 0.0f && localPosTo.x <= 1.0f && localPosTo.y >= 0.0f && localPosTo.y <= 1.0f;

                    if (bDrawFrom || bDrawTo)
                    {
                        Gizmos.DrawLine(nodes[i].transform.position, nodes[i + 1].transform.position);
                    }

                    if (bDrawFrom)
                    {
                        Gizmos.DrawSphere(nodes[i].transform.position, 0.5f);
                    }
                }
            }

            Gizmos.color = Color.yellow;

            // The first and last nodes are marked with cubes, whatever the distance to the camera.
            Gizmos.DrawCube(nodes[0].transform.position, Vector3.one * 1);
            Gizmos.DrawCube(nodes[nodes.Length - 1].transform.position, Vector3.one * 1);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.blue;

        nodes = GetComponentsInChildren<RoadNodeBase>();
        if (nodes.Length >= 2)
        {
            // When selected, every segment is drawn in blue with no distance or view checks; the
            // last node gets no sphere.
            for (int i = 0; i < nodes.Length - 1; i++)
            {
                Gizmos.DrawLine(nodes[i].transform.position, nodes[i + 1].transform.position);
                Gizmos.DrawSphere(nodes[i].transform.position, 0.5f);
            }
        }
    }
}
