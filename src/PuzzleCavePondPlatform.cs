/*
 * Raises a cave platform once, with the server in charge. Set or Toggle from any source calls
 * Raise, which acts only on the server and only the first time: it fires the animator trigger and
 * sends every client an RPC to play a cutscene. The server's animation events then send RPCs for
 * the raise sound and particles and for the end of the rise. Each client's cutscene coroutine
 * holds the nearby players until that end signal arrives or a timeout passes.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PuzzleCavePondPlatform : HawkNetworkBehaviour, IWobblySetBool
{
    [SerializeField]
    [EventRef]
    private string raiseSound = "event:/Objects/Caves/Objects_Cave_HoleInWater_WoodBridge_Move";

    [SerializeField]
    private PlayerControllersRadius controllersRadius;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField]
    private BaseParticleInstance[] raiseParticleInstances;

    /// <summary>
    /// One-shot latch; it is never reset, so later Set or Toggle calls do nothing.
    /// </summary>
    private bool bRaise;

    private Coroutine cutsceneCoroutine;

    /// <summary>
    /// Set by the finished-rising RPC; the cutscene coroutine polls it to end early.
    /// </summary>
    private bool bFinishedRising;

    byte RPC_CLIENT_PLAY_CUTSCENE;
    byte RPC_CLIENT_PLAY_RAISE_SOUND;
    byte RPC_CLIENT_FINISHED_RISING;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_CUTSCENE = networkObject.RegisterRPC(ClientPlayCutscene);
        RPC_CLIENT_PLAY_RAISE_SOUND = networkObject.RegisterRPC(ClientPlayRaiseSound);
        RPC_CLIENT_FINISHED_RISING = networkObject.RegisterRPC(ClientFinishedRising);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (animator)
        {
            // Only the server runs the animator, so animation events start there; each event
            // handler also checks IsServer.
            animator.enabled = networkObject.IsServer();
        }
    }

    private void Raise()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bRaise)
        {
            return;
        }

        bRaise = true;

        if (animator)
        {
            animator.SetTrigger("tRaise");
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_CUTSCENE, RPCRecievers.ToAllClients);
    }

    public void AnimationEvent_FinishedRising()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_FINISHED_RISING, true, RPCRecievers.ToAllClientsNetworkObjects);
    }

    public void AnimationEvent_PlaySound()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_RAISE_SOUND, RPCRecievers.ToAllClients);
    }

    // IWobblySetBool
    public void Set(bool bValue)
    {
        // The bool is ignored, so Set(false) also raises the platform.
        Raise();
    }

    public void Toggle()
    {
        Raise();
    }

    // Client
    private IEnumerator Cutscene(List<PlayerController> controllers)
    {
        // Cutscene timeline: 0.75 s delay, then optional camera focus, then a wait for the rise
        // (at most 10 s), then 1 s more. For example, if the rise signal comes 3 s after focus,
        // the players are released about 4 s after focus. If the signal came earlier, the wait
        // ends at once.
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers);

        yield return new WaitForSeconds(.75f);

        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers);
        }

        float startTime = Time.time;
        yield return new WaitUntil(() => bFinishedRising || Time.time - startTime >= 10.0f);

        yield return new WaitForSeconds(1.0f);

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        // Clearing the handle lets a later cutscene RPC start again.
        cutsceneCoroutine = null;
    }

    private void ClientPlayCutscene(HawkNetReader reader, HawkRPCInfo info)
    {
        // Skips the RPC if a cutscene is still running or no radius is set, so cutscenes never
        // overlap.
        if (controllersRadius && cutsceneCoroutine == null)
        {
            List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true);
            cutsceneCoroutine = StartCoroutine(Cutscene(controllers));
        }
    }

    private void ClientPlayRaiseSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(raiseSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, raiseSound, transform.position);
        }

        if(raiseParticleInstances != null)
        {
            for(int i = 0; i < raiseParticleInstances.Length; ++i)
            {
                raiseParticleInstances[i].PopPlayPush(soundRoom.soundRoom);
            }
        }
    }

    private void ClientFinishedRising(HawkNetReader reader, HawkRPCInfo info)
    {
        bFinishedRising = true;
    }
};
