/*
 * Crushes whatever enters its trigger and runs the ore-processing cycle of a mine cart. The server
 * removes breakable rocks and destroys other networked dynamic objects, and players who enter are
 * killed. Crush and processing effects reach every peer through RPCs. Crushed ores wait in
 * pendingOres until the machine is marked ready, which the cart animation does on leaving its
 * ToProcessing state. ProcessOre then waits out the crush and processing particles, queues the ore
 * in pendingRewards and triggers the cart's filled animation. On leaving FromProcessing, the cart
 * clears and one reward goes to the assigned miner job. A looping machine sound is created in
 * Awake and released in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class RockMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_BREAKABLE;
    private byte RPC_CLIENT_ON_PROCESSING_ROCK;
    private byte RPC_CLIENT_ON_PROCESSING_DONE;
    private byte RPC_CLIENT_ON_NON_ROCK_ENTER;
    private byte RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED;

    [SerializeField]
    private ColliderTriggerEvent crushColliderTrigger;

    [SerializeField]
    private BaseParticle rockCrushParticle;

    [SerializeField]
    private BaseParticle ghostCrushParticle;

    [SerializeField]
    private BaseParticle nonRockCrushParticle;

    [SerializeField]
    private Animator mineCartAnimator;

    [SerializeField]
    private ProcessingOreParticle[] processingOreParticles;

    [SerializeField]
    private MineCartOre mineCartOre;

    [SerializeField]    
    private SoundRoom soundRoom = SoundRoom.Special_Mine;

    [SerializeField]
    [EventRef]
    private string machineSound = "event:/Objects/Mine/Objects_MiningMachine";

    [SerializeField]
    [EventRef]
    private string processingSound = "event:/Objects/Mine/Objects_MiningMachine_Clunks";

    [SerializeField]
    private float soundRoomFade = 2.0f;

    [SerializeField]
    private Transform processingTransformSound;

    /// <summary>
    /// Ores crushed but not yet processed, handled first in, first out.
    /// </summary>
    private Queue<MineOreData> pendingOres = new Queue<MineOreData>();

    /// <summary>
    /// Processed ores waiting for a cart cycle to end. OnRockMinecartEnded pays out one per call.
    /// </summary>
    private Queue<MineOreData> pendingRewards = new Queue<MineOreData>();

    private JobMission activeJob;

    /// <summary>
    /// Starts false, so crushed ores only queue until OnRockMinecartStarted or
    /// SetOreProcessingReady(true) runs.
    /// </summary>
    private bool bOreProcessingReady;

    private FMOD.Studio.EventInstance machineSoundInstance;

    private IRockMachineBreakable lastBreakable;

    /// <summary>
    /// PlayCrushed sets this and ProcessOre reads it to wait for the crush effect. PlayCrushed
    /// resets it to null first, so an unmatched crush type adds no wait.
    /// </summary>
    private BaseParticle lastPlayedRockCrushParticle;

    protected override void Awake()
    {
        base.Awake();

        if(crushColliderTrigger)
        {
            crushColliderTrigger.onTriggerEnter.AddListener(OnCrushColliderTriggerEnter);
        }

        // One looping instance per machine, started at once. Only its IsHarvesting parameter is
        // pulsed later.
        machineSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, machineSound, soundRoomFade);
        machineSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
        machineSoundInstance.start();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The validity check avoids stopping or releasing an instance that was never created.
        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_BREAKABLE = networkObject.RegisterRPC(ClientOnBreakable);
        RPC_CLIENT_ON_PROCESSING_ROCK = networkObject.RegisterRPC(ClientOnProcessingRock);
        RPC_CLIENT_ON_PROCESSING_DONE = networkObject.RegisterRPC(ClientOnProcessingDone);
        RPC_CLIENT_ON_NON_ROCK_ENTER = networkObject.RegisterRPC(ClientOnNonRockEnter);
        RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED = networkObject.RegisterRPC(ClientOnUraniumAchievementUnlocked);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void AssignJob(JobMission jobMission)
    {
        activeJob = jobMission;
    }

    private void OnCrushColliderTriggerEnter(ColliderTriggerEvent colliderTrigger, Collider collider)
    {
        // GetComponentInParent searches the collider's own object and its ancestors, so a child
        // collider of a rock still counts.
        IRockMachineBreakable breakable = collider.GetComponentInParent<IRockMachineBreakable>();
        if(breakable != null)
        {
            if (breakable != lastBreakable)
            {
                HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();

                // A rock that a previous crush already deactivated is not crushed again.
                if (networkBehaviour && networkBehaviour.gameObject.activeInHierarchy)
                {
                    RockMachineBreakble(breakable, networkBehaviour);
                }
            }
        }
        else
        {
            // Non-breakables are destroyed only when they are networked dynamic objects.
            DynamicObject dynamicObject = collider.GetComponentInParent<DynamicObject>();
            if(dynamicObject && dynamicObject.networkObject != null)
            {
                NonRockEnter(dynamicObject);
            }
        }

        // This check runs whatever the branch above decided, so a player is killed and also
        // triggers the non-rock particle RPC.
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if(playerCharacter)
        {
            playerCharacter.Kill(0);
            if (networkObject != null)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_NON_ROCK_ENTER, RPCRecievers.All);
            }
        }
    }

    private void NonRockEnter(DynamicObject dynamicObject)
    {
        // Only the server destroys objects and notifies peers.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        dynamicObject.networkObject.Destroy();
        networkObject.SendRPC(RPC_CLIENT_ON_NON_ROCK_ENTER, RPCRecievers.All);
    }

    private void RockMachineBreakble(IRockMachineBreakable breakable, HawkNetworkBehaviour networkBehaviour)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (networkBehaviour)
        {
            // The object is hidden at once, while its network destruction is delayed by a grace
            // period of 1.
            networkBehaviour.gameObject.SetActive(false);
            networkBehaviour.networkObject.Destroy(gracePeriod: 1);
        }
        // The server queues ores only through this RPC's handler, in the chain ClientOnBreakable,
        // then OnRockMachineBreakble, then OnRockCrushed.
        networkObject.SendRPC(RPC_CLIENT_ON_BREAKABLE, RPCRecievers.All, networkBehaviour.networkObject.GetNetworkID());
    }

    private void OnRockMachineBreakble(IRockMachineBreakable breakable, HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour)
        {
            networkBehaviour.gameObject.SetActive(false);
        }
        if (breakable != null)
        {
            // Break runs on every peer that receives the RPC.
            breakable.Break(this);
        }

        // Breakables that are not MineOre end here without being processed.
        MineOre mineOre = breakable as MineOre;
        if (mineOre)
        {
            OnRockCrushed(mineOre);
        }
    }

    private void OnRockCrushed(MineOre mineOre)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // The uranium achievement RPC goes only to the owner of the last grabber's controller,
        // carrying that controller's network id.
        if (mineOre.GetMineOreData().mineOreType == MineOreType.Uranium)
        {
            DynamicObject dynamicObject = mineOre.GetComponent<DynamicObject>();
            if (dynamicObject)
            {
                PlayerController lastGrabber = dynamicObject.GetLastGrabber();
                if (lastGrabber)
                {
                    networkObject.SendRPC(RPC_CLIENT_ON_URANIUM_ACHIEVEMENT_UNLOCKED, lastGrabber.networkObject.GetOwner(), lastGrabber.networkObject.GetNetworkID());
                }
            }
        }

        // The ore is queued even when the machine is not ready, and is processed once readiness is
        // restored.
        pendingOres.Enqueue(mineOre.GetMineOreData());
        if (bOreProcessingReady)
        {
            ProcessNextOre();
        }
    }

    public void OnRockMinecartEnded()
    {
        if (mineCartOre)
        {
            // Runs on every peer and clears the cart's ore display.
            mineCartOre.SetOre(MineOreType.None, bFull: false, 0.0f);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // Each cart cycle end pays out at most one reward, and later ones wait for later cycle
            // ends.
            if (pendingRewards.Count > 0)
            {
                MineOreData mineOreData = pendingRewards.Dequeue();
                if (mineOreData != null)
                {
                    ServerHandleSuccessfullOre(mineOreData);
                }
            }
        }
    }

    private void ServerHandleSuccessfullOre(MineOreData mineOreData)
    {
        if (activeJob != null && mineOreData != null)
        {
            // Only miner missions get ore credit. Other job types ignore the ore.
            MinerJobMission minerJob = activeJob as MinerJobMission;
            if (minerJob)
            {
                minerJob.OnServerSuccessfulOre(mineOreData);
            }
        }
    }

    public void OnRockMinecartStarted()
    {
        SetOreProcessingReady(bOreProcessingReady: true);
    }

    private void ProcessNextOre()
    {
        // With an empty queue the machine stays ready, so the next crushed ore starts processing
        // immediately.
        if (pendingOres.Count == 0 || !bOreProcessingReady)
        {
            return;
        }

        // Readiness is cleared before starting, so ores crushed during processing stay queued
        // until the cart cycle resets it.
        SetOreProcessingReady(bOreProcessingReady: false);
        MineOreData mineOreData = pendingOres.Dequeue();
        StartCoroutine(ProcessOre(mineOreData));
    }

    public void PlayCrushed(RockMachineCrush rockMachineCrush)
    {
        // Only Rock and Ghost map to a particle. Any other value plays none, and ProcessOre then
        // starts without waiting.
        lastPlayedRockCrushParticle = null;
        switch (rockMachineCrush)
        {
            case RockMachineCrush.Rock:
                {
                    lastPlayedRockCrushParticle = rockCrushParticle;
                    break;
                }
            case RockMachineCrush.Ghost:
                {
                    lastPlayedRockCrushParticle = ghostCrushParticle;
                    break;
                }
        }

        if (lastPlayedRockCrushParticle)
        {
            lastPlayedRockCrushParticle.Play();
        }

        if (processingTransformSound)
        {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, processingSound, processingTransformSound.gameObject);
        }

        // Briefly raises the machine sound's harvesting parameter.
        StartCoroutine(MachineSoundInstance_IEnumerator());
    }

	IEnumerator ProcessOre(MineOreData ore)
	{
        if (lastPlayedRockCrushParticle)
        {
            // Example: a 1.5 s crush particle followed by a 2 s processing particle queues the
            // reward about 3.5 s after processing starts.
            yield return new WaitForSeconds(lastPlayedRockCrushParticle.GetLongestDuration());
        }

        // The processing particle entry is matched by ore type.
        ProcessingOreParticle processingParticle = Array.Find(processingOreParticles, x => x.mineOreType == ore.mineOreType);
        BaseParticle processParticle = processingParticle.processParticle;

        // Each peer plays the processing particle and fills the cart over that particle's
        // duration.
        networkObject.SendRPC(RPC_CLIENT_ON_PROCESSING_ROCK, RPCRecievers.All, (byte)ore.mineOreType, ore.bProcessFull);
        if (processParticle)
        {
            float longestDuration = processParticle.GetLongestDuration();
            yield return new WaitForSeconds(longestDuration);
        }

        // The reward is paid only after the cart animation leaves its FromProcessing state.
        pendingRewards.Enqueue(ore);
        // Each peer fires the cart animator's tFilled trigger.
        networkObject.SendRPC(RPC_CLIENT_ON_PROCESSING_DONE, RPCRecievers.All);
	}

	IEnumerator MachineSoundInstance_IEnumerator()
	{
        if (machineSoundInstance.isValid())
        {
            // IsHarvesting is held at 1 for 0.1 seconds, then set back to 0.
            machineSoundInstance.setParameterByName("IsHarvesting", 1, false);
        }

        yield return new WaitForSeconds(0.1f);

        if (machineSoundInstance.isValid())
        {
            machineSoundInstance.setParameterByName("IsHarvesting", 0, false);
        }
    }

    private void ClientOnUraniumAchievementUnlocked(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        // Only the peer whose local player matches the sent id unlocks the achievement.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
        if(playerController && playerController.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.PROCESS_URANIUM_IN_MINE_MACHINE, playerController);
        }
    }

    private void ClientOnBreakable(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkId = reader.ReadUInt32();
		// Resolves the crushed object from the network id the server sent.
		HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkId);
		if (hawkNetworkBehaviour)
		{
			IRockMachineBreakable breakable = hawkNetworkBehaviour.GetComponent<IRockMachineBreakable>();
			if (breakable != null)
			{
				OnRockMachineBreakble(breakable, hawkNetworkBehaviour);
			}
		}
	}

	private void ClientOnProcessingRock(HawkNetReader reader, HawkRPCInfo info)
	{
		MineOreType mineOreType = (MineOreType)reader.ReadByte();
        bool bFull = reader.ReadBoolean();

        ProcessingOreParticle processingParticle = Array.Find(processingOreParticles, x => x.mineOreType == mineOreType);
        BaseParticle processParticle = processingParticle.processParticle;
		if (processParticle)
		{
			processParticle.Play();
            if(mineCartOre)
            {
                // The cart's fill time matches the processing particle's length. Without a
                // particle, the cart is not updated.
                mineCartOre.SetOre(mineOreType, bFull, processParticle.GetLongestDuration());
            }
		}
	}

    private void ClientOnNonRockEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        if(nonRockCrushParticle)
        {
            nonRockCrushParticle.Play();
        }
    }

	private void ClientOnProcessingDone(HawkNetReader reader, HawkRPCInfo info)
	{
		if (mineCartAnimator)
		{
			// Starts the cart's filled animation. Its state exits later drive readiness and payout
			// through RockMachineAnimation.
			mineCartAnimator.SetTrigger("tFilled");
		}
	}

	public void SetOreProcessingReady(bool bOreProcessingReady)
	{
		this.bOreProcessingReady = bOreProcessingReady;
		// Setting readiness to true immediately tries to start the next queued ore.
		if (bOreProcessingReady)
		{
			ProcessNextOre();
		}
	}

	public JobMission GetActiveJob()
	{
		return activeJob;
	}
}
