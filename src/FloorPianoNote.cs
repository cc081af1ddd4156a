/*
 * Lights one piano key and holds an FMOD note while anything overlaps its trigger, then stops the
 * note and restores the material once the last collider leaves. The key has no network object of
 * its own. It hooks the parent FloorPiano's callbacks to register its RPC and keep the network
 * object. Play and Stop run on every peer from local trigger events, but only the server
 * broadcasts the new state. Clients apply that state through ClientNoteState, and the server
 * ignores its own echo. Both methods use the event instance's validity as the playing flag, so
 * repeated calls do nothing.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer))]
public class FloorPianoNote : MonoBehaviour
{
    /// <summary>
    /// Placeholder id until RegisterRPCs stores the id returned by the parent's network object.
    /// </summary>
    private byte RPC_CLIENT_NOTE_STATE = 0;

    [SerializeField]
    private Material litMaterial;
    [SerializeField][EventRef]
    private string noteSound;

    private FloorPiano floorPiano;
    private HawkNetworkObject networkObject;
    private Material defaultMaterial;
    private MeshRenderer meshRenderer;
    private EventInstance eventInstance;
    /// <summary>
    /// Colliders currently inside the trigger; only the 0→1 and 1→0 count transitions start or stop
    /// the note.
    /// </summary>
    private List<Collider> overlapping = new List<Collider>();

    private void Awake()
    {
        // Callbacks
        floorPiano = GetComponentInParent<FloorPiano>();
        // A FloorPiano must exist on this object or an ancestor, because its callbacks are used
        // unguarded here.
        floorPiano.networkStart.AddCallback(NetworkStart);
        floorPiano.registerRPCs.AddCallback(RegisterRPCs);

        meshRenderer = GetComponent<MeshRenderer>();
        // Kept so Stop can put back the material the key started with.
        defaultMaterial = meshRenderer.sharedMaterial;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_NOTE_STATE = networkObject.RegisterRPC(ClientNoteState);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        // Stops without fade so no sound outlives the destroyed key.
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void Play()
    {
        // Already playing, e.g. a client whose own trigger fired before the server's RPC arrived,
        // so no second instance is stacked and nothing is rebroadcast.
        if (eventInstance.isValid())
        {
            return;
        }

        eventInstance = RuntimeManager.CreateInstance(noteSound);
        if (eventInstance.isValid())
        {
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            eventInstance.start();
        }

        // Tell clients to play
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                // The final true is the payload that ClientNoteState reads as "play".
                networkObject.SendRPC(RPC_CLIENT_NOTE_STATE, true, RPCRecievers.All, true);
            }
        }

        if (litMaterial && meshRenderer)
        {
            meshRenderer.sharedMaterial = litMaterial;
        }
    }

    private void Stop()
    {
        if (!eventInstance.isValid())
        {
            return;
        }

        // The fade is allowed, then the handle is released and cleared so isValid turns false and
        // the next Play creates a fresh instance.
        eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        eventInstance.release();
        eventInstance.clearHandle();

        // Tell clients to stop
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_NOTE_STATE, true, RPCRecievers.All, false);
            }
        }

        if (defaultMaterial && meshRenderer)
        {
            meshRenderer.sharedMaterial = defaultMaterial;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Two colliders entering give a count of 1 then 2, so only the first starts the note.
        overlapping.Add(other);

        // Have to transition from no overlapping to single overlapping for server
        if (overlapping.Count == 1)
        {
            Play();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // The note stops only when the count returns to 0, i.e. after the last overlapping
        // collider exits.
        overlapping.Remove(other);

        // No overlaps anymore
        if (overlapping.Count == 0)
        {
            Stop();
        }
    }

    private void ClientNoteState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Is server, server will handle its own states from trigger events
        if (networkObject.IsServer())
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            Play();
        }
        else
        {
            Stop();
        }
    }
}
