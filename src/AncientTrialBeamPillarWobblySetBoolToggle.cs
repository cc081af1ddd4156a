/*
 * Turns a server-side hat activation into a networked animation that ends by toggling a bool
 * target found by GUID. NetworkStart subscribes to the AncientTrialHatInteractor on the same
 * object. On the server, an activation is broadcast, each receiver fires the tActivate trigger,
 * and the animation event at its end calls Toggle on the IWobblySetBool found through
 * wobblySetBoolGuidStr.
 */
using HawkNetworking;
using UnityEngine;

public class AncientTrialBeamPillarWobblySetBoolToggle : HawkNetworkBehaviour
{
    // Properties
    byte RPC_CLIENT_ACTIVATE;
    [SerializeField] string wobblySetBoolGuidStr;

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
        // The interactor is fetched from the same GameObject with GetComponent.
        GetComponent<AncientTrialHatInteractor>().onServerActivated += OnServerActivated;
    }

    void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        if (networkObject.IsServer())
        {
            // Sent to all receivers, so the trigger fires on every animator.
            networkObject.SendRPC(RPC_CLIENT_ACTIVATE, RPCRecievers.All);
        }
    }

    // Should be called on last animation frame
    public void AnimationEvent_Activate()
    {
        // If the GUID fails to parse or no component with IWobblySetBool is found, nothing is
        // toggled.
        if (System.Guid.TryParse(wobblySetBoolGuidStr, out var guid))
        {
            var guidComp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (guidComp)
            {
                var setBool = guidComp.GetComponent<IWobblySetBool>();
                if (setBool != null)
                {
                    setBool.Toggle();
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
