using UnityEngine;

/// <summary>
/// One piece of train track: its colliders sit under it beside the TrainTrackNode child that
/// trains follow, so a train placed near the piece finds its node.
/// </summary>
[DisallowMultipleComponent]
public class TrainTrackPiece : MonoBehaviour
{
}
