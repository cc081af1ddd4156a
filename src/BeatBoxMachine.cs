/*
 * Plays a music event on a grabbable object while it is held, and keeps clients in step through
 * one RPC. On the first grab, the original world object forces a replacement; any other object
 * starts music. The last release stops it. On the server, each start or stop also sends the new
 * state. Clients apply it through the same start and stop methods, whose validity checks make
 * repeats harmless. Disabling or destroying the object cuts the sound off immediately and frees
 * the event.
 */
#region

using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

#endregion

[RequireComponent(typeof(HawkNetworkBehaviour))]
public class BeatBoxMachine : GrabStat, IHawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_MUSIC_STATE;

    [SerializeField]
    [EventRef]
    private string musicSound = "event:/Objects/Objects_BeatBoxMachine";

    /// <summary>
    /// FMOD event handle; isValid tells whether this component currently holds a music instance.
    /// </summary>
    private EventInstance eventInstance;

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    private WorldDynamicObject worldDynamicObject;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_MUSIC_STATE =
            networkObject.RegisterRPC(ClientMusicState);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        // Stores the network object used by the start, stop and RPC paths; until this runs, both
        // music methods do nothing.
        this.networkObject = networkObject;

        networkBehaviour = GetComponent<HawkNetworkBehaviour>();

        // Adds this component's NetworkStart and RegisterRPCs as callbacks on the sibling
        // HawkNetworkBehaviour.
        networkBehaviour.networkStart.AddCallback(NetworkStart);
        networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);

        worldDynamicObject = GetComponent<WorldDynamicObject>();
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    private void StartMusic()
    {
        // Only one instance at a time; a repeated start is ignored.
        if (eventInstance.isValid())
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        eventInstance = RuntimeManager.CreateInstance(musicSound);
        // Attaching the event to the transform and rigidbody lets FMOD follow the object as it
        // moves.
        RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());
        eventInstance.start();

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_MUSIC_STATE, true, RPCRecievers.Everyone, true);
        }
    }

    private void StopMusic()
    {
        if (!eventInstance.isValid())
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        // After stop, release frees the instance once it finishes, and clearHandle makes isValid
        // false so StartMusic can create a new one.
        eventInstance.release();
        eventInstance.clearHandle();

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_MUSIC_STATE, true, RPCRecievers.Everyone, false);
        }
    }

    protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnFirstGrab(character, handJoint);

        // Grabbing the original placed object swaps it for a replacement instead of playing music.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
        }
        else
        {
            StartMusic();
        }
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);

        StopMusic();
    }

    private void CleanUpMusic()
    {
        if (eventInstance.isValid())
        {
            eventInstance
                .stop(STOP_MODE.IMMEDIATE); //when you disable this, dont fade, because its caused by going in the distance.
            eventInstance.release();
            eventInstance.clearHandle();
        }
    }

    private void OnDisable()
    {
        CleanUpMusic();
    }

    private void OnDestroy()
    {
        CleanUpMusic();
    }

    private void ClientMusicState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server drives its own music from grabs, so it drops these messages.
        if (networkObject.IsServer())
        {
            return;
        }

        var start = reader.ReadBoolean();

        if (start)
        {
            StartMusic();
        }
        else
        {
            StopMusic();
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
