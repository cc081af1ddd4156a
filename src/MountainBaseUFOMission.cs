/*
 * Collects the UFO parts (keys, battery, fuse and fuel with the right recipe) that enter a
 * trigger, confirming each with the owners of nearby players. Trigger entry runs CheckBehaviour,
 * which finds the part. Checking then sends that part to each nearby player's owner and keeps a
 * pending entry for up to two seconds. ClientRequestCheck on the owner accepts a part that is
 * neither collected nor queued, queues its dialog and replies through ServerConfirmCheck, which
 * destroys the object on the first acceptance. The single Collect coroutine works through the
 * queued parts, marks each one collected and, after the last part, plays the found-all dialog and
 * the mission cutscene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;

public class MountainBaseUFOMission : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_REQUEST_CHECK;
    private byte RPC_SERVER_CONFIRM_CHECK;

    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;

    [SerializeField]
    private HawkNetworkBehaviour keysPrefab;
    [SerializeField]
    private HawkNetworkBehaviour batteryPrefab;
    [SerializeField]
    private HawkNetworkBehaviour fusePrefab;
    [SerializeField]
    private HawkNetworkBehaviour fuelPrefab;
    [SerializeField]
    private SciencePackage fuelRecipe;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    [FMODUnity.EventRef]
    private string deliverSoundEvent = "event:/UI/UI_UFO_Part_Delivered";

    [Header("Dialog")]
    [SerializeField]
    private MissionDialogScriptableObject keysCollectDialog;
    [SerializeField]
    private MissionDialogScriptableObject batteryCollectDialog;
    [SerializeField]
    private MissionDialogScriptableObject fuseCollectDialog;
    [SerializeField]
    private MissionDialogScriptableObject fuelCollectDialog;
    [SerializeField]
    private MissionDialogScriptableObject foundAllDialog;

    [Header("Camera")]
    [SerializeField]
    private CameraFocusLookAt scientistCamera;
    [SerializeField]
    private CameraFocusLookAt ufoTerminalCamera;

    /// <summary>
    /// Time of the last accepted trigger entry, used with lastCheckedBehaviour to allow at most one
    /// check per second for the same object.
    /// </summary>
    private float checkTime;

    /// <summary>
    /// Maps each object under check to the players whose owners have not answered; the key exists
    /// only while a check is pending.
    /// </summary>
    private Dictionary<HawkNetworkBehaviour, List<PlayerController>> checkingControllers = new Dictionary<HawkNetworkBehaviour, List<PlayerController>>();

    /// <summary>
    /// Non-null while Collect runs; only one Collect consumes the queue at a time.
    /// </summary>
    private Coroutine collectedCoroutine;
    /// <summary>
    /// Dialog and part pairs in the order the deliveries were accepted, taken one at a time by
    /// Collect.
    /// </summary>
    private Queue<System.Tuple<MissionDialogScriptableObject, MissionBuildUFOPart>> pendingDialog = new Queue<System.Tuple<MissionDialogScriptableObject, MissionBuildUFOPart>>();
    /// <summary>
    /// Parts that are queued but not yet marked collected; HasCollected cannot see them yet, so
    /// this set is what refuses a second delivery of the same part.
    /// </summary>
    private HashSet<MissionBuildUFOPart> pendingParts = new HashSet<MissionBuildUFOPart>();

    private HawkNetworkBehaviour lastCheckedBehaviour;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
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
            // A different object is always checked; the same object is checked again only after
            // one second. For example, it is ignored at 0.4 seconds and checked at 1.2 seconds.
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
        if (CheckBehaviour(networkBehaviour, out MissionBuildUFOPart ufoPart))
		{
            StartCoroutine(Checking(networkBehaviour, ufoPart));
        }
    }

    private IEnumerator Checking(HawkNetworkBehaviour networkBehaviour, MissionBuildUFOPart ufoPart)
	{
        // Without a radius no players can be asked, so the object is not checked.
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
                    // The part is sent as an int and cast back to MissionBuildUFOPart in
                    // ClientRequestCheck.
                    networkObject.SendRPC(RPC_CLIENT_REQUEST_CHECK, playerController.networkObject.GetOwner(), 
                        playerController.networkObject.GetNetworkID(),
                        networkBehaviour.networkObject.GetNetworkID(),
                        (int)ufoPart);
                }
            }
        }

        float startTime = Time.time;
        // Ends after two seconds, or earlier once ServerConfirmCheck or
        // OnNetworkBehaviourDestroyed removes the entry; the cleanup below handles both cases.
        while (Time.time - startTime < 2f && checkingControllers.ContainsKey(networkBehaviour))
        {
            yield return null;
        }

        checkingControllers.Remove(networkBehaviour);
        // The object may already be destroyed, in which case there is no callback to remove.
        if (networkBehaviour)
        {
            networkBehaviour.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);
        }
    }

    private void OnNetworkBehaviourDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        checkingControllers.Remove(networkBehaviour);
    }

    private bool CheckBehaviour(HawkNetworkBehaviour networkBehaviour, out MissionBuildUFOPart ufoPart)
    {
        // The out value defaults to Keys when the result is false; callers read it only when the
        // result is true.
        ufoPart = MissionBuildUFOPart.Keys;
        if (networkBehaviour.GetAssetId() == keysPrefab.GetAssetId())
        {
            ufoPart = MissionBuildUFOPart.Keys;
            return true;
        }

        if (networkBehaviour.GetAssetId() == batteryPrefab.GetAssetId()) 
        {
            ufoPart = MissionBuildUFOPart.Battery;
            return true; 
        }
            
        if (networkBehaviour.GetAssetId() == fusePrefab.GetAssetId())
        {
            ufoPart = MissionBuildUFOPart.Fuse; 
            return true;
        }

        // A fuel container counts only if its package equals fuelRecipe; fuel with any other
        // recipe falls through to false.
        if (networkBehaviour.GetAssetId() == fuelPrefab.GetAssetId())
        {
            MountainBaseScienceSmallContainer container = networkBehaviour.GetComponent<MountainBaseScienceSmallContainer>();
            if (container && container.GetSciencePackage() == fuelRecipe)
            {
                ufoPart = MissionBuildUFOPart.Fuel;
                return true;
            }
        }

        return false;
    }

    private void ServerConfirmCheck(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController) return;

        // Read in the order ClientRequestCheck writes: player ID, object ID, then the allowed
        // flag.
        uint networkBehaviourID = reader.ReadUInt32();

        bool allowed = reader.ReadBoolean();

        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkBehaviourID);
        // A late reply for a check that has timed out finds no entry and is dropped.
        if (networkBehaviour && checkingControllers.TryGetValue(networkBehaviour, out List<PlayerController> playerControllers))
        {
            //destroy it if allowed
            if (allowed)
            {
                // The first acceptance destroys the part and ends the check; the other replies
                // then find no entry.
                networkBehaviour.networkObject.Destroy();
                return;
            }

            // A refusal removes only the replying player; once all have refused, the check ends
            // early.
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
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController) return;

        uint networkBehaviourID = reader.ReadUInt32();
        // Reverses the int cast made in Checking.
        MissionBuildUFOPart ufoPart = (MissionBuildUFOPart)reader.ReadInt32();

        System.Guid missionGUID;
        // When the GUID does not parse, there is no manager or the mission is not active, no reply
        // is sent and the server waits out its timeout.
        if (System.Guid.TryParse(missionGUIDStr, out missionGUID)
            && UnitySingleton<WorldMissionManager>.Instance)
        {
            WorldMissionWobblyIslandBuildUFO mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandBuildUFO;
            if (mission)
            {
                //Allow if all go
                if (mission.HasCollected(ufoPart) == false
                    && pendingParts.Contains(ufoPart) == false
                    && mission.HasPlayedInitial())
                {
                    //determine dialog
                    MissionDialogScriptableObject missionDialog = null;

                    // A part without a case leaves missionDialog null; Collect then skips the
                    // dialog but still collects the part.
                    switch (ufoPart)
					{ 
                        case MissionBuildUFOPart.Battery:
                            missionDialog = batteryCollectDialog;
                            break;
                        case MissionBuildUFOPart.Fuel:
                            missionDialog = fuelCollectDialog;
                            break;
                        case MissionBuildUFOPart.Fuse:
                            missionDialog = fuseCollectDialog;
                            break;
                        case MissionBuildUFOPart.Keys:
                            missionDialog = keysCollectDialog;
                            break;
                    }

                    pendingDialog.Enqueue(new System.Tuple<MissionDialogScriptableObject, MissionBuildUFOPart>(missionDialog, ufoPart));
                    pendingParts.Add(ufoPart);
                    // A running Collect picks up this entry, because its loop checks the queue
                    // count on each pass.
                    if (collectedCoroutine == null)
                    {
                        collectedCoroutine = StartCoroutine(Collect(mission));
                    }

                    // Tells the server to destroy the delivered object.
                    networkObject.SendRPC(RPC_SERVER_CONFIRM_CHECK, RPCRecievers.Server,
                               playerController.networkObject.GetNetworkID(),
                               networkBehaviourID, true);
                }
				else
				{
                    // Refused parts stay in the world; the server removes this player from its
                    // pending list.
                    networkObject.SendRPC(RPC_SERVER_CONFIRM_CHECK, RPCRecievers.Server,
                        playerController.networkObject.GetNetworkID(),
                        networkBehaviourID, false);
                }
            }
        }
    }

    private IEnumerator Collect(WorldMissionWobblyIslandBuildUFO mission)
	{
        if (!cutsceneRadius) yield break;

        // One part per pass: each pass starts a cutscene, shows the scientist camera, plays the
        // dialog, collects the part and ends the cutscene, so parts queued meanwhile play in
        // order.
        while (pendingDialog.Count > 0)
        {
            List<PlayerController> nearByControllers = cutsceneRadius.GetPlayerControllers(true);

            //start cutscene
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearByControllers, false, false);

            System.Tuple<MissionDialogScriptableObject, MissionBuildUFOPart> dialogData = pendingDialog.Dequeue();

            //Focus
            if (scientistCamera)
            {
                yield return scientistCamera.SetToCamera(nearByControllers, true);
            }

            //Play asset dialog scrobj
            if (dialogData.Item1)
            {
                yield return dialogData.Item1.PlayDialogLocally(nearByControllers);
            }

            //Collect
            if (mission)
            {
                // The part is marked collected only after its dialog has finished.
                mission.Collect(dialogData.Item2);

                if (string.IsNullOrEmpty(deliverSoundEvent) == false)
                {
                    //play sound
                    FMODUnity.RuntimeManager.PlayOneShot(deliverSoundEvent);
                }

                // After the final part there is a one-second pause, then the found-all dialog,
                // then the mission's own cutscene if it returns one.
                if (mission.HasCollectedThemAll())
                {
                    yield return new WaitForSeconds(1f);

                    //Dialog
                    if (foundAllDialog)
                    {
                        yield return foundAllDialog.PlayDialogLocally(nearByControllers, OnFoundAllDialogIndexPlayed);
                    }

                    //Run cutscene
                    Coroutine missionCutscene = mission.StartCutscene();
                    if (missionCutscene != null) yield return missionCutscene;
                }
            }

            // The part leaves the pending set only after it has been collected, so from here
            // HasCollected refuses it instead.
            pendingParts.Remove(dialogData.Item2);

            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearByControllers);
        }

        // Cleared once the queue is empty, so the next accepted delivery starts a new Collect.
        collectedCoroutine = null;
    }

    /// <summary>
    /// Called for each line of the found-all dialog. At index 2 it turns every listed player's
    /// camera to the UFO terminal and waits for that camera's duration; at other indices it returns
    /// at once.
    /// </summary>
    private System.Collections.IEnumerator OnFoundAllDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 2 && ufoTerminalCamera)
        {
            for (int i = 0; i < controllers.Count; i++)
            {
                if (controllers[i])
                {
                    controllers[i].SetOwnerCameraFocus(ufoTerminalCamera, true);
                }
            }

            yield return new WaitForSeconds(ufoTerminalCamera.GetDuration());
        }
    }
}
