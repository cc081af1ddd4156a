/*
 * Counts jellies dropped onto the basement conveyor toward the mission's delivery goal. The work
 * is split between the machine where the deposit trigger fires and each player's owner. When a
 * jelly prefab instance enters the trigger, an RPC goes to the owner of every player controller in
 * the radius. The receiver checks the mission state, queues a local delivery, hides the jelly and
 * asks the server to destroy it. UpdateLocalJellys then moves a fake jelly along the conveyor once
 * per pending count and increments the mission's delivered count as each one arrives, while
 * mission events toggle a delivery renderer object.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class JellyManBasementMissionJellyConveyorDeposit : HawkNetworkSubBehaviour
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string completeSound = "event:/Music/Stings/JellyManBasement_TaskComplete_Sting_1";
    
    /// <summary>
    /// Minimum seconds before the same jelly can be counted again by the trigger; a different jelly
    /// is not held back.
    /// </summary>
    private const float CHECK_JELLY_COOLDOWN = 0.5f;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs. They are valid only after registration and are passed as
    /// the first argument to SendRPC.
    /// </summary>
    private byte RPC_CLIENT_CHECK_JELLY;
    
    private byte RPC_SERVER_CONFIRM_JELLY;
    
    [SerializeField]
    private ConveyorBeltPlatform conveyorBelt;
    
    [SerializeField]
    private HawkNetworkBehaviour jellyPrefab;
    
    [SerializeField]
    private GameObject fakeJellyPrefab;
    
    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGuidStr;
    
    [SerializeField]
    private ColliderTriggerEvent jellyDepositTrigger;

    [SerializeField]
    private PlayerControllersRadius controllersRadius;

    [SerializeField]
    private Transform fakeJellyTransformStart;

    [SerializeField]
    private Transform fakeJellyTransformEnd;

    [SerializeField]
    private GameObject deliveryRendererGameObject;

    [SerializeField]
    private BaseParticle jellyVanishParticlePrefab;
    
    /// <summary>
    /// Jellies accepted by ClientCheckJelly whose fake copy has not yet crossed the conveyor.
    /// ClientCheckJelly increments it, and UpdateLocalJellys decrements it as each one arrives.
    /// </summary>
    private int pendingLocalJellys;
    
    private Guid jellyBasementMissionGuid;
    
    private WorldMissionWobblyIslandJellyManBasement mission;

    private Coroutine updateLocalJellysCoroutine;

    private HawkNetworkBehaviour previousBehaviour;

    private float previousCheckTime;
    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_JELLY = networkObject.RegisterRPC(ClientCheckJelly);
        RPC_SERVER_CONFIRM_JELLY = networkObject.RegisterRPC(ServerConfirmJelly);
    }
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (Guid.TryParse(jellyBasementMissionGuidStr, out jellyBasementMissionGuid))
        {
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGuid);
            if (activeMission)
            {
                OnMissionStarted(activeMission);
            }    
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGuid, OnMissionStarted);
        }

        jellyDepositTrigger.onTriggerEnter.AddListener(OnJellyDepositTriggerEnter);
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGuid, OnMissionStarted);
        }
        
        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
        
        // Brings the renderer object in line with a mission that was already in progress before
        // the events are subscribed.
        if (mission.HasPlayedJellysDeliveredDialog())
        {
            OnJelliesDeliveredDialogPlayed();
        }

        if (mission.HasDeliveredJellysConveyor(0))
        {
            OnDeliveredJelliesConveyor();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onJelliesDeliveredDialogPlayed += OnJelliesDeliveredDialogPlayed;
            mission.onDeliveredJelliesConveyor += OnDeliveredJelliesConveyor;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onJelliesDeliveredDialogPlayed -= OnJelliesDeliveredDialogPlayed;
            mission.onDeliveredJelliesConveyor -= OnDeliveredJelliesConveyor;
        }
    }

    private void OnDeliveredJelliesConveyor()
    {
        CheckDeliveryRenderer();
    }

    private void OnJelliesDeliveredDialogPlayed()
    {
        CheckDeliveryRenderer();
    }

    private void CheckDeliveryRenderer()
    {
        if (deliveryRendererGameObject)
        {
            // Shown only after the delivery dialog has played and before the conveyor delivery is
            // complete, so both mission events re-evaluate it.
            deliveryRendererGameObject.gameObject.SetActive(!mission.HasDeliveredJellysConveyor(0) && mission.HasPlayedJellysDeliveredDialog());
        }
    }

    private void OnJellyDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour && networkBehaviour.networkObject != null && networkObject != null)
        {
            // Repeat trigger entries from one jelly are filtered. If the same behaviour enters at
            // t=10.0 s and again at t=10.3 s, 0.3 < 0.5, so the second entry is skipped, while a
            // different jelly at 10.3 s passes. The behaviour and time are stored only after the
            // asset check succeeds.
            if (previousBehaviour != networkBehaviour || Time.time - previousCheckTime >= CHECK_JELLY_COOLDOWN)
            {
                if (jellyPrefab && jellyPrefab.GetAssetId() == networkBehaviour.GetAssetId())
                {
                    previousBehaviour = networkBehaviour;
                    previousCheckTime = Time.time;
                    if (controllersRadius)
                    {
                        // One RPC per controller goes to that controller's owner with the jelly's
                        // network id, so each player's machine decides whether to count it.
                        var controllers = controllersRadius.GetPlayerControllers(false);
                        for (int i = 0; i < controllers.Count; i++)
                        {
                            PlayerController playerController = controllers[i];
                            if (playerController)
                            {
                                networkObject.SendRPC(RPC_CLIENT_CHECK_JELLY, playerController.networkObject.GetOwner(), networkBehaviour.networkObject.GetNetworkID());    
                            }
                            
                        }
                    }
                }
            }
        }
    }

    private IEnumerator UpdateLocalJellys()
    {
        if (!fakeJellyPrefab || !fakeJellyTransformStart || !fakeJellyTransformEnd)
        {
            yield break;
        }
        
        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn_Internal(true);
        }

        // A single fake jelly is reused for every pending delivery. It is reset to the start
        // transform's local origin at the top of each pass.
        GameObject fakeJellyGameObject = Instantiate(fakeJellyPrefab, fakeJellyTransformStart, true);
        while (pendingLocalJellys > 0)
        {
            fakeJellyGameObject.transform.localPosition = Vector3.zero;
            fakeJellyGameObject.transform.localRotation = Quaternion.identity;

            if (fakeJellyGameObject)
            {
                bool bArrived = false;
                Vector3 jellyEndPos = fakeJellyTransformEnd.position;
                if (jellyVanishParticlePrefab)
                {
                    UnitySingleton<ParticleManager>.Instance.PopPlayPush(jellyVanishParticlePrefab, fakeJellyTransformStart.position, fakeJellyTransformStart.rotation, 1f);
                }

                while (!bArrived)
                {
                    yield return null;
                    Vector3 jellyPos = fakeJellyGameObject.transform.position;
                    // Moves at the belt's current speed in units per second. It counts as arrived
                    // within 0.05 units of the end, so the loop does not wait for an exact match.
                    jellyPos = Vector3.MoveTowards(jellyPos, jellyEndPos, Time.deltaTime * conveyorBelt.GetCurrentSpeed());

                    fakeJellyGameObject.transform.position = jellyPos;

                    bArrived = Vector3.Distance(jellyPos, jellyEndPos) <= 0.05f;                    
                }
            }

            // The mission is credited when the fake jelly arrives, not when the real one is
            // accepted. The sting plays once the delivered check passes.
            pendingLocalJellys--;
            if (mission)
            {
                mission.IncrementJellyConveyorDeliveredCount();
                
                if (mission.HasDeliveredJellysConveyor(0))
                {
                    if (!string.IsNullOrEmpty(completeSound))
                    {
                        FMODUnity.RuntimeManager.PlayOneShot(completeSound);
                    }
                }
            }
        }
        
        // After the queue drains, the fake jelly is destroyed and the belt stopped. Clearing the
        // handle lets the next accepted jelly start a new run.
        if (fakeJellyGameObject)
        {
            Destroy(fakeJellyGameObject);
        }

        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn_Internal(false);
        }

        updateLocalJellysCoroutine = null;
    }

    private void ClientCheckJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // The jelly must still be active, and the mission must have played the delivery dialog
        // without yet being delivered. Here pendingLocalJellys is passed to the delivered check,
        // where the other callers pass 0; if any condition fails, the jelly is ignored.
        if (networkBehaviour && networkBehaviour.gameObject.activeInHierarchy && mission && mission.HasPlayedJellysDeliveredDialog() && !mission.HasDeliveredJellysConveyor(pendingLocalJellys))
        {
            pendingLocalJellys++;
            if (updateLocalJellysCoroutine == null)
            {
                updateLocalJellysCoroutine = StartCoroutine(UpdateLocalJellys());
            }
            networkObject.SendRPC(RPC_SERVER_CONFIRM_JELLY, RPCRecievers.Server, networkBehaviour.networkObject.GetNetworkID());
            if (jellyVanishParticlePrefab)
            {
                UnitySingleton<ParticleManager>.Instance.PopPlayPush(jellyVanishParticlePrefab, networkBehaviour.transform.position, networkBehaviour.transform.rotation, 1f);
            }
            
            // Hidden locally right away, ahead of the server's networked destroy.
            networkBehaviour.gameObject.SetActive(false);
        }
    }
    
    private void ServerConfirmJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // The asset id check repeats the trigger-side test, so only jelly prefab instances are
        // destroyed.
        if (networkBehaviour && networkBehaviour.networkObject != null && jellyPrefab && jellyPrefab.GetAssetId() == networkBehaviour.GetAssetId())
        {
            networkBehaviour.networkObject.Destroy(0.3f);
            networkBehaviour.gameObject.SetActive(false); // Go ahead and hide it without the delay.
        }
    }
}
