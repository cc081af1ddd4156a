/*
 * Runs a two-stage lumber mill saw in which the server owns every decision and clients copy the
 * visible effects. A tree that enters the placement trigger while the machine is on and idle is
 * consumed, and animator triggers start stage 1. Animation events then call back into this class
 * to show or hide the tree, log and plank props and to start sawing. Each sawing run is timed from
 * a network timestep that the server sends with it, so the progress meter and the completion step
 * line up on every peer. Stage 1 finishing chains into stage 2 on the server. Turning the machine
 * off is held back until both stages are idle.
 */
using System;
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Animator))]
public class LumberMillSaw : HawkNetworkBehaviour
{
    /// <summary>
    /// Number of plank prefabs spawned each time a finished batch is dropped off; even indices use
    /// the first spawn point and odd ones the second.
    /// </summary>
    public const int PLANKS_PER_TREE = 2;
    /// <summary>
    /// Animator parameter hashes are computed once so SetTrigger calls skip the string lookup each
    /// time.
    /// </summary>
    private static int                Animator_Stage1Trigger               = Animator.StringToHash("tStage1");
    private static int                Animator_Stage1Trigger_ReadyToEnd    = Animator.StringToHash("tStage1ReadyToEnd");
    private static int                Animator_Stage2Trigger               = Animator.StringToHash("tStage2");
    private static int                Animator_Stage1SawingCompleteTrigger = Animator.StringToHash("tStage1SawingComplete");
    private static int                Animator_Stage2SawingCompleteTrigger = Animator.StringToHash("tStage2SawingComplete");
    private static int                Shader_Progress                      = Shader.PropertyToID("_Progress");
    /// <summary>
    /// Sawing durations in seconds; the coroutines divide the elapsed timestep by 1000 and then by
    /// these to get a 0 to 1 progress value.
    /// </summary>
    private const  float              STAGE2_SAWING_TIME                   = 4f;
    private const  float              STAGE1_SAWING_TIME                   = 2f;
    /// <summary>
    /// RPC ids are filled in by RegisterRPCs and must be set before any SendRPC call that uses
    /// them.
    /// </summary>
    private        byte               RPC_CLIENT_SET_MACHINE_ON;
    private        byte               RPC_CLIENT_START_STAGE1_PROCESS;
    private        byte               RPC_CLIENT_SET_TREE_OBJECT_ACTIVE;
    private        byte               RPC_CLIENT_SET_LOG_OBJECT_ACTIVE;
    private        byte               RPC_CLIENT_SET_PLANKS_OBJECT_ACTIVE;
    private        byte               RPC_CLIENT_SET_START_STAGE1_SAWING;
    private        byte               RPC_CLIENT_SET_START_STAGE2_SAWING;
    private        byte               RPC_CLIENT_ON_PLANKS_DROPPED_OFF;
    private        byte               RPC_CLIENT_TREE_ONTO_MACHINE;
    private        byte               RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING;
    /// <summary>
    /// Raised on the server for each plank behaviour that spawns successfully after a drop-off.
    /// </summary>
    public         Action<HawkNetworkBehaviour> onPlankSpawned;
    /// <summary>
    /// Raised on the server with the tree's network behaviour just before that tree is destroyed.
    /// </summary>
    public         Action<HawkNetworkBehaviour> onTreePlaced;
    [Header("Settings")]
    [SerializeField]
    private        ColliderTriggerEvent treePlacementTrigger;
    [SerializeField]
    private        Animator             mainAnimator;
    [SerializeField]
    private        Animator             sawAnimator;
    [SerializeField]
    private        GameObject           treeObject;
    [SerializeField]
    private        GameObject           logObject;
    [SerializeField]
    private        GameObject           plankObject;
    [SerializeField]
    private        MeshRenderer         meterRenderer;
    [SerializeField]
    private        GameObject           planksDynamicPrefab;
    [SerializeField]
    private        Transform            planksSpawnPointTransform;
    [SerializeField]
    private        Transform            planksSecondSpawnPointTransform;
    [SerializeField]
    private        BaseParticle[]       stage1SawingParticles;
    [SerializeField]
    private        BaseParticle[]       stage2SawingParticles;
    [SerializeField]
    private        Transform            stage1SawTransform;
    [SerializeField]
    private        Transform            stage2SawTransform;
    [SerializeField]
    private        Transform            slide1Transform;
    [SerializeField]
    private        Transform            slide2Transform;

    [Header("Sounds")]
    [SerializeField]
    [EventRef]
    private string treeOnToMachineSound = "event:/Objects/WoodcutterJob/Objects_TreeOntoMachine";
    [SerializeField]
    [EventRef]
    private string sawIdleSound         = "event:/Objects/WoodcutterJob/Objects_Saw_Idle";
    [SerializeField]
    [EventRef]
    private string plankSawSound        = "event:/Objects/WoodcutterJob/Objects_PlankSaw";
    [SerializeField]
    [EventRef]
    private string branchSawSound       = "event:/Objects/WoodcutterJob/Objects_BranchSaw";
    [SerializeField]
    [EventRef]
    private string slideMovingSound     = "event:/Objects/WoodcutterJob/Objects_Saw_TreeMoving";
    [SerializeField]
    [EventRef]
    private string buzzerSound          = "event:/Objects/WoodcutterJob/Objects_Saw_Buzzer";

    /// <summary>
    /// Both stage flags start true, meaning idle. A stage clears its flag when it starts and sets
    /// it again through OnStage1Complete or OnStage2Complete; a new tree is accepted only while
    /// stage 1 is idle.
    /// </summary>
    private bool           bStage1Complete = true;
    private bool           bStage2Complete = true;
    private bool           bOn;
    /// <summary>
    /// Set when a turn-off request arrives while a stage is still busy; the stage-complete
    /// callbacks retry SetOn(false) while it stays set.
    /// </summary>
    private bool           bPendingTurnOff;
    /// <summary>
    /// Meter material, fetched on the first stage 2 run and reused on later runs.
    /// </summary>
    private Material       progressMaterialInstance;
    private Coroutine      stage1SawingCoroutine;
    private Coroutine      stage2SawingCoroutine;
    private EventInstance  stage1SawInstance;
    private EventInstance  stage2SawInstance;
    private EventInstance  slide1MovingInstance;
    private EventInstance  slide2MovingInstance;
    /// <summary>
    /// One cached wait object shared by every RefreshTrigger run.
    /// </summary>
    private WaitForSeconds refreshDelay = new WaitForSeconds(0.1f);

    protected override void Awake()
    {
        base.Awake();

        // Trigger enter events only act on the server; the handler checks this itself.
        if (treePlacementTrigger)
        {
            treePlacementTrigger.onTriggerEnter.AddListener(OnTreePlacementTriggerEnter);
        }

        // The tree, log and plank props start hidden, and the meter starts flattened to zero
        // height until sawing drives it.
        SetLogObjectActive_Internal(false);
        SetTreeObjectActive_Internal(false);
        SetPlanksActive_Internal(false);

        if (meterRenderer)
        {
            meterRenderer.transform.localScale = new Vector3(1, 0, 1);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Each looping sound instance is stopped at once and released so it does not outlive the
        // machine; instances never created fail isValid and are skipped.
        if (stage1SawInstance.isValid())
        {
            stage1SawInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            stage1SawInstance.release();
        }

        if (stage2SawInstance.isValid())
        {
            stage2SawInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            stage2SawInstance.release();
        }

        if (slide1MovingInstance.isValid())
        {
            slide1MovingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            slide1MovingInstance.release();
        }

        if (slide2MovingInstance.isValid())
        {
            slide2MovingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            slide2MovingInstance.release();
        }
    }

    /// <summary>
    /// Registers all ten client RPC handlers and keeps the byte ids that the send calls use.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MACHINE_ON                 = networkObject.RegisterRPC(ClientSetMachineOn);
        RPC_CLIENT_START_STAGE1_PROCESS           = networkObject.RegisterRPC(ClientStartStage1Process);
        RPC_CLIENT_SET_TREE_OBJECT_ACTIVE         = networkObject.RegisterRPC(ClientSetTreeObjectActive);
        RPC_CLIENT_SET_LOG_OBJECT_ACTIVE          = networkObject.RegisterRPC(ClientSetLogObjectActive);
        RPC_CLIENT_SET_PLANKS_OBJECT_ACTIVE       = networkObject.RegisterRPC(ClientSetPlanksObjectActive);
        RPC_CLIENT_SET_START_STAGE1_SAWING        = networkObject.RegisterRPC(ClientSetStartStage1Sawing);
        RPC_CLIENT_SET_START_STAGE2_SAWING        = networkObject.RegisterRPC(ClientSetStartStage2Sawing);
        RPC_CLIENT_ON_PLANKS_DROPPED_OFF          = networkObject.RegisterRPC(ClientOnPlanksDroppedOff);
        RPC_CLIENT_TREE_ONTO_MACHINE              = networkObject.RegisterRPC(ClientTreeOnToMachine);
        RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING = networkObject.RegisterRPC(ClientSetSlideMovingSoundPlaying);
    }


    protected override void NetworkStart(HawkNetworkObject networkObject)
    {  
        base.NetworkStart(networkObject);

        // Disable animator if we aren't host, this is so slides don't move when plank bumps against fence
        if (mainAnimator)
        {
            mainAnimator.enabled = networkObject.IsServer();
        }
    }

    /// <summary>
    /// The four slide sound events send slide index 0 or 1 and a start or stop flag. The receiver
    /// set is All, so the host runs the handler and plays the sound too.
    /// </summary>
    public void AnimationEvent_Slide1StartMoveSound()
    {
        // Tell clients to start play this sound
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING, RPCRecievers.All, (byte)0, true);
        }
    }

    public void AnimationEvent_Slide1StopMoveSound()
    {
        // Tell clients to stop play this sound
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING, RPCRecievers.All, (byte)0, false);
        }
    }

    public void AnimationEvent_Slide2StartMoveSound()
    {
        // Tell clients to start play this sound
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING, RPCRecievers.All, (byte)1, true);
        }
    }

    public void AnimationEvent_Slide2StopMoveSound()
    {
        // Tell clients to stop play this sound
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SLIDE_MOVING_SOUND_PLAYING, RPCRecievers.All, (byte)1, false);
        }
    }

    /// <summary>
    /// These animation-event wrappers go through the public setters. Those setters do nothing off
    /// the server, which is fine because the animator only runs on the server.
    /// </summary>
    public void AnimationEvent_SetTreeActive()
    {
        SetTreeObjectActive(true);
    }

    public void AnimationEvent_SetTreeInactive()
    {
        SetTreeObjectActive(false);
    }

    public void AnimationEvent_SetLogActive()
    {
        SetLogObjectActive(true);
    }

    public void AnimationEvent_SetLogInactive()
    {
        SetLogObjectActive(false);
    }

    public void AnimationEvent_SetPlanksActive()
    {
        SetPlanksActive(true);
    }

    public void AnimationEvent_SetPlanksInactive()
    {
        SetPlanksActive(false);
    }

    public void AnimationEvent_PlanksDroppedOff()
    {
        OnPlanksDroppedOff();
    }

    /// <summary>
    /// Sets the ready-to-end trigger once the log has passed from the first saw to the second, so
    /// the main animator can leave its stage 1 state.
    /// </summary>
    public void AnimationEvent_LogSuccessfullyTransferedFromStage1ToStage2()
    {
        if (mainAnimator)
        {
            mainAnimator.SetTrigger(Animator_Stage1Trigger_ReadyToEnd);
        }
    }

    public void AnimationEvent_Stage1SawingStarted()
    {
        Start_Stage1Sawing();
    }

    public void AnimationEvent_Stage2SawingStarted()
    {
        Start_Stage2Sawing();
    }

    /// <summary>
    /// The server reads one timestep and uses it both for its own run and in the message to the
    /// other peers. Every peer then measures progress from the same start.
    /// </summary>
    private void Start_Stage1Sawing()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        ulong startTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();

        networkObject.SendRPC(RPC_CLIENT_SET_START_STAGE1_SAWING, RPCRecievers.Others, startTimestep);
        Start_Stage1Sawing_Internal(startTimestep);
    }

    /// <summary>
    /// Any earlier stage 1 timer is stopped first, so a repeated start restarts the countdown
    /// rather than running two coroutines that would both fire completion.
    /// </summary>
    private void Start_Stage1Sawing_Internal(ulong startTimeStep)
    {
        if (stage1SawingCoroutine != null) StopCoroutine(stage1SawingCoroutine);
        
        if (stage1SawTransform)
        {
            RuntimeManager.PlayOneShot(branchSawSound, stage1SawTransform.position);
        }

        stage1SawingCoroutine = StartCoroutine(Start_Stage1Sawing_Coroutine(startTimeStep));

        // Missing particle slots in the array are skipped, not treated as errors.
        if (stage1SawingParticles != null)
        {
            for (var i = 0; i < stage1SawingParticles.Length; i++)
            {
                var particle = stage1SawingParticles[i];

                if (particle)
                {
                    particle.Play();
                }
            }
        }
    }

    private void Start_Stage2Sawing()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        ulong startTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();

        networkObject.SendRPC(RPC_CLIENT_SET_START_STAGE2_SAWING, RPCRecievers.Others, startTimestep);
        Start_Stage2Sawing_Internal(startTimestep);
    }

    /// <summary>
    /// Mirrors the stage 1 start for the second saw, with the plank saw sound and the stage 2
    /// particles and timer.
    /// </summary>
    private void Start_Stage2Sawing_Internal(ulong startTimeStep)
    {
        if (stage2SawingCoroutine != null) StopCoroutine(stage2SawingCoroutine);

        if (stage2SawTransform)
        {
            RuntimeManager.PlayOneShot(plankSawSound, stage2SawTransform.position);
        }

        stage2SawingCoroutine = StartCoroutine(Start_Stage2Sawing_Coroutine(startTimeStep));

        if (stage2SawingParticles != null)
        {
            for (var i = 0; i < stage2SawingParticles.Length; i++)
            {
                var particle = stage2SawingParticles[i];

                if (particle)
                {
                    particle.Play();
                }
            }
        }
    }

    /// <summary>
    /// Drives the progress meter while stage 2 runs. Each frame it sets the shader _Progress value
    /// and the meter's Y scale to the fraction of STAGE2_SAWING_TIME that has passed.
    /// </summary>
    private IEnumerator Start_Stage2Sawing_Coroutine(ulong startTimeStep)
    {
        if (!meterRenderer)
        {
            yield break;
        }

        // The material is cached on first use so later runs write to the same material.
        if (progressMaterialInstance == null)
        {
            progressMaterialInstance = meterRenderer.material; 
        }

        float value = 0f;
        
        while (value < 1f)
        {
            // Yields before the first sample, so even a start in the past advances at least one
            // frame before completion runs.
            yield return null;

            ulong currentTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();
            // Example: a gap of 2000 between the current and start timesteps gives 2000 / 1000 / 4
            // = 0.5, half the meter. The last frame can overshoot a little, for example to 1.01,
            // before the loop exits.
            value = (float)(currentTimestep - startTimeStep) / 1000f / STAGE2_SAWING_TIME;
            
            progressMaterialInstance.SetFloat(Shader_Progress, value);
            meterRenderer.transform.localScale = new Vector3(1, value, 1);
        }

        OnStage2SawingComplete();
    }

    /// <summary>
    /// Same timing loop as stage 2 over STAGE1_SAWING_TIME, with no meter. A gap of 2000 already
    /// reaches 1 here.
    /// </summary>
    private IEnumerator Start_Stage1Sawing_Coroutine(ulong startTimeStep)
    {
        float value = 0f;
        while (value < 1f)
        {
            yield return null;
            ulong currentTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();
            value = (float)(currentTimestep - startTimeStep) / 1000f / STAGE1_SAWING_TIME;
        }
        
        OnStage1SawingComplete();
    }

    /// <summary>
    /// Runs on the server from an animation event. It tells other peers to reset their meters,
    /// spawns the planks, and then resets its own meter.
    /// </summary>
    private void OnPlanksDroppedOff()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_ON_PLANKS_DROPPED_OFF, RPCRecievers.Others);

        // Planks are only produced while the machine is on and no turn-off is pending. The meter
        // reset below still runs either way.
        if (!bPendingTurnOff && bOn)
        {
            for (int i = 0; i < PLANKS_PER_TREE; i++)
            {
                // With PLANKS_PER_TREE of 2, i = 0 uses the first spawn point and i = 1 uses the
                // second; spawning is skipped for a missing point or prefab.
                Transform spawnPointTransform = i % 2 == 0 ? planksSpawnPointTransform : planksSecondSpawnPointTransform;

                if (spawnPointTransform && planksDynamicPrefab)
                {
                    NetworkPrefab.SpawnNetworkPrefab(planksDynamicPrefab, OnNetworkSpawn, spawnPointTransform.position, spawnPointTransform.rotation, null, true, true, false, true);

                    // Local spawn callback: it forwards each successfully spawned behaviour to
                    // onPlankSpawned and ignores a null result.
                    void OnNetworkSpawn(HawkNetworkBehaviour behaviour)
                    {
                        if (behaviour)
                        {
                            onPlankSpawned?.Invoke(behaviour);
                        }
                    }
                }
            }
        }

        OnPlanksDroppedOff_Internal();
    }

    /// <summary>
    /// Flattens the meter back to zero height so the next stage 2 run grows it from empty.
    /// </summary>
    private void OnPlanksDroppedOff_Internal()
    {
        if (meterRenderer)
        {
            meterRenderer.transform.localScale = new Vector3(1, 0, 1);
        }
    }

    /// <summary>
    /// Runs on every peer when its stage 2 timer ends. It fires the animator trigger and stops the
    /// stage 2 particles; the animator trigger only affects the server, where the animator is
    /// enabled.
    /// </summary>
    private void OnStage2SawingComplete()
    {
        if (mainAnimator)
        {
            mainAnimator.SetTrigger(Animator_Stage2SawingCompleteTrigger);
        }

        if (stage2SawingParticles != null)
        {
            for (var i = 0; i < stage2SawingParticles.Length; i++)
            {
                var particle = stage2SawingParticles[i];

                if (particle)
                {
                    particle.Stop();
                }
            }
        }
    }

    /// <summary>
    /// Runs on every peer when stage 1 sawing ends, but only the server goes on to queue stage 2.
    /// </summary>
    private void OnStage1SawingComplete()
    {
        if (mainAnimator)
        {
            mainAnimator.SetTrigger(Animator_Stage1SawingCompleteTrigger);
        }

        if (stage1SawingParticles != null)
        {
            for (var i = 0; i < stage1SawingParticles.Length; i++)
            {
                var particle = stage1SawingParticles[i];

                if (particle)
                {
                    particle.Stop();
                }
            }
        }

        if (networkObject != null && networkObject.IsServer())
        {
            OnSawingTreeDone();
        }
    }

    /// <summary>
    /// Turns the placement trigger off for 0.1 seconds and back on. A tree already inside it, which
    /// was refused while stage 1 was busy, can then raise a fresh enter event.
    /// </summary>
    private IEnumerator RefreshTrigger()
    {
        if (treePlacementTrigger)
        {
            treePlacementTrigger.gameObject.SetActive(false);
        }

        yield return refreshDelay;

        if (treePlacementTrigger)
        {
            treePlacementTrigger.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Marks stage 1 idle, reopens the trigger for the next tree, and carries out a turn-off that
    /// was deferred while a stage was busy.
    /// </summary>
    public void OnStage1Complete()
    {
        this.bStage1Complete = true;
        StartCoroutine(RefreshTrigger());

        if (bPendingTurnOff)
        {
            SetOn(false);
        }
    }

    /// <summary>
    /// Stage 2 can still be busy with the previous tree, so the start is queued in a coroutine that
    /// waits until bStage2Complete is true. Only then does it trigger stage 2.
    /// </summary>
    private void OnSawingTreeDone()
    {
        StartCoroutine(DoTree());

        IEnumerator DoTree()
        {
            yield return new WaitUntil(() => this.bStage2Complete);
            StartTreeStage2();
        }
    }

    /// <summary>
    /// Marks stage 2 idle, which releases any waiting DoTree coroutine, and retries a deferred
    /// turn-off.
    /// </summary>
    public void OnStage2Complete()
    {
        this.bStage2Complete = true;
        if (bPendingTurnOff)
        {
            SetOn(false);
        }
    }

    /// <summary>
    /// Accepts a tree only on the server, while stage 1 is idle and the machine is on with no
    /// turn-off pending. The collider or one of its parents must carry LumberTreeCut, plus a live,
    /// active network behaviour on that object.
    /// </summary>
    private void OnTreePlacementTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        if (!bStage1Complete) return;

        if (!bOn || bPendingTurnOff)
        {
            return;
        }

        var treeCutComponent = collider.GetComponentElseParent<LumberTreeCut>();

        if (treeCutComponent)
        {
            var hawkNetwork = treeCutComponent.GetComponent<HawkNetworkBehaviour>();

            if (hawkNetwork)
            {
                if (hawkNetwork.networkObject != null && hawkNetwork.gameObject.activeInHierarchy)
                {
                    // Listeners are told before the tree is destroyed, so they still get a live
                    // behaviour.
                    onTreePlaced?.Invoke(hawkNetwork);
                    hawkNetwork.networkObject.Destroy();
                    // Deactivating at once makes the tree's other colliders fail the
                    // activeInHierarchy check if they enter the trigger in the same frame, so one
                    // tree cannot start stage 1 twice.
                    hawkNetwork.gameObject.SetActive(false);
                    StartTreeStage1();

                    // Sent to All, so the host also plays the tree-onto-machine sound through the
                    // same handler.
                    networkObject.SendRPC(RPC_CLIENT_TREE_ONTO_MACHINE, RPCRecievers.All);
                }
            }
        }
    }

    /// <summary>
    /// Clears the stage 1 idle flag and starts the stage 1 animation. On the server it also tells
    /// clients to do the same, so their bStage1Complete matches. A second call while stage 1 is
    /// busy returns early.
    /// </summary>
    private void StartTreeStage1()
    {
        if (this.networkObject == null || !bStage1Complete)
        {
            return;
        }
        
        this.bStage1Complete = false;

        if (mainAnimator)
        {
            mainAnimator.SetTrigger(Animator_Stage1Trigger);
        }

        if (this.networkObject.IsServer())
        {
            this.networkObject.SendRPC(RPC_CLIENT_START_STAGE1_PROCESS, RPCRecievers.Others);
        }
    }

    /// <summary>
    /// Has no server check; on the server it is only reached through DoTree after stage 1 sawing
    /// ends.
    /// </summary>
    private void StartTreeStage2()
    {
        if (!bStage2Complete)
        {
            return;
        }

        this.bStage2Complete = false;
        
        if (mainAnimator)
        {
            mainAnimator.SetTrigger(Animator_Stage2Trigger);
        }
    }

    /// <summary>
    /// Each client handler below returns on the server, which has already applied the change
    /// locally before sending.
    /// </summary>
    private void ClientOnPlanksDroppedOff(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        OnPlanksDroppedOff_Internal();
    }

    private void ClientSetStartStage1Sawing(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        // The payload is the server's start timestep, so this client's timer runs from the
        // server's moment, not from when the message arrived.
        Start_Stage1Sawing_Internal(reader.ReadUInt64());
    }

    private void ClientSetStartStage2Sawing(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        Start_Stage2Sawing_Internal(reader.ReadUInt64());
    }

    private void ClientStartStage1Process(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        StartTreeStage1();
    }

    private void ClientSetMachineOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        
        // Reads the on/off flag and applies it directly, without the deferral logic, which the
        // server has already resolved.
        bool on = reader.ReadBoolean();
        SetOn_Internal(on);
    }

    private void ClientSetPlanksObjectActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetPlanksActive_Internal(reader.ReadBoolean());
    }

    private void ClientSetLogObjectActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetLogObjectActive_Internal(reader.ReadBoolean());
    }

    private void ClientSetTreeObjectActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetTreeObjectActive_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Has no server check because the RPC is sent to All and the host needs the sound as well.
    /// </summary>
    private void ClientTreeOnToMachine(HawkNetReader reader, HawkRPCInfo info)
    {
        if (this.treePlacementTrigger)
        {
            RuntimeManager.PlayOneShot(treeOnToMachineSound, this.treePlacementTrigger.transform.position);
        }
    }

    /// <summary>
    /// The payload is a slide index followed by a moving flag. Index 0 is slide 1 and any other
    /// value is slide 2.
    /// </summary>
    private void ClientSetSlideMovingSoundPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        byte slideIndex = reader.ReadByte();
        bool bIsMoving  = reader.ReadBoolean();

        if (slideIndex == 0)
        {
            if (bIsMoving)
            {
                // A new looping instance is created only when none is valid, so repeated start
                // events do not stack sounds. The instance is attached to the slide transform so
                // it follows the moving part.
                if (!slide1MovingInstance.isValid())
                {
                    slide1MovingInstance = RuntimeManager.CreateInstance(slideMovingSound);
                    RuntimeManager.AttachInstanceToGameObject(slide1MovingInstance, slide1Transform);
                    slide1MovingInstance.start();
                }
            }
            else
            {
                if (slide1MovingInstance.isValid())
                {
                    // The loop fades out, is released, and has its handle cleared. The next start
                    // then finds it invalid and creates a fresh one.
                    slide1MovingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    slide1MovingInstance.release();
                    slide1MovingInstance.clearHandle();
                }
            }
        }
        else
        {
            if (bIsMoving)
            {
                if (!slide2MovingInstance.isValid())
                {
                    slide2MovingInstance = RuntimeManager.CreateInstance(slideMovingSound);
                    RuntimeManager.AttachInstanceToGameObject(slide2MovingInstance, slide2Transform);
                    slide2MovingInstance.start();
                }
            }
            else
            {
                if (slide2MovingInstance.isValid())
                {
                    slide2MovingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    slide2MovingInstance.release();
                    slide2MovingInstance.clearHandle();
                }
            }
        }
    }

    /// <summary>
    /// Server-only. The change is applied locally and then sent to the other peers; the prop
    /// visibility and on/off setters use the buffered receiver set, unlike the sawing and drop-off
    /// messages.
    /// </summary>
    public void SetTreeObjectActive(bool bActive)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetTreeObjectActive_Internal(bActive);

        networkObject.SendRPC(RPC_CLIENT_SET_TREE_OBJECT_ACTIVE, true, RPCRecievers.OthersBuffered, bActive);
    }

    private void SetTreeObjectActive_Internal(bool bActive)
    {
        if (treeObject)
        {
            treeObject.SetActive(bActive);
        }
    }

    public void SetLogObjectActive(bool bActive)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetLogObjectActive_Internal(bActive);

        networkObject.SendRPC(RPC_CLIENT_SET_LOG_OBJECT_ACTIVE, true, RPCRecievers.OthersBuffered, bActive);
    }

    private void SetLogObjectActive_Internal(bool bActive)
    {
        if (logObject)
        {
            logObject.SetActive(bActive);
        }
    }

    /// <summary>
    /// Toggles the plank prop shown on the machine, separate from the dynamic plank prefabs spawned
    /// at drop-off.
    /// </summary>
    public void SetPlanksActive(bool bActive)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetPlanksActive_Internal(bActive);

        networkObject.SendRPC(RPC_CLIENT_SET_PLANKS_OBJECT_ACTIVE, true, RPCRecievers.OthersBuffered, bActive);
    }

    private void SetPlanksActive_Internal(bool bActive)
    {
        if (plankObject)
        {
            plankObject.SetActive(bActive);
        }
    }

    /// <summary>
    /// Server entry point for power. A turn-off while either stage is busy only sets
    /// bPendingTurnOff and returns; OnStage1Complete or OnStage2Complete later calls this again.
    /// Turning on clears any pending turn-off.
    /// </summary>
    public void SetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        //Tell the saw to turn off once all the logs have been cut into planks
        if (!bOn)
        {
            if (!bStage1Complete || !bStage2Complete)
            {
                bPendingTurnOff = true;
                return;
            }
        }
        else
        {
            bPendingTurnOff = false;
        }

        SetOn_Internal(bOn);
        networkObject.SendRPC(RPC_CLIENT_SET_MACHINE_ON, true, RPCRecievers.OthersBuffered, bOn);
    }

    /// <summary>
    /// Applies power state on any peer: sets bOn, drives the saw animator's bOn bool, and manages
    /// the sounds. Turning on plays the buzzer once and starts an idle loop per saw if none is
    /// running. Turning off fades the loops out and clears their handles, so a later turn-on
    /// recreates them.
    /// </summary>
    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        if (sawAnimator)
        {
            sawAnimator.SetBool("bOn", bOn);
        }

        if (bOn)
        {
            if (stage1SawTransform)
            {
                RuntimeManager.PlayOneShot(buzzerSound, stage1SawTransform.position);
            }

            if (!stage1SawInstance.isValid() && stage1SawTransform)
            {
                stage1SawInstance = RuntimeManager.CreateInstance(sawIdleSound);
                // The idle loops get a fixed 3D position at the saw rather than being attached,
                // since the saws are positioned at their transforms when the machine turns on.
                stage1SawInstance.set3DAttributes(RuntimeUtils.To3DAttributes(stage1SawTransform.position));
                stage1SawInstance.start();
            }

            if (!stage2SawInstance.isValid() && stage2SawTransform)
            {
                stage2SawInstance = RuntimeManager.CreateInstance(sawIdleSound);
                stage2SawInstance.set3DAttributes(RuntimeUtils.To3DAttributes(stage2SawTransform.position));
                stage2SawInstance.start();
            }
        }
        else
        {
            if (stage1SawInstance.isValid())
            {
                stage1SawInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                stage1SawInstance.release();
                stage1SawInstance.clearHandle();
            }

            if (stage2SawInstance.isValid())
            {
                stage2SawInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                stage2SawInstance.release();
                stage2SawInstance.clearHandle();
            }
        }
    }
}
