/*
 * Plays a sound once per player connection when that player's character enters the trigger. The
 * side that detects the overlap sends an RPC to the connection that owns the character. The
 * receiving client then plays the event locally, either 3D at a position or as 2D.
 */
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Plays a sound once on a player's client the first time that player's character enters the trigger
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class WobblySoundSingleTrigger : MonoBehaviour
{
    #region Variables
    [SerializeField]
    [EventRef]
    private string sound;
    [SerializeField]
    private bool b3D;
    [SerializeField]
    private Transform overrideTransform;

    /// <summary>
    /// Hides the component's transform, so 3D playback uses overrideTransform when one is set in
    /// Awake.
    /// </summary>
    private new Transform transform;
    private byte RPC_CLIENT_TRIGGER;
    private HawkNetworkObject networkObject;
    private bool bTriggered = false;

    /// <summary>
    /// Connections already sent the RPC. Each owner receives it at most once per trigger instance.
    /// </summary>
    private List<HawkConnection> sentConnections = new List<HawkConnection>();
    #endregion

    #region Public Functions
    protected void Awake()
    {
        var hawkNetworkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour)
        {
            hawkNetworkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            hawkNetworkBehaviour.networkStart.AddCallback(NetworkStart);
        }


        if (overrideTransform)
        {
            transform = overrideTransform;
        }
        else
        {
            transform = gameObject.transform;
        }
    }

    void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }
    
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnTriggerEnter(Collider other)
    {
        var character = other.GetComponentInParent<PlayerCharacter>();
        
        // Overlaps before NetworkStart are ignored and not recorded, so the same player can still
        // be sent the RPC on a later entry.
        if (character && character.networkObject != null && networkObject != null)
        {
            if (!sentConnections.Contains(character.networkObject.GetOwner()))
            {
                sentConnections.Add(character.networkObject.GetOwner());
                networkObject.SendRPC(RPC_CLIENT_TRIGGER, character.networkObject.GetOwner());
            }
        }
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        // Also guards the receiving side, so repeated RPCs play nothing more.
        if (bTriggered)
        {
            return;
        }

        bTriggered = true;
        
        if (b3D)
        {
            RuntimeManager.PlayOneShot(sound, transform.position);
        }
        else
        {
            RuntimeManager.PlayOneShot(sound);
        }
    }
    #endregion
}
