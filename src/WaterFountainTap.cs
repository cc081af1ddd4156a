/*
 * Turns the tap particle on while at least one hand holds the tap and off after the last hand
 * releases. Grabs and releases are counted in touchingJoints, and only the first grab and the last
 * release send the RPC to the server, whose handler plays or stops the particle.
 */
using System.Collections.Generic;
using UnityEngine;

public class WaterFountainTap : StaticObject, IGrabInteract
{
    byte RPC_CLIENT_SET_PARTICLE_ON;

    [SerializeField]
    BaseParticle tapParticle;

    /// <summary>
    /// Hands currently holding the tap on this machine; releasing a hand not in the list still
    /// sends the off RPC if the list is empty.
    /// </summary>
    List<RagdollHandJoint> touchingJoints = new List<RagdollHandJoint>();

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_PARTICLE_ON = networkObject.RegisterRPC(ClientSetParticleOn);
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (networkObject == null) 
            return;

        if(touchingJoints.Count == 0)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PARTICLE_ON, true, HawkNetworking.RPCRecievers.Server, true);
        }

        touchingJoints.Add(handJoint);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (networkObject == null)
            return;

        touchingJoints.Remove(handJoint);

        if (touchingJoints.Count == 0)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PARTICLE_ON, true, HawkNetworking.RPCRecievers.Server, false);
        }
    }

    public bool IsGrabable()
    {
        return true;
    }

    void ClientSetParticleOn(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        bool bParticleOn = reader.ReadBoolean();
        if(tapParticle)
        {
            if(bParticleOn)
            {
                tapParticle.Play();
            }
            else
            {
                tapParticle.Stop();
            }
        }
    }
}
