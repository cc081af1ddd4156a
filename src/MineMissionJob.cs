/*
 * Runs the mining job: on the server it loads a special scene, wires itself to an iron door, a
 * rock machine and a secret temple room found by GUID, and pays out per-ore rewards as the rock
 * machine reports them. Each processed ore adds to a shared running total, which is sent by RPC to
 * every player on the job and shown in their miner UI. Players wear a miner hat for the whole job,
 * and it is re-applied on respawn. When a player finishes, their saved clothes are reloaded and,
 * one frame later, they receive an equal share of the total as a money bag. The job timer counts
 * as a success only when something was earned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SynoNo;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Ore result sent to clients. It is written as a byte followed by two 16-bit integers and read
/// back in that same order, so money and total round-trip only within the Int16 range of -32768 to
/// 32767.
/// </summary>
public struct MineJobDataSuccessOre : IHawkMessage
{
    public MineOreType mineOreType;
    public int money;
    public int total;
    
    public void Deserialize(HawkNetReader reader)
    {
        mineOreType = (MineOreType) reader.ReadByte();
        money = reader.ReadInt16();
        total = reader.ReadInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte) mineOreType);
        writer.Write((Int16) money);
        writer.Write((Int16) total);
    }
}

public class MinerJobMission : JobMission
{
    /// <summary>
    /// RPC ids are assigned in RegisterRPCs and are only valid after it has run.
    /// </summary>
    private byte RPC_CLIENT_ON_ORE_SUCCESSFUL;
    private byte RPC_CLIENT_ON_GHOST_ROCK_GRABBED;

    
    /// <summary>
    /// FMOD event path that ClientOnGhostRockGrabbed_Enumerator plays once a ghost rock is grabbed.
    /// </summary>
    [SerializeField, MusicController] private string ghostMusic;

    [SerializeField] private string specialScene;
    /// <summary>
    /// These GUID strings are parsed in Awake. Guid.Parse throws if a string is not a valid GUID.
    /// </summary>
    [SerializeField] private string ironDoorsGUIDStr;
    [SerializeField] private string rockMachineGUIDStr;
    [SerializeField] private string secretTempleRoomGUIDStr;
    [SerializeField] private ClothingHat minerHatPrefab;
    [SerializeField] private RewardClothesData minerClothesReward;
    
    private Guid ironDoorsGUID;
    private Guid rockMachineGUID;
    private Guid secretTempleRoomGUID;
    private IronDoor ironDoor;
    private RockMachine rockMachine;
    private MineSecretRoom mineSecretRoom;
    private JobMissionTimer missionTimer;

    /// <summary>
    /// Running sum of every ore's worthMoney. It feeds the per-ore UI total, the timer's success
    /// test and the final payout.
    /// </summary>
    private int totalEarnt;
    /// <summary>
    /// Number of players at job start. It is the divisor for each player's share of totalEarnt.
    /// </summary>
    private int divAmount;

    protected override void Awake()
    {
        base.Awake();
        ironDoorsGUID = Guid.Parse(ironDoorsGUIDStr);
        rockMachineGUID = Guid.Parse(rockMachineGUIDStr);
        secretTempleRoomGUID = Guid.Parse(secretTempleRoomGUIDStr);
        
        // The timer is optional. When present, it asks OnTimerFinishedShouldJobSuccess whether
        // expiry counts as success.
        missionTimer = GetComponent<JobMissionTimer>();
        if (missionTimer)
        {
            missionTimer.onTimerFinishedShouldJobSuccess += OnTimerFinishedShouldJobSuccess;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Components that are already registered are handled straight away. The callbacks
        // registered below cover components that register later.
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            var component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(ironDoorsGUID);
            if (component)
                OnIronDoorsAssigned(component);
            
            component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(rockMachineGUID);
            if (component)
                OnRockMachineAssigned(component);
            
            component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(secretTempleRoomGUID);
            if (component)
                OnSecretTempleRoomAssigned(component);
            
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(ironDoorsGUID, OnIronDoorsAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(rockMachineGUID, OnRockMachineAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(secretTempleRoomGUID, OnSecretTempleRoomAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Callbacks are unregistered so the manager no longer calls into a disabled mission.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(ironDoorsGUID, OnIronDoorsAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(rockMachineGUID, OnRockMachineAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(secretTempleRoomGUID, OnSecretTempleRoomAssigned);
        }
    }

    protected override void NetworkStart( HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Only the server loads the special scene. OnDestroy unloads it under the same server
        // check.
        if (networkObject.IsServer())
        {
            var worldManager = UnitySingleton<WorldManager>.Instance;
            if (worldManager)
            {
                worldManager.LoadSpecialScene(specialScene);
            }
        }
    }
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_ORE_SUCCESSFUL = networkObject.RegisterRPC(ClientOnOreSuccessful);
        RPC_CLIENT_ON_GHOST_ROCK_GRABBED = networkObject.RegisterRPC(ClientOnGhostRockGrabbed);
    }
    
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        // The count is fixed here, so players who leave later do not change the divisor.
        divAmount = controllers.Count;
    }

    /// <summary>
    /// Called on the server for each processed ore. It grants the ore's reward items to all players
    /// on the job, adds the ore's worth to the total, and sends one serialized message to every
    /// player. For example, ores worth 50 and then 30 send totals of 50 and then 80.
    /// </summary>
    public void OnServerSuccessfulOre(MineOreData mineOreData)
    {
        if (mineOreData.rewardDatas != null)
        {
            foreach (var rewardData in mineOreData.rewardDatas)
            {
                // Null entries in rewardDatas are skipped.
                if(rewardData != null) rewardData.Reward(GetControllersOnJob());
            }
        }

        var successOre = new MineJobDataSuccessOre()
        {
            mineOreType = mineOreData.mineOreType,
            money = mineOreData.worthMoney
        };

        totalEarnt += mineOreData.worthMoney;
        successOre.total = totalEarnt;
        
        // The message is serialized once and the same bytes are sent to every player.
        var data = successOre.SerializeNonAlloc();

        IterateControllersOnJob(x =>
        {
            // The player's network ID goes first so that ClientOnOreSuccessful can find the player
            // before it reads the payload.
            networkObject.SendRPC(RPC_CLIENT_ON_ORE_SUCCESSFUL, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), data);
        });
    }

    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);
        var playerBasedUI = controller.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            var uiPlayerBasedJobCanvas = playerBasedUI.GetUIJobCanvas();
            if (uiPlayerBasedJobCanvas)
            {
                var uiJobComponentCanvas = uiPlayerBasedJobCanvas.GetUIJobComponentCanvas();
                if (uiJobComponentCanvas)
                {
                    // The UI calls OnMinerJobUIAnimationFin after each queued ore animation, so
                    // the objective text updates in step with the animation rather than when the
                    // RPC arrives.
                    uiJobComponentCanvas.ShowJobMiner(OnMinerJobUIAnimationFin);
                }
            }
        }
        
        // The objective starts at $0 until the first ore animation finishes.
        SetObjectiveMoney(controller, 0);
    }

    void OnMinerJobUIAnimationFin(MineJobDataSuccessOre successOre, PlayerController playerController)
    {
        SetObjectiveMoney(playerController, successOre.total);
    }

    private void SetObjectiveMoney(PlayerController playerController, int money)
    {
        if (objective)
        {
            // For example, a total of 80 shows "Ore's Processed: $80".
            objective.SetJobObjective("Ore's Processed: $" + money, playerController, true);
        }
    }
    
    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        var playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            var uiPlayerBasedJobCanvas = playerBasedUI.GetUIJobCanvas();
            if (uiPlayerBasedJobCanvas)
            {
                var uiJobComponentCanvas = uiPlayerBasedJobCanvas.GetUIJobComponentCanvas();
                if (uiJobComponentCanvas)
                {
                    // Queued ore entries are cleared before the miner panel is hidden.
                    uiJobComponentCanvas.ClearJobMiner();
                    uiJobComponentCanvas.HideJobMiner();
                }
            }
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);
        // The character that is already spawned gets the hat now. The subscription re-applies the
        // hat after every respawn until ServerJobFinished removes it.
        OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
        playerController.onPlayerSpawned += OnPlayerSpawned;
    }

    public override void ServerJobCompleted()
    {
        // The mine area is exited and deactivated before the base class completes the job. The
        // same steps run on failure.
        var mineArea = FindObjectOfType<MineArea>();
        if (mineArea && mineArea.gameObject.activeInHierarchy)
        {
            mineArea.Exit();
            mineArea.gameObject.SetActive(false);
        }
        base.ServerJobCompleted();
    }

    public override void ServerJobFailed(string failedMessage)
    {
        var mineArea = FindObjectOfType<MineArea>();
        if (mineArea && mineArea.gameObject.activeInHierarchy)
        {
            mineArea.Exit();
            mineArea.gameObject.SetActive(false);
        }
        base.ServerJobFailed(failedMessage);
    }
    
    protected override void ServerJobFinished(PlayerController playerController)
    {
        // The player's outfit is restored by reloading their save, which replaces the miner hat.
        SetupDefaultClothes(playerController, playerController.GetPlayerCharacter());
        playerController.onPlayerSpawned -= OnPlayerSpawned;
        base.ServerJobFinished(playerController);

        // A zero divAmount would make the payout divide by zero, so the payout is skipped. Unity
        // stops a coroutine when the behaviour that owns it is destroyed, so the payout is hosted
        // on NetworkCoroutine instead of this mission.
        if (divAmount > 0 && NetworkCoroutine.InstanceExists)
        {
            NetworkCoroutine.Instance.StartCoroutine(ServerJobFinished_Enumerator(playerController));
        }
    }

    protected override void OnServerJobFinished()
    {
        base.OnServerJobFinished();
        if (ironDoor)
        {
            ironDoor.SetOpen(false);
        }
    }
    
    private IEnumerator ServerJobFinished_Enumerator(PlayerController playerController)
    {
        // The coroutine does nothing if the mission is already destroyed when it starts.
        if (!this) yield break;
        
        yield return null;

        // Integer division drops the remainder. For example, a total of 250 shared by 3 players
        // gives each player 83.
        var reward = totalEarnt / divAmount;

        if (reward > 0)
        {
            if (minerClothesReward != null)
            {
                minerClothesReward.Reward(new PlayerController[] { playerController });
            }

            var playerCharacterTransform = playerController.GetPlayerTransform();

            if (playerCharacterTransform)
            {
                // The money bag spawns 0.8 units above the player.
                UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag,
                    reward, playerCharacterTransform.position + Vector3.up * 0.8f, Quaternion.identity);
            }
        }
    }
    
    private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // During a respawn the character can be missing, and then nothing is dressed.
        if (!playerCharacter)
            return;

        SetupMiningClothes(playerController, playerCharacter);
    }

    private void SetupMiningClothes(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerCharacter)
            return;
        
        var playerCustomize = playerCharacter.GetPlayerCharacterCustomize();
        if (playerCustomize)
        {
            // Only the hat's clothing slot is replaced. The rest of the outfit is left as it is.
            playerCustomize.SetClothingPiece(minerHatPrefab.GetClothingSelectionType(), minerHatPrefab, null);
        }
    }

    private void SetupDefaultClothes(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerCharacter)
            return;

        if (playerController)
        {
            playerController.ServerRequestLoadSave();
        }
    }
    
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // This mirrors the server-only load in NetworkStart. The network object may never have
        // been assigned if the mission is destroyed before NetworkStart runs.
        if (networkObject != null && networkObject.IsServer())
        {
            var worldManager = UnitySingleton<WorldManager>.Instance;
            if (worldManager)
            {
                worldManager.UnloadSpecialScene(specialScene);
            }
        }
        
        // The iron door is closed both here and in OnServerJobFinished, so it does not stay open
        // after the mission ends.
        if (ironDoor)
        {
            ironDoor.SetOpen(false);
        }
    }

    private void OnSecretTempleRoomAssigned(GUIDComponent guid)
    {
        mineSecretRoom = guid.GetComponent<MineSecretRoom>();
        if (mineSecretRoom)
        {
            // The room is told that this mission is ready for the ghost gravestone to spawn.
            mineSecretRoom.OnReadySpawnGhostGraveStone(this);
        }
    }
    
    private void OnIronDoorsAssigned(GUIDComponent guid)
    {
        ironDoor = guid.GetComponent<IronDoor>();
        if (ironDoor)
        {
            // The door stays open while the mission exists.
            ironDoor.SetOpen(true);
        }
    }
    
    private void OnRockMachineAssigned(GUIDComponent guid)
    {
        rockMachine = guid.GetComponent<RockMachine>();
        if (rockMachine)
        {
            // The rock machine is linked to this mission so it can report ores through
            // OnServerSuccessfulOre.
            rockMachine.AssignJob(this);
        }
    }

    /// <summary>
    /// Only the server sends this. Each player's owner gets a payload-less RPC that switches them
    /// to the ghost music.
    /// </summary>
    public void OnServerGhostRockGrabbed()
    {
        if (networkObject == null) return;
        if (!networkObject.IsServer()) return;
        
        IterateControllersOnJob(x =>
        {
            networkObject.SendRPC(RPC_CLIENT_ON_GHOST_ROCK_GRABBED, x.networkObject.GetOwner());
        });
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();
    }

    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
    }

    private void ClientOnGhostRockGrabbed(HawkNetReader reader, HawkRPCInfo info)
    {
        StartCoroutine(ClientOnGhostRockGrabbed_Enumerator());
    }

    IEnumerator ClientOnGhostRockGrabbed_Enumerator()
    {
        // The current job music is cancelled and stopped, and FMOD's Studio system is updated so
        // the stop is processed before the short wait. After that, ghostMusic starts in the active
        // state.
        UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Cancelled, false);
        UnitySingleton<MusicManager>.Instance.StopMusic(this, false);
        RuntimeManager.StudioSystem.update();
        yield return new WaitForSeconds(0.1f);
        UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Active, true);
        UnitySingleton<MusicManager>.Instance.PlayMusic(this, ghostMusic, true);
    }
    
    private void ClientOnOreSuccessful(HawkNetReader reader, HawkRPCInfo info)
    {
        var player = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (player)
        {
            if (player.IsLocal())
            {
                // Only the local player's client reads and decodes the payload that follows the
                // network ID.
                var status = reader.ReadBytesAndSize().Deserialize<MineJobDataSuccessOre>();
                
                var playerBasedUI = player.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    var uiPlayerBasedJobCanvas = playerBasedUI.GetUIJobCanvas();
                    if (uiPlayerBasedJobCanvas)
                    {
                        var uiJobComponentCanvas = uiPlayerBasedJobCanvas.GetUIJobComponentCanvas();
                        if (uiJobComponentCanvas)
                        {
                            // Ores are queued so that rapid results animate one after another.
                            uiJobComponentCanvas.EnqueueJobMiner(status);
                        }
                    }
                }
            }
        }
    }

    bool OnTimerFinishedShouldJobSuccess(PlayerController controller)
    {
        // Expiry counts as success only when at least one ore earned money.
        return totalEarnt > 0;
    }
    
    public override IHawkMessage GetJobInformationMessage()
    {
        return null;
    }
}
