/*
 * A grabbable dud that plays its particle once, on the server's order, after every hand holding a
 * replacement copy has let go. Grabbing the scene's original object only forces a replacement, and
 * releases of the original are ignored, so holdingCount counts only hands on the copy.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class BombDud : HawkNetworkSubBehaviour, IGrabInteract
{
    [SerializeField]
    private BaseParticle baseParticle;

    byte RPC_CLIENT_TRIGGER_DUD;

    /// <summary>
    /// Hands holding this copy: two grabs bring it to 2, and the second release brings it back to 0
    /// and calls Trigger.
    /// </summary>
    private int holdingCount;

    private bool bTriggered;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER_DUD = networkObject.RegisterRPC(ClientTriggerDud);
    }

    private void Trigger()
    {
        if (bTriggered)
            return;

        // Only the server decides, and peers follow through the RPC. Trigger_Internal sets
        // bTriggered, so later releases do nothing.
        if (networkObject == null || !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_DUD, RPCRecievers.All);
        Trigger_Internal();
    }

    private void Trigger_Internal()
    {
        bTriggered = true;

        if (baseParticle)
        {
            baseParticle.Play();
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
        }
        else
        {
            holdingCount++;
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
            return;

        holdingCount--;
        if(holdingCount <= 0)
        {
            Trigger();
        }
    }

    private void ClientTriggerDud(HawkNetReader reader, HawkRPCInfo info)
    {
        Trigger_Internal();
    }

    public bool IsGrabable()
    {
        return true;
    }
}
