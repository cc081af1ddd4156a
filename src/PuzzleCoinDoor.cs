/*
 * Server-driven coin slot that judges whether a coin dropped into a trigger is the expected one
 * and opens a door if it is. When a DynamicObject carrying PuzzleCoin enters the trigger on the
 * server, a coroutine releases all grabs and snaps the coin, kinematic, to the placement point.
 * After checkTime it compares the coin's asset id with correctPrefab's: a match opens the door,
 * pins the coin and completes the puzzle, and a mismatch throws the coin back out. Placement and
 * outcome are broadcast by RPC so every peer plays the sound and raises the event.
 */
using System;
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

public class PuzzleCoinDoor : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Raised inside the RPC handlers, so they fire on every peer, not only on the server.
    /// </summary>
    public Action<PuzzleCoinDoor> onCorrect;
    public Action<PuzzleCoinDoor> onWrong;
    
    private byte RPC_CLIENT_ON_CORRECT;
    private byte RPC_CLIENT_ON_WRONG;
    private byte RPC_CLIENT_ON_PLACE;
    
    [SerializeField]
    private AutomaticSingleDoor automaticSingleDoor;
    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;
    [SerializeField]
    private Transform coinPlacementTransform;
    [SerializeField]
    private HawkNetworkBehaviour correctPrefab;

    [SerializeField]
    private float checkTime = 3f;

    [SerializeField]
    [EventRef]
    private string placeSound;
    [SerializeField]
    [EventRef]
    private string correctSound;
    [SerializeField]
    [EventRef]
    private string wrongSound;
    
    [SerializeField]
    private SoundRoomData soundRoom;
    
    [SerializeField]
    private Transform wrongCoinForceDirection;
    [SerializeField]
    private float wrongCoinForce = 10f;

    /// <summary>
    /// Non-null while a check, its cooldown or a reset is running; new coins are ignored during
    /// that time.
    /// </summary>
    private Coroutine coroutine;

    /// <summary>
    /// Set by a correct coin; only ResetPuzzle clears it.
    /// </summary>
    private bool bComplete;
    
    /// <summary>
    /// Coin most recently placed, kept so a reset can release it and so it is destroyed along with
    /// the door.
    /// </summary>
    private DynamicObject currentDynamicObject;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_ON_CORRECT = networkObject.RegisterRPC(ClientOnCorrect);
        RPC_CLIENT_ON_WRONG = networkObject.RegisterRPC(ClientOnWrong);
        RPC_CLIENT_ON_PLACE = networkObject.RegisterRPC(ClientOnPlace);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // The listener is only added at network start, so trigger entries before that go unheard.
        if (colliderTriggerEvent)
        {
            colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }
    
    private void OnDestroy()
    {
        if (currentDynamicObject)
        {
            currentDynamicObject.networkObject.Destroy();
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Ignores entries during a check or cooldown, after success, before the network start, or
        // on a client (only the server places and checks the coin).
        if (coroutine != null || bComplete || networkObject == null || !networkObject.IsServer())
            return;
        
        DynamicObject dynamicObject = UnityExtensions.GetComponentElseParent<DynamicObject>(collider.gameObject);

        // The PuzzleCoin must sit on the same GameObject as the DynamicObject; a collider on a
        // child only leads to that parent.
        if (dynamicObject && dynamicObject.gameObject.GetComponent<PuzzleCoin>())
        {
            coroutine = StartCoroutine(StartCheckProcess(dynamicObject));
        }
    }
    
    private IEnumerator StartCheckProcess(DynamicObject dynamicObject)
    {
        currentDynamicObject = dynamicObject;
        
        // Releases every holder so no grab can pull the coin out of the slot during the check.
        dynamicObject.ForceUngrabAll();

        Rigidbody dynamicRB = dynamicObject.GetRigidbody();

        if (dynamicRB)
        {
            if (coinPlacementTransform)
            {
                dynamicRB.position = coinPlacementTransform.position;
                dynamicRB.rotation = coinPlacementTransform.rotation;
                
                // The transform is set as well as the rigidbody pose so the coin moves this frame
                // instead of after the next physics step.
                dynamicRB.transform.SetPositionAndRotation(coinPlacementTransform.position, coinPlacementTransform.rotation);
            }
            // Kinematic so the coin stays in the slot during the wait.
            dynamicRB.isKinematic = true;
        }
        
        networkObject.SendRPC(RPC_CLIENT_ON_PLACE, RPCRecievers.All);
        
        yield return new WaitForSeconds(checkTime);
        
        // Waits frame by frame until SetCorrectPrefab supplies a prefab; the slot stays busy until
        // then.
        while (!correctPrefab)
        {
            yield return null;
        }
        
        bool bCorrect = false;
        
        // A coin destroyed during the wait counts as wrong.
        if (dynamicObject)
        {
            // Compares asset ids, so any instance spawned from the correct prefab passes.
            bCorrect = dynamicObject.GetAssetId() == correctPrefab.GetAssetId();
        }

        if (bCorrect)
        {
            bComplete = true;
            
            if (automaticSingleDoor)
            {
                automaticSingleDoor.OpenDoor();
            }
            
            if (automaticSingleDoor)
            {
                // Pins the coin to the placement point with a full-weight ParentConstraint;
                // ResetPuzzle removes it.
                ParentConstraint parentConstraint = dynamicObject.gameObject.AddComponent<ParentConstraint>();

                if (parentConstraint)
                {
                    ConstraintSource constraintSource = new ConstraintSource();
                    constraintSource.sourceTransform = coinPlacementTransform;
                    constraintSource.weight = 1f;
                    
                    parentConstraint.AddSource(constraintSource);
                    parentConstraint.constraintActive = true;
                }
            }

            networkObject.SendRPC(RPC_CLIENT_ON_CORRECT, RPCRecievers.All);
        }
        else
        {
            dynamicRB = dynamicObject.GetRigidbody();
            
            if (dynamicRB)
            {
                // The wrong coin is made dynamic again and thrown along the force transform's
                // forward axis. A force of 10 gives an impulse of 10 and a torque of (10, 10, 10).
                dynamicRB.isKinematic = false;

                if (wrongCoinForceDirection)
                {
                    dynamicRB.AddForce(wrongCoinForceDirection.forward * wrongCoinForce, ForceMode.Impulse);
                    dynamicRB.AddTorque(new Vector3(1, 1, 1) * wrongCoinForce, ForceMode.Impulse);
                }
            }

            networkObject.SendRPC(RPC_CLIENT_ON_WRONG, RPCRecievers.All);
        }

        // Two-second cooldown after the verdict, during which further coins are ignored.
        yield return new WaitForSeconds(2f);

        coroutine = null;
    }

    public void ResetPuzzle()
    {
        // Stops a check or cooldown in progress so it cannot finish after the reset.
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }

        // The reset itself holds the coroutine slot, so coins entering during it are ignored.
        coroutine = StartCoroutine(ResetPuzzle_Enumerator());
    }

    private IEnumerator ResetPuzzle_Enumerator()
    {
        // Frees the placed coin from its constraint and throws it out the same way as a wrong
        // coin.
        if (currentDynamicObject)
        {
            ParentConstraint parentConstraint = currentDynamicObject.gameObject.GetComponent<ParentConstraint>();

            if (parentConstraint)
            {
                parentConstraint.constraintActive = false;
                Destroy(parentConstraint);
            }

            Rigidbody dynamicRB = currentDynamicObject.GetRigidbody();

            if (dynamicRB)
            {
                dynamicRB.isKinematic = false;

                if (wrongCoinForceDirection)
                {
                    dynamicRB.AddForce(wrongCoinForceDirection.forward * wrongCoinForce, ForceMode.Impulse);
                    dynamicRB.AddTorque(new Vector3(1, 1, 1) * wrongCoinForce, ForceMode.Impulse);
                }
            }
        }

        // The puzzle accepts coins again only after this delay.
        yield return new WaitForSeconds(2f);
        
        bComplete = false;
        
        coroutine = null;
        // Forgetting the coin means OnDestroy will no longer destroy it.
        currentDynamicObject = null;
    }
    
    private void ClientOnCorrect(HawkNetReader reader, HawkRPCInfo info)
    {
        // Each handler skips its sound when no event is set, and plays it through the configured
        // sound room.
        if (!string.IsNullOrEmpty(correctSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, correctSound, transform.position);
        }
        onCorrect?.Invoke(this);
    }
    
    private void ClientOnWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
        }
        onWrong?.Invoke(this);
    }
    
    private void ClientOnPlace(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(placeSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, placeSound, transform.position);
        }
    }

    /// <summary>
    /// A prefab set while a check is waiting lets that check go on to its comparison.
    /// </summary>
    public void SetCorrectPrefab(HawkNetworkBehaviour correctPrefab)
    {
        this.correctPrefab = correctPrefab;
    }
}
