/*
 * Plays a one-shot enter or exit sound on every client when any player enters or leaves the
 * trigger, as decided on the server. The server checks a shared cooldown and then sends an RPC
 * with no payload. Each client plays the event through WobblySoundRoomManager in the configured
 * sound room. The sound plays at the override transform's position, or at this object's own
 * position if no override is set.
 */
using HawkNetworking;
using UnityEngine;
using System;

public class WobblySoundEmitterOneShotAllEnterExit : WobblyPlayerCharacterTrigger
{
    private byte RPC_CLIENT_PLAY_ENTER;
    private byte RPC_CLIENT_PLAY_EXIT;

    [FMODUnity.EventRef]
    [SerializeField] private string soundEventEnter;
    [FMODUnity.EventRef]
    [SerializeField] private string soundEventExit;
    
    [SerializeField] private SoundRoomData soundRoom;

    //when we want the sound to be heard specifically from a different objects possiion (the static sound mesh pad) set this to use that position instead
    [SerializeField] private Transform overridePositionTransform = null;

    [SerializeField][Range(0.1f, 10f)] private float maxPlayIntervalSeconds = 0.5f;

    /// <summary>
    /// Enter and exit share this value, so each throttles the other. Example: with the default 0.5
    /// s interval, an enter at 10.0 s is sent and an exit at 10.3 s is dropped, because 0.3 &lt;
    /// 0.5.
    /// </summary>
    private float lastPlayTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_ENTER = networkObject.RegisterRPC(ClientPlayEnter);
        RPC_CLIENT_PLAY_EXIT = networkObject.RegisterRPC(ClientPlayExit);
    }

    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);

        // Skipped events do not update lastPlayTime, so the cooldown counts only from the last
        // sound that was sent.
        if (Time.time - lastPlayTime < maxPlayIntervalSeconds || string.IsNullOrEmpty(soundEventEnter))
        {
            return;
        }

        lastPlayTime = Time.time;

        networkObject.SendRPC(RPC_CLIENT_PLAY_ENTER, RPCRecievers.AllClients);
    }

    protected override void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerExit(playerCharacter);

        if (Time.time - lastPlayTime < maxPlayIntervalSeconds || string.IsNullOrEmpty(soundEventExit))
        {
            return;
        }

        lastPlayTime = Time.time;

        networkObject.SendRPC(RPC_CLIENT_PLAY_EXIT, RPCRecievers.AllClients);
    }

    private void ClientPlayEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        //if we didnt give an override, get the one from this objects
        if (!overridePositionTransform) 
        {
            // Once this fallback is stored, later calls reuse this transform.
            overridePositionTransform = transform;
        }

        if (!string.IsNullOrEmpty(soundEventEnter))
            WobblySoundRoomManager.PlayOneShot(soundRoom, soundEventEnter, overridePositionTransform.position);
    }

    private void ClientPlayExit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!overridePositionTransform)
        {
            overridePositionTransform = transform;
        }

        if (!string.IsNullOrEmpty(soundEventExit))
            WobblySoundRoomManager.PlayOneShot(soundRoom, soundEventExit, overridePositionTransform.position);
    }
}
