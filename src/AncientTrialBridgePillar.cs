/*
 * Plays a pillar animation when the hat interactor on the same object is activated, and at the
 * animation's last frame switches on a beam of beamType on a bridge found by GUID. After
 * onServerActivated fires, the server broadcasts the activate RPC and each peer sets the tActivate
 * trigger. The animation event then calls ActivateBeam on the AncientTrialBeamBridge resolved
 * through bridgeGUIDStr.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// RequireComponent makes sure the interactor that NetworkStart fetches and subscribes to is
/// present.
/// </summary>
[RequireComponent(typeof(AncientTrialHatInteractor))]
public class AncientTrialBridgePillar : HawkNetworkBehaviour
{
    // Properties
    [SerializeField] string bridgeGUIDStr;
    /// <summary>
    /// Passed unchanged to ActivateBeam, so it selects which beam the bridge turns on.
    /// </summary>
    [SerializeField] AncientTrialBridgeBeamType beamType;
    byte RPC_CLIENT_ACTIVATE;

    // Methods
    protected override void 
    RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // CLIENT
        RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
    }

    protected override void 
    NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        GetComponent<AncientTrialHatInteractor>().onServerActivated += OnServerActivated;
    }

    void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        if (networkObject.IsServer())
        {
            // Sent to all peers, so every animator fires the trigger.
            networkObject.SendRPC(RPC_CLIENT_ACTIVATE, RPCRecievers.All);
        }
    }

    // Should be called on last animation frame
    public void AnimationEvent_ActivateBridgeBeam()
    {
        // If any step fails, from parsing the GUID to finding the bridge, no beam is activated.
        if (System.Guid.TryParse(bridgeGUIDStr, out var guid))
        {
            var guidComp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (guidComp)
            {
                var bridge = guidComp.GetComponent<AncientTrialBeamBridge>();
                if (bridge)
                {
                    bridge.ActivateBeam(beamType);
                }
            }
        }
    }
    
    void
    ClientActivate(HawkNetReader reader, HawkRPCInfo info)
    {
        var animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetTrigger("tActivate");
        }
    }
}
