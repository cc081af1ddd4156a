using UnityEngine;

/// <summary>
/// A point on a train track, linked to the nodes before and after it. Train parts travel from node
/// to node and take the nodes' rotations as they go.
/// </summary>
public class TrainTrackNode : MonoBehaviour
{
    /// <summary>
    /// A part closer than this to a node has reached it.
    /// </summary>
    private const float ApproximatelyDistance = 0.1f;

    public delegate void OnTrainPartReachedNodeDelegate(PlayerTrain playerTrain, TrainPart trainPart);

    /// <summary>
    /// Server only: raised for every part of a train that reaches this node.
    /// </summary>
    public OnTrainPartReachedNodeDelegate onTrainPartReachedNode;

    [SerializeField]
    private TrainTrackNode nextNode;

    [SerializeField]
    private TrainTrackNode previousNode;

    protected virtual void Awake()
    {
        // A link set on one side only is completed, so a track can be laid by setting the next
        // nodes alone.
        if (nextNode && !nextNode.previousNode)
        {
            nextNode.previousNode = this;
        }

        if (previousNode && !previousNode.nextNode)
        {
            previousNode.nextNode = this;
        }
    }

    public TrainTrackNode GetNextNode()
    {
        return nextNode;
    }

    public TrainTrackNode GetPreviousNode()
    {
        return previousNode;
    }

    /// <summary>
    /// The first station after this node, or null at the end of the line.
    /// </summary>
    public TrainTrackStationNode GetNextStationNode()
    {
        // A looping track ends the search once it comes back round to this node.
        for (TrainTrackNode node = nextNode; node && node != this; node = node.nextNode)
        {
            if (node is TrainTrackStationNode stationNode)
            {
                return stationNode;
            }
        }

        return null;
    }

    /// <summary>
    /// The first station before this node, or null at the start of the line.
    /// </summary>
    public TrainTrackStationNode GetPreviousStationNode()
    {
        for (TrainTrackNode node = previousNode; node && node != this; node = node.previousNode)
        {
            if (node is TrainTrackStationNode stationNode)
            {
                return stationNode;
            }
        }

        return null;
    }

    public Vector3 GetPosition()
    {
        return transform.position;
    }

    public Quaternion GetRotation()
    {
        return transform.rotation;
    }

    public bool IsApproximatelyThere(Vector3 position)
    {
        return (transform.position - position).sqrMagnitude <= ApproximatelyDistance * ApproximatelyDistance;
    }

    /// <summary>
    /// Puts the rigidbody on this node at once, facing along the track.
    /// </summary>
    public void PlaceRigidbodyOnNode(Rigidbody rigidbody)
    {
        if (!rigidbody)
        {
            return;
        }

        Vector3 position = GetPosition();
        Quaternion rotation = GetRotation();

        // The transform is moved too, since a rigidbody's pose reaches its transform only at the
        // next physics step and the caller reads the transform straight away.
        rigidbody.transform.SetPositionAndRotation(position, rotation);
        rigidbody.position = position;
        rigidbody.rotation = rotation;
    }

    public virtual void OnTrainPartReachedNode(PlayerTrain playerTrain, TrainPart trainPart)
    {
        onTrainPartReachedNode?.Invoke(playerTrain, trainPart);
    }
}
