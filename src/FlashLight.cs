/*
 * Turns a grabbable flashlight on while at least one hand holds it and off when the last hand lets
 * go. Grab and release only take effect on the server, which broadcasts the new state with its
 * network timestep to every client and applies it locally. Clients apply that state unless it is
 * older than the last one they accepted, then switch the light object and play the matching sound.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FlashLight : HawkNetworkSubBehaviour, IGrabInteract
{
    [SerializeField] private DynamicLight dynamicLight;
    [SerializeField, EventRef] private string onSound;
    [SerializeField, EventRef] private string offSound;
    /// <summary>
    /// Hands currently holding the light; the count decides on or off.
    /// </summary>
    private List<RagdollHandJoint> grabbers = new List<RagdollHandJoint>();
    private bool bOn;
    private ulong lastTimestep;
        
    private byte RPC_CLIENT_SET_ON;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    // IGrabInteract
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (grabbers.Count == 0)
        {
            // Only the first grab turns the light on; later hands are just counted.
            ServerSetOn(true);
        }
        
        // List.Add keeps duplicates, so a hand added twice needs two releases.
        grabbers.Add(handJoint);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // A release from a hand not in the list changes nothing.
        if (grabbers.Remove(handJoint))
        {
            if (grabbers.Count == 0)
            {
                ServerSetOn(false);
            }
        }
    }
    
    public bool IsGrabable()
    {
        return true;
    }
    // IGrabInteract END

    private void ServerSetOn(bool bOn) 
    {
        if (networkObject == null || !networkObject.IsServer()) 
        {
            return;
        }
        
        // Repeated requests for the current state send no RPC and replay no sound.
        if (this.bOn == bOn) 
        {
            return;
        }
        
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AndSelf, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);
        
        SetOn_Internal(bOn);
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) 
        {
            return;
        }
        
        ulong timestep = reader.ReadUInt64();
        // An equal timestep is still applied; only a strictly older one is dropped, so a late
        // packet cannot undo a newer state.
        if (lastTimestep > timestep)
        {
            return;
        }

        lastTimestep = timestep;
        
        bool bOn = reader.ReadBoolean();
        SetOn_Internal(bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        dynamicLight.gameObject.SetActive(bOn);
            
        if (bOn)
        {
            if (string.IsNullOrEmpty(onSound) == false)
            {
                RuntimeManager.PlayOneShotAttached(onSound, gameObject);
            }
        }
        else
        {
            if (string.IsNullOrEmpty(offSound) == false)
            {
                RuntimeManager.PlayOneShotAttached(offSound, gameObject);
            }
        }
    }
}
