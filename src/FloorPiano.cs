/*
 * Empty networked behaviour whose network-start and RPC-registration callbacks child
 * FloorPianoNote keys hook into.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FloorPiano : HawkNetworkBehaviour
{

}
