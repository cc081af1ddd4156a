/*
 * A floor plate pressed by rigidbodies in its trigger. The first qualifying collider to enter
 * presses it, and the exit that empties the list unpresses it. With minButtonForce set, an entry
 * counts only when moving downward fast enough. bPressed suppresses repeat sends, and the server
 * broadcasts the state to all peers. There ClientButtonSetPressed swaps meshes, plays a sound and
 * raises UnityEvents. The server can turn interaction off, which unpresses after one second, and
 * turning it on again re-presses if something is standing on it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

public class StandButton : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_BUTTON_SET_PRESSED;
    
    [FMODUnity.EventRef]
    [SerializeField]
    private string sound = "event:/Objects/Temple/Objects_SimonSays_Floor_Snake";

    public UnityEvent onButtonPressed;
    public UnityEvent onButtonUnpressed;

    [SerializeField]
    private GameObject pressedMesh;
    [SerializeField]
    private GameObject unpressedMesh;

    [SerializeField]
    private SoundRoom soundRoom;

    /// <summary>
    /// Minimum downward speed for an entry to count; 0 accepts any rigidbody.
    /// </summary>
    [SerializeField]
    private float minButtonForce;

    [SerializeField]
    private bool bIsInteractable = true;
    
    /// <summary>
    /// Colliders that entered with enough speed; they are removed on exit.
    /// </summary>
    List<Collider> pressedColliders = new List<Collider>();
    
    bool bPressed;

    Coroutine stopInteractionCoroutine;

    override protected void Awake()
    {
        base.Awake();
        // Shows unpressed visuals locally at start and raises onButtonUnpressed once.
        OnButtonUnpressed();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_BUTTON_SET_PRESSED = networkObject.RegisterRPC(ClientButtonSetPressed);
    }

    void OnButtonPressed_Server()
    {
        if (bPressed)
        {
            return;
        }
        // The flag changes on any peer, but only the server sends the RPC.
        bPressed = true;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, true);
        }
    }

    void OnButtonUnpressed_Server()
    {
        if (!bPressed)
        {
            return;
        }
        bPressed = false;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, false);
        }
    }

    void OnButtonPressed()
    {
        if (pressedMesh)
        {
            pressedMesh.SetActive(true);
        }

        if (unpressedMesh)
        {
            unpressedMesh.SetActive(false);
        }

        // Only pressing plays a sound; unpressing is silent.
        if (!string.IsNullOrEmpty(sound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);
        }

        onButtonPressed?.Invoke();
    }

    void OnButtonUnpressed()
    {
        if (pressedMesh)
        {
            pressedMesh.SetActive(false);
        }

        if (unpressedMesh)
        {
            unpressedMesh.SetActive(true);
        }

        onButtonUnpressed?.Invoke();
    }
    
    void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody)
        {
            // Example: with minButtonForce 2, a y velocity of -3 counts, while -1 is ignored and
            // never recorded, so its exit cannot unpress.
            var bIsForceHighEnough = minButtonForce == 0f;
            if (!bIsForceHighEnough)
            {
                var velocityY = other.attachedRigidbody.velocity.y;
                if (velocityY <= 0 && velocityY <= -minButtonForce)
                {
                    bIsForceHighEnough = true;
                }
            }

            if (bIsForceHighEnough)
            {
                // Presses only on the change from empty. While not interactable, colliders are
                // still recorded, so re-enabling can press.
                if (pressedColliders.Count == 0 && bIsInteractable)
                {
                    OnButtonPressed_Server();
                }
                pressedColliders.Add(other);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        // Remove returns false for colliders that never qualified, so they cannot unpress.
        // RemoveAll drops destroyed colliders, which never get an exit call; either case unpresses
        // once the list is empty.
        var bHighForceCollider = pressedColliders.Remove(other);
        var removedNullModifiers = pressedColliders.RemoveAll((x) => !x) != 0;
        if ((bHighForceCollider || removedNullModifiers) && pressedColliders.Count == 0)
        {
            OnButtonUnpressed_Server();
        }
    }

    void ClientButtonSetPressed(HawkNetReader reader, HawkRPCInfo info)
    {
        // Every peer, server included, applies the visuals here.
        var bPressed = reader.ReadBoolean();
        if (bPressed)
        {
            OnButtonPressed();
        }
        else
        {
            OnButtonUnpressed();
        }
    }

    public void SetServerInteractable(bool bIsInteractable)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bIsInteractable == bIsInteractable)
        {
            return;
        }
        this.bIsInteractable = bIsInteractable;

        // Any pending delayed unpress is cancelled, so quick toggling leaves only the latest
        // outcome.
        if (stopInteractionCoroutine != null)
        {
            StopCoroutine(stopInteractionCoroutine);
            stopInteractionCoroutine = null;
        }

        if (bIsInteractable)
        {
            if (pressedColliders.Count > 0)
            {
                OnButtonPressed_Server();
            }
        }
        else
        {
            // The button stays pressed one more second before unpressing.
            stopInteractionCoroutine = StartCoroutine(StopInteractionDelayed());
        }
    }

    public bool IsInteractable()
    {
        return bIsInteractable;
    }

    public bool IsSomethingStandingOnIt()
    {
        return pressedColliders.Count > 0;
    }

    IEnumerator StopInteractionDelayed()
    {
        yield return new WaitForSeconds(1f);

        // Unpresses even if colliders remain; pressedColliders is left as is, so
        // IsSomethingStandingOnIt can stay true.
        OnButtonUnpressed_Server();
        stopInteractionCoroutine = null;
    }
}
