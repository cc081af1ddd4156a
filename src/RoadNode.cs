/*
 * A road node with a single fixed successor; assigning a successor also turns this node's
 * transform to face it.
 */
using UnityEngine;

public class RoadNode : RoadNodeBase
{
    [SerializeField]
    private RoadNodeBase nextNode;

	public void SetNextNode(RoadNodeBase nextNode)
	{
        if (nextNode)
        {
            transform.LookAt(nextNode.transform, Vector3.up);
        }
		this.nextNode = nextNode;
	}

    public override RoadNodeBase GetNextNode()
    {
        return nextNode;
    }
}
