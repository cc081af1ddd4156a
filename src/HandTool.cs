/*
 * Tags a networked object with a set of hand tool flags and keeps its HawkNetworkObject once
 * networking starts, so other code can ask which tools it counts as. It hooks into the required
 * HawkNetworkBehaviour's networkStart and registerRPCs callbacks rather than deriving from it.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class HandTool : MonoBehaviour
{
    [SerializeField]
    private HandToolType toolType = HandToolType.None;

    private HawkNetworkObject networkObject;

    private void Awake()
    {
        var networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {

    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public bool IsToolType(HandToolType handToolType)
    {
        // Bitwise test: toolType Pickaxe|Hammer (5) matches Hammer (4) since 5 & 4 = 4, but not
        // Chisel (8); None never matches, and All matches every flag.
        return (toolType & handToolType) != 0;
    }

    public HandToolType GetToolType()
    {
        return toolType;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// Each flag is a distinct power of two, so one field can hold several tools at once.
    /// </summary>
    public enum HandToolType
    {
        None = 0,
        Pickaxe = 1 << 0, // 1
        Hatchet = 1 << 1, // 2
        Hammer = 1 << 2,  // 4
        Chisel = 1 << 3,  // 8
        All = Int32.MaxValue
    }
}
