/*
 * Networked game-state component whose attributes allow one per object and require a
 * NetworkPrefab. It looks up the scene's gamemode on Awake and exposes it, and subclasses extend
 * RegisterRPCs to add their own RPCs.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(NetworkPrefab))]
[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class BaseGameState : HawkNetworkBehaviour
{
    protected BaseGamemode gamemode;

    protected override void Awake()
    {
        base.Awake();

        // Resolved once here, so GetGamemode returns null if no BaseGamemode existed when Awake
        // ran.
        gamemode = FindObjectOfType<BaseGamemode>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

    }

    public BaseGamemode GetGamemode() { return gamemode; }
}
