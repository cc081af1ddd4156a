/*
 * Runs a house-building job. When the job starts with a house, the server hooks every construction
 * piece, spawns resource bags and hammers one at a time, and then sends the bag list to clients.
 * Each completed piece adds to a money total that is paid out when the job completes. Every peer
 * subscribes to the house's roof-complete events; on the start event a coroutine frames the nearby
 * local players, waits for the end event, and on the server completes the job. On the server,
 * destroying a bag before it is emptied fails the job, and ending the job removes spawned objects
 * and unhooks the pieces.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Serialization;

public class ConstructionBuildingJobMission : ConstructionBaseJobMission
{
    [SerializeField]
    private int moneyPerBuildingPiece = 2;

    [SerializeField]
    private AssetReference[] hammerPrefabs = null;
    [SerializeField]
    private Transform[] hammerSpawns = null;
    [SerializeField]
    private AssetReference[] resourceBagPrefabs = null;
    [SerializeField]
    private Transform[] resourceBagSpawns = null;
    /// <summary>
    /// Parsed in NetworkStart; if the string does not parse as a Guid, the placement lookup and
    /// callback are skipped.
    /// </summary>
    [SerializeField]
    private string resourceBagPlacementGuidStr = "";
    private Guid resourceBagPlacementGuid = Guid.Empty;
    [SerializeField]
    private Sprite resourceBagMinimapSprite = null;

    [SerializeField]
    private MissionDialogScriptableObject finishedDialog = null;
    [SerializeField]
    private CameraFocusTransition finishedDialogCamera = null;

    /// <summary>
    /// Returned by GetJobInformationMessage for clients; on the server its bag list also decides
    /// which bags the pieces accept.
    /// </summary>
    private ConstructionBuildingJobInformation jobInformation = new ConstructionBuildingJobInformation();

    //================================================================================
    // Non-Serialized Variables
    //================================================================================
    private ConstructionRoofComplete roofComplete = null;
    /// <summary>
    /// Set by the roof end event; RoofCompleteCutscene polls it every frame before it ends the
    /// cutscene.
    /// </summary>
    private bool bRoofCompleteCutsceneComplete = false;
    /// <summary>
    /// Non-null while the roof cutscene runs, so a repeated start event does not launch a second
    /// cutscene.
    /// </summary>
    private Coroutine roofCompleteCutscene = null;
    private List<HawkNetworkBehaviour> hammers = new List<HawkNetworkBehaviour>();
    private JobMissionTimer timer = null;
    /// <summary>
    /// Grows by moneyPerBuildingPiece for each completed piece and is paid in ServerJobCompleted.
    /// </summary>
    private int money = 0;

    //================================================================================
    // Generic MonoBehaviour
    //================================================================================
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        timer = GetComponent<JobMissionTimer>();
        // A placement that is already registered is handled right away, and the callback covers
        // placements assigned later under the same Guid.
        if(Guid.TryParse(resourceBagPlacementGuidStr, out resourceBagPlacementGuid))
        {
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(resourceBagPlacementGuid);
            if(component)
            {
                OnResourceBagPlacementAssigned(component);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(resourceBagPlacementGuid, OnResourceBagPlacementAssigned);
        }
    }

    private void OnResourceBagPlacementAssigned(GUIDComponent component)
    {
        ConstructionResourceBagPlacement placement = component.GetComponent<ConstructionResourceBagPlacement>();
        if(placement)
        {
            placement.ServerSetBagsVisible(0);
        }
    }

    protected override void OnHouseAssigned(ConstructionHouse house)
    {
        base.OnHouseAssigned(house);
        // Only the server switches the house mode, but every peer subscribes to the roof events so
        // each one can run its own cutscene.
        if(networkObject.IsServer())
        {
            house.ServerSetCurrentMode(ConstructionHouseMode.Construction);
        }

        roofComplete = house.GetComponent<ConstructionRoofComplete>();
        if(roofComplete)
        {
            roofComplete.onRoofCompleteStart += OnRoofCompleteStart;
            roofComplete.onRoofCompleteEnd += OnRoofCompleteEnd;
        }
    }

    protected override void DestoryJob()
    {
        DestroyJob_Internal(3f);
    }

    private void OnRoofCompleteStart()
    {
        bRoofCompleteCutsceneComplete = false;
        // If a cutscene is already running it is left alone and only the flag is reset.
        if(roofCompleteCutscene == null)
        {
            UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Success, false);
            roofCompleteCutscene = StartCoroutine(RoofCompleteCutscene());
        }

        // On the server only, the job timer is stopped while the roof cutscene plays.
        if(networkObject != null && networkObject.IsServer() && timer)
        {
            timer.ServerSetRunning(false, true);
        }
    }

    private void OnRoofCompleteEnd()
    {
        bRoofCompleteCutsceneComplete = true;
    }

    private IEnumerator RoofCompleteCutscene()
    {
        // Copies the list so that dropping distant players does not change the list the base class
        // returns.
        List<PlayerController> controllers = new List<PlayerController>(GetLocalControllersOnJob());
        if(roofComplete)
        {
            CameraFocusTransition cameraFocus = roofComplete.GetCameraFocus();
            if(cameraFocus)
            {
                // Walks backwards so RemoveAt does not skip entries. Players more than 60 units
                // from the focus point are left out of the cutscene, and players without a
                // transform stay in.
                for(int i = controllers.Count - 1; i >= 0; i--)
                {
                    Transform playerTransform = controllers[i].GetPlayerTransform();
                    if(playerTransform && Vector3.Distance(playerTransform.position, cameraFocus.transform.position) > 60f)
                    {
                        controllers.RemoveAt(i);
                    }
                }
            }
        }

        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);
        if(roofComplete)
        {
            CameraFocusTransition cameraFocus = roofComplete.GetCameraFocus();
            if(cameraFocus)
            {
                // Waits for the camera transition to finish before polling for the roof end.
                yield return cameraFocus.SetToCamera(controllers, false);
            }
        }

        // Loops until OnRoofCompleteEnd sets the flag.
        while(!bRoofCompleteCutsceneComplete)
        {
            yield return null;
        }

        // Holds for one more second before releasing the players from the cutscene.
        yield return new WaitForSeconds(1f);
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
        // Cleared before completion so a later roof start can launch a new cutscene.
        roofCompleteCutscene = null;

        // Every peer runs this cutscene, but only the server completes the job.
        if(networkObject.IsServer())
        {
            ServerJobCompleted();
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        // Without a house nothing is hooked or spawned, and the job fails at once.
        if(house)
        {
            ServerSetupHouse();
            // The bag and hammer coroutines run side by side.
            StartCoroutine(ServerSpawnResources());
            StartCoroutine(ServerSpawnHammers());
        }
        else
        {
            ServerJobFailed("No house");
        }
    }

    private void ServerSetupHouse()
    {
        if(house)
        {
            ConstructionPiece[] pieces = house.GetConstructionPieces();
            foreach(ConstructionPiece piece in pieces)
            {
                piece.onComplete += OnConstructionPieceComplete;
                // Registers IsResourcesAllowed so that a piece accepts only bags this job spawned.
                piece.isResourcesAllowed.AddCallback(IsResourcesAllowed);
            }
        }
    }

    /// <summary>
    /// Runs on the server from OnServerJobFinished and again from OnDestroy, so every object is
    /// null-checked before use.
    /// </summary>
    private void ServerUnsetupHouse()
    {
        foreach(HawkNetworkBehaviour bag in jobInformation.resourceBags)
        {
            if(bag)
            {
                VanishComponent.VanishAndDestroy(bag.gameObject);
            }
        }

        foreach(HawkNetworkBehaviour hammer in hammers)
        {
            if(hammer)
            {
                VanishComponent.VanishAndDestroy(hammer.gameObject);
            }
        }

        if(house)
        {
            ConstructionPiece[] pieces = house.GetConstructionPieces();
            foreach(ConstructionPiece piece in pieces)
            {
                piece.onComplete -= OnConstructionPieceComplete;
                piece.isResourcesAllowed.RemoveCallback(IsResourcesAllowed);
            }
        }

        // Bags that are still alive lose the failure callback, so their later destruction does not
        // fail the job.
        foreach(HawkNetworkBehaviour bag in jobInformation.resourceBags)
        {
            if(bag)
            {
                bag.onDestroy.RemoveCallback(OnResourceBagDestroyedWhenNotSupposeTo);
            }
        }
    }

    private IEnumerator ServerSpawnResources()
    {
        // One bag for every two pieces, rounded. Mathf.RoundToInt rounds halves to even, so 7
        // pieces give 4 bags and 5 pieces give 2.
        int spawnCount = Mathf.RoundToInt(house.GetConstructionPieces().Length / 2f);
        if(resourceBagSpawns != null && resourceBagSpawns.Length != 0 && resourceBagPrefabs != null && resourceBagPrefabs.Length != 0)
        {
            for(int i = 0; i < spawnCount; i++)
            {
                // Spawn points and prefabs are reused in a cycle; with 3 spawns, bag index 4 uses
                // spawn 1.
                Transform spawn = resourceBagSpawns[i % resourceBagSpawns.Length];
                // A null spawn slot skips that bag, so fewer than spawnCount bags can exist.
                if(spawn)
                {
                    bool bSpawned = false;
                    NetworkPrefab.SpawnNetworkPrefab(resourceBagPrefabs[i % resourceBagPrefabs.Length], spawnedBag =>
                    {
                        // A bag that arrives after this mission was destroyed is vanished instead
                        // of tracked.
                        if(!this || !gameObject)
                        {
                            VanishComponent.VanishAndDestroy(spawnedBag.gameObject);
                            return;
                        }

                        bSpawned = true;
                        jobInformation.resourceBags.Add(spawnedBag);
                        OnServerResourceBagSpawned(spawnedBag);
                    }, spawn.position, spawn.rotation);
                    // Waits for each asynchronous spawn callback before it starts the next bag.
                    yield return new WaitUntil(() => bSpawned);
                }
            }
        }

        // The bag list goes to clients only after every spawn has finished.
        ServerSendJobInformation();
    }

    private IEnumerator ServerSpawnHammers()
    {
        if(hammerSpawns != null && hammerSpawns.Length != 0 && hammerPrefabs != null && hammerPrefabs.Length != 0)
        {
            // About 1.5 hammers per player, rounded half to even: 1 player gets 2 hammers and 3
            // players get 4.
            int spawnCount = Mathf.RoundToInt(controllersOnJob.Count * 1.5f);
            for(int i = 0; i < spawnCount; i++)
            {
                Transform spawn = hammerSpawns[i % hammerSpawns.Length];
                if(spawn)
                {
                    bool bSpawned = false;
                    NetworkPrefab.SpawnNetworkPrefab(hammerPrefabs[i % hammerPrefabs.Length], spawnedHammer =>
                    {
                        if(!this || !gameObject)
                        {
                            // Here a late hammer is removed through its network object instead of
                            // vanishing.
                            spawnedHammer.networkObject.Destroy();
                            return;
                        }

                        hammers.Add(spawnedHammer);
                        bSpawned = true;
                    }, spawn.position, spawn.rotation);
                    yield return new WaitUntil(() => bSpawned);
                }
            }
        }
    }

    /// <summary>
    /// Only objects that carry a ConstructionResourceBag are hooked. Until such a bag reports that
    /// it was emptied, its destruction fails the job.
    /// </summary>
    private void OnServerResourceBagSpawned(HawkNetworkBehaviour networkBehaviour)
    {
        ConstructionResourceBag resourceBag = networkBehaviour.GetComponent<ConstructionResourceBag>();
        if(resourceBag)
        {
            networkBehaviour.onDestroy.AddCallback(OnResourceBagDestroyedWhenNotSupposeTo);
            resourceBag.onSuccessfullyEmpied += OnServerSuccessfullyEmpiedResourceBag;
        }
    }

    private void OnServerSuccessfullyEmpiedResourceBag(ConstructionResourceBag resourceBag)
    {
        HawkNetworkBehaviour networkBehaviour = resourceBag.GetComponent<HawkNetworkBehaviour>();
        if(networkBehaviour)
        {
            // Once a bag is emptied, destroying it no longer fails the job.
            networkBehaviour.onDestroy.RemoveCallback(OnResourceBagDestroyedWhenNotSupposeTo);
        }
    }

    private void OnResourceBagDestroyedWhenNotSupposeTo(HawkNetworkBehaviour networkBehaviour)
    {
        ServerJobFailed("Resource bag was destroyed");
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);
        // Each bag gets its arrow and minimap icon once, hidden from everyone, and is then shown
        // to each player in turn, so later calls for other players reuse the same components.
        foreach(HawkNetworkBehaviour bag in jobInformation.resourceBags)
        {
            PointingArrow arrow = bag.GetComponentInChildren<PointingArrow>();
            if(!arrow)
            {
                arrow = PointingArrow.AttachCreateInstance(bag.transform, 1f, true);
                arrow.HideAll();
            }
            arrow.Show(playerController);

            MinimapIcon minimapIcon = bag.GetComponent<MinimapIcon>();
            if(!minimapIcon)
            {
                minimapIcon = bag.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.SetIcon(resourceBagMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.HideAll();
            }
            if(minimapIcon)
            {
                minimapIcon.Show(playerController);
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        foreach(HawkNetworkBehaviour bag in jobInformation.resourceBags)
        {
            if(bag)
            {
                PointingArrow arrow = bag.GetComponentInChildren<PointingArrow>();
                if(arrow)
                {
                    arrow.Hide(playerController);
                }

                MinimapIcon minimapIcon = bag.GetComponent<MinimapIcon>();
                if(minimapIcon)
                {
                    minimapIcon.Hide(playerController);
                }
            }
        }
    }

    protected override void OnClientJobCompleted(PlayerController playerController)
    {
        base.OnClientJobCompleted(playerController);
        // Started on NetworkCoroutine.Instance rather than on this component.
        NetworkCoroutine.Instance.StartCoroutine(FinishDialogCutscene(playerController));
    }

    private IEnumerator FinishDialogCutscene(PlayerController playerController)
    {
        // A half-second pause, then the finished dialog plays for this one player.
        yield return new WaitForSeconds(0.5f);
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController>() { playerController }, finishedDialogCamera, finishedDialog, null);
    }

    protected override void OnServerJobFinished()
    {
        base.OnServerJobFinished();
        // Once the job ends, the server removes the spawned bags and hammers and unhooks the
        // pieces.
        ServerUnsetupHouse();
    }

    private bool IsResourcesAllowed(ConstructionPiece constructionPiece, HawkNetworkBehaviour networkBehaviour)
    {
        // A piece accepts resources only from bags this job spawned; any other behaviour returns
        // false.
        return jobInformation.resourceBags.Contains(networkBehaviour);
    }

    private void OnConstructionPieceComplete(ConstructionPiece piece)
    {
        money += moneyPerBuildingPiece;
    }

    public override void ServerJobFailed(string failedMessage)
    {
        base.ServerJobFailed(failedMessage);
        if(house)
        {
            // A failed job puts the house back to mode None.
            house.ServerSetCurrentMode(ConstructionHouseMode.None);
        }
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);
        // Nothing is rewarded if no piece was completed.
        if(money > 0)
        {
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Server-only cleanup, guarded against a null networkObject.
        if(networkObject != null && networkObject.IsServer())
        {
            ServerUnsetupHouse();
        }

        // The roof events were subscribed on every peer in OnHouseAssigned, so every peer
        // unsubscribes here.
        if(roofComplete)
        {
            roofComplete.onRoofCompleteStart -= OnRoofCompleteStart;
            roofComplete.onRoofCompleteEnd -= OnRoofCompleteEnd;
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Returns the live instance, so the message carries the bag list as it stands when sent.
        return jobInformation;
    }
}
