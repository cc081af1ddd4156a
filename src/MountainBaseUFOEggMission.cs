/*
 * Detects a fuel container carrying the egg recipe in a trigger and asks the owners of nearby
 * players to confirm the delivery. When one owner accepts, the container is destroyed. Trigger
 * entry leads to CheckBehaviour, and the Checking coroutine then sends a request RPC to each
 * nearby player's owner. That owner's ClientRequestCheck decides, may play a cutscene, and replies
 * to the server through ServerConfirmCheck. checkingControllers holds each pending check until the
 * first acceptance, until all owners refuse, until the object is destroyed, or until two seconds
 * pass.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;

public class MountainBaseUFOEggMission : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_REQUEST_CHECK;
    private byte RPC_SERVER_CONFIRM_CHECK;

    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;
    [SerializeField]
    [WorldMission]
    private string missionBuildUFOGUIDStr;

    [SerializeField]
    private SciencePackage eggUFORecipe;
    [SerializeField]
    private HawkNetworkBehaviour fuelPrefab;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    [FMODUnity.EventRef]
    private string deliverSoundEvent = "event:/UI/UI_UFO_Part_Delivered";

    [SerializeField]
    private MissionDialogScriptableObject deliverDialog;

    [SerializeField]
    private MissionDialogScriptableObject notCompletedBuildUFODialog;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    /// <summary>
    /// Time of the last accepted trigger entry; together with lastCheckedBehaviour it limits
    /// repeated checks.
    /// </summary>
    private float checkTime;

    /// <summary>
    /// Maps each object under check to the players whose owners have not yet answered; a present
    /// key means a check is in progress.
    /// </summary>
    private Dictionary<HawkNetworkBehaviour, List<PlayerController>> checkingControllers = new Dictionary<HawkNetworkBehaviour, List<PlayerController>>();

    /// <summary>
    /// The cutscene that is running now, or null; it keeps a second dialog from starting while one
    /// plays.
    /// </summary>
    private Coroutine cutscene;

    private HawkNetworkBehaviour lastCheckedBehaviour;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REQUEST_CHECK = networkObject.RegisterRPC(ClientRequestCheck);
        RPC_SERVER_CONFIRM_CHECK = networkObject.RegisterRPC(ServerConfirmCheck);
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            // The same object entering again 0.5 seconds after its last accepted entry is ignored;
            // a different object, or one second or more, passes. checkTime is updated even when a
            // check for the object is already running.
            if (networkBehaviour != lastCheckedBehaviour || Time.time - checkTime >= 1f)
            {
                checkTime = Time.time;

                if (checkingControllers.ContainsKey(networkBehaviour) == false)
                {
                    StartCheck(networkBehaviour);
                }

                lastCheckedBehaviour = networkBehaviour;
            }
        }
    }

    private void StartCheck(HawkNetworkBehaviour networkBehaviour)
    {
        if (CheckBehaviour(networkBehaviour))
        {
            StartCoroutine(Checking(networkBehaviour));
        }
    }

    private IEnumerator Checking(HawkNetworkBehaviour networkBehaviour)
    {
        // Without a radius there is nobody to ask, so no check is recorded.
        if (!cutsceneRadius) yield break; 
        
        List<PlayerController> nearByControllers = cutsceneRadius.GetPlayerControllers(false);

        //Send confirm
        if (nearByControllers.Count > 0)
        {
            networkBehaviour.onDestroy.AddCallback(OnNetworkBehaviourDestroyed);
            checkingControllers.Add(networkBehaviour, nearByControllers);
            for (int i = 0; i < nearByControllers.Count; i++)
            {
                PlayerController playerController = nearByControllers[i];
                if (playerController)
                {
                    // Each request goes only to the owner of that player and carries the player's
                    // network ID, so the reply can be matched to the pending list.
                    networkObject.SendRPC(RPC_CLIENT_REQUEST_CHECK, playerController.networkObject.GetOwner(), 
                        playerController.networkObject.GetNetworkID(),
                        networkBehaviour.networkObject.GetNetworkID());
                }
            }
        }

        float startTime = Time.time;
        // Waits up to two seconds; ServerConfirmCheck or OnNetworkBehaviourDestroyed removing the
        // entry ends the wait early.
        while (Time.time - startTime < 2f && checkingControllers.ContainsKey(networkBehaviour))
        {
            yield return null;
        }

        checkingControllers.Remove(networkBehaviour);
        // The object may have been destroyed during the wait; Unity's null check skips removing
        // the callback from it.
        if (networkBehaviour)
        {
            networkBehaviour.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
        }
    }

    private void OnNetworkBehaviourDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        checkingControllers.Remove(networkBehaviour);
    }

    private bool CheckBehaviour(HawkNetworkBehaviour networkBehaviour)
    {
        // A matching asset id marks an object spawned from the fuel prefab; its container must
        // also hold exactly the egg recipe.
        if (networkBehaviour.GetAssetId() == fuelPrefab.GetAssetId())
        {
            MountainBaseScienceSmallContainer container = networkBehaviour.GetComponent<MountainBaseScienceSmallContainer>();
            if (container && container.GetSciencePackage() == eggUFORecipe)
            {
                return true;
            }
        }

        return false;
    }

    private IEnumerator Cutscene(MissionDialogScriptableObject missionDialog, System.Action onComplete = null)
    {
        List<PlayerController> nearByControllers = cutsceneRadius.GetPlayerControllers(true);

        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, nearByControllers,
            cameraFocus,
            missionDialog,
            null);

        // onComplete runs only after the cutscene has finished; cutscene is cleared after it, so
        // another cutscene can start.
        onComplete?.Invoke();

        cutscene = null;
    }

    private void ServerConfirmCheck(HawkNetReader reader, HawkRPCInfo info)
    {
        // Payload order is player ID, object ID and then the allowed flag, the same order
        // ClientRequestCheck sends.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController) return;

        uint networkBehaviourID = reader.ReadUInt32();
        bool allowed = reader.ReadBoolean();

        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkBehaviourID);
        // A reply that arrives after the check has timed out or finished finds no entry and is
        // ignored.
        if (networkBehaviour && checkingControllers.TryGetValue(networkBehaviour, out List<PlayerController> playerControllers))
        {
            //destroy it if allowed
            if (allowed)
            {
                // A single acceptance is enough; the pending list is not touched because the check
                // is over.
                networkBehaviour.networkObject.Destroy();
                return;
            }

            // A refusal removes only that player; when every asked player has refused, the check
            // ends before its two seconds are up.
            playerControllers.Remove(playerController);

            //Stop checking if all confirmed
            if (playerControllers.Count == 0)
            {
                checkingControllers.Remove(networkBehaviour);
                networkBehaviour.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
            }
        }
    }

    private void ClientRequestCheck(HawkNetReader reader, HawkRPCInfo info)
    {
        // Runs on the owner of the asked player, reading the IDs in the order Checking sent them.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController) return;

        uint networkBehaviourID = reader.ReadUInt32();

        //Check UFO built first
        System.Guid missionBuildUFOGUID;
        // The build-UFO mission must be completed first; if not, the reminder dialog plays (unless
        // a cutscene is running) and the delivery is refused.
        if (System.Guid.TryParse(missionBuildUFOGUIDStr, out missionBuildUFOGUID)
            && !UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionBuildUFOGUID))
		{
            if (cutscene == null)
            {
                cutscene = StartCoroutine(Cutscene(notCompletedBuildUFODialog));
            }

            networkObject.SendRPC(RPC_SERVER_CONFIRM_CHECK, RPCRecievers.Server,
                playerController.networkObject.GetNetworkID(),
                networkBehaviourID,
                false);

            return;
        }

        System.Guid missionGUID;
        // When the GUID does not parse, there is no manager or the mission is not active, no reply
        // is sent and the server waits out its two-second timeout.
        if (System.Guid.TryParse(missionGUIDStr, out missionGUID)
            && UnitySingleton<WorldMissionManager>.Instance)
        {
            WorldMissionWobblyIslandUFOEgg mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandUFOEgg;
            if (mission)
            {
                //Allow if all go
                if (mission.HasHandedRecipe() == false
                    && cutscene == null)
                {
                    //play sound
                    if (string.IsNullOrEmpty(deliverSoundEvent) == false)
					{ 
                        FMODUnity.RuntimeManager.PlayOneShot(deliverSoundEvent);
                    }

                    // HandRecipe waits until the cutscene ends; the mission is checked again
                    // because it may have been destroyed in the meantime.
                    cutscene = StartCoroutine(Cutscene(deliverDialog,
                        () =>
                        {
                            if (mission)
                            {
                                mission.HandRecipe();
                            }
                        }));

                    networkObject.SendRPC(RPC_SERVER_CONFIRM_CHECK, RPCRecievers.Server,
                        playerController.networkObject.GetNetworkID(),
                        networkBehaviourID,
                        true);
                }
				else
				{
                    networkObject.SendRPC(RPC_SERVER_CONFIRM_CHECK, RPCRecievers.Server,
                        playerController.networkObject.GetNetworkID(),
                        networkBehaviourID,
                        false);
                }
            }
        }
    }
}
