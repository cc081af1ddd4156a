/*
 * Turns trigger contact into a networked pressed or unpressed state. The server counts colliders
 * inside the trigger and sends a buffered RPC when the count leaves or returns to zero. Every peer
 * then swaps the meshes, plays the press sound and raises the matching event. Listeners read the
 * symbol key from the button passed to them.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class PuzzleTempleSymbolButton : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/Temple/Objects_SimonSays_Floor_Snake";
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

    public System.Action<PuzzleTempleSymbolButton> onButtonPressed;
    public System.Action<PuzzleTempleSymbolButton> onButtonUnpressed;

    private byte RPC_CLIENT_BUTTON_SET_PRESSED;

    [SerializeField]
    private GameObject pressedMesh;
    [SerializeField]
    private GameObject unpressedMesh;
    [SerializeField]
    private char symbolKey;

    /// <summary>
    /// Colliders currently inside the trigger; a collider that enters twice is listed twice and
    /// needs two exits.
    /// </summary>
    private List<Collider> pressedColliders = new List<Collider>();

    protected override void Awake()
    {
        base.Awake();
        // Puts the meshes in the unpressed look before any RPC arrives.
        OnButtonUnpressed();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BUTTON_SET_PRESSED = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientButtonSetPressed));
    }

    private void OnButtonPressed_Server()
    {
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.AllBuffered, new object[] { true });
        }
    }

    private void OnButtonUnpressed_Server()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.AllBuffered, new object[] { false });
        }
    }

    private void OnButtonPressed()
    {
        if (pressedMesh)
        {
            pressedMesh.SetActive(true);
        }

        if (unpressedMesh)
        {
            unpressedMesh.SetActive(false);
        }

        WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);

        onButtonPressed?.Invoke(this);
    }

    private void OnButtonUnpressed()
    {
        if (pressedMesh)
        {
            pressedMesh.SetActive(false);
        }

        if (unpressedMesh)
        {
            unpressedMesh.SetActive(true);
        }

        onButtonUnpressed?.Invoke(this);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only the first collider sends the press, so several bodies standing on the button count
        // as one press.
        if(pressedColliders.Count == 0)
        {
            OnButtonPressed_Server();
        }
        pressedColliders.Add(other);
    }

    private void OnTriggerExit(Collider other)
    {
        // The non-short-circuit | makes RemoveAll always run, dropping destroyed colliders that
        // never report an exit; either removal can bring the count to zero.
        if(pressedColliders.Remove(other) | (pressedColliders.RemoveAll(x => x == null) > 0))
        {
            if (pressedColliders.Count == 0)
            {
                OnButtonUnpressed_Server();
            }
        }
    }

    private void ClientButtonSetPressed(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bPressed = reader.ReadBoolean();
        // Runs on every peer including the server, so the press events fire everywhere.
        if (bPressed)
        {
            OnButtonPressed();
        }
        else
        {
            OnButtonUnpressed();
        }
    }

    public char GetSymbolKey()
    {
        return this.symbolKey;
    }
}
