/*
 * Drives a large lab shrink machine whose server-side calls reach clients through four RPCs:
 * shrinker renderers, spark particles, inside particles and the animator flag. Other code uses the
 * public methods in steps. These steps are opening and closing the doors, reading who is inside
 * through the trigger components, and teleporting players or objects to the shrinker point. They
 * also include starting the shrinker scale coroutine, polling HasFinishedShrinking, and forwarding
 * ShrinkPlayers to the LabShrinkMachine given by Assign.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class LabLargeShrinkMachine : HawkNetworkBehaviour
{
    #region Member Declared

    /// <summary>
    /// Seconds taken by the scale lerp in ShinkMachineShrinker, counted after its fixed 2-second
    /// wait.
    /// </summary>
    private const float ShrinkTime = 3.0f;

    // Rpcs
    private byte RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE;
    private byte RPC_CLIENT_PLAY_SPARKS_PARTICLE;
    private byte RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING;
    private byte RPC_CLIENT_SET_ANIMATION_PLAYING;

    [SerializeField] private Transform shrinkMachineShrinker;
    [SerializeField] private GameObject[] shrinkMachineShrinkerRenderers;
    [SerializeField] private AutomaticDoubleDoor doors;

    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField] private BaseParticle sparksParticle;
    [SerializeField] private BaseParticle insideParticle;

    [SerializeField] private NetworkBehaviourTrigger networkBehaviourTrigger;
    [SerializeField] private NetworkBehaviourTrigger vehicleTrigger;

    /// <summary>
    /// Set only through Assign; until then ShrinkPlayers does nothing.
    /// </summary>
    private LabShrinkMachine shrinkMachine;

    /// <summary>
    /// Non-null while the scale coroutine runs. SetShrinkerShrink reads it to refuse a second
    /// start, and HasFinishedShrinking reads it to report completion.
    /// </summary>
    private Coroutine shinkMachineShrinkerCoroutine;
    private Vector3 shrinkMachineShrinkerSmall;

    #endregion

    protected override void Awake()
    {
        base.Awake();

        if(shrinkMachineShrinker)
        {
            // The scale at load is kept as the start of every lerp, so each run begins from the
            // same size.
            shrinkMachineShrinkerSmall = shrinkMachineShrinker.localScale;
        }
    }

    #region Network

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE = networkObject.RegisterRPC(ClientSetShrinkMachineActive);
        RPC_CLIENT_PLAY_SPARKS_PARTICLE = networkObject.RegisterRPC(ClientPlaySparksParticle);
        RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING = networkObject.RegisterRPC(ClientSetInsideParticlePlaying);
        RPC_CLIENT_SET_ANIMATION_PLAYING = networkObject.RegisterRPC(ClientSetAnimationPlaying);
    }

    /// <summary>
    /// Places the player at the shrinker position plus the offset; does nothing if either the
    /// player or the shrinker is missing.
    /// </summary>
    public void TeleportPlayerHere(PlayerCharacter playerCharacter, Vector3 offsetPosition)
    {
        if (playerCharacter && shrinkMachineShrinker)
        {
            playerCharacter.SetPlayerPosition(shrinkMachineShrinker.position + offsetPosition);
        }
    }

    /// <summary>
    /// Moves the behaviour's transform directly, unlike the player overload, which goes through
    /// SetPlayerPosition.
    /// </summary>
    public void TeleportPlayerHere(HawkNetworkBehaviour networkBehaviour, Vector3 offsetPosition)
    {
        if (networkBehaviour && shrinkMachineShrinker)
        {
            networkBehaviour.transform.position = shrinkMachineShrinker.position + offsetPosition;
        }
    }

    public void ServerPlaySparksParticle()
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_SPARKS_PARTICLE, RPCRecievers.All);
    }

    public void ServerSetInsideParticlePlaying(bool bPlay)
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        networkObject.SendRPC(RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING, RPCRecievers.All, bPlay);
    }

    /// <summary>
    /// Server only; the shrinking itself is done by the assigned LabShrinkMachine.
    /// </summary>
    public void ShrinkPlayers()
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        if (shrinkMachine)
        {
            shrinkMachine.ShrinkPlayers();
        }
    }

    public void Assign(LabShrinkMachine shrinkMachine)
    {
        this.shrinkMachine = shrinkMachine;
    }

    #endregion

    #region Shrinker

    /// <summary>
    /// Server-only coroutine. It shows the shrinker renderers on all peers, resets the shrinker to
    /// its starting scale and waits 2 seconds. It then grows the shrinker to unit scale over
    /// ShrinkTime and hides the renderers again.
    /// </summary>
    private IEnumerator ShinkMachineShrinker()
    {
        if (networkObject == null || networkObject.IsServer() == false) yield break;
        if (!shrinkMachineShrinker) yield break;

        networkObject.SendRPC(RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE, true, RPCRecievers.All, true);

        shrinkMachineShrinker.transform.localScale = shrinkMachineShrinkerSmall;

        yield return new WaitForSeconds(2.0f);

        float time = Time.time;
        float alpha = 0.0f;

        // Example: 1.5 s into the lerp, alpha is 0.5 and the scale is halfway between the start
        // and one. The loop ends on the first frame where alpha passes 1, and Lerp clamps that
        // value, so the final scale is exactly one.
        while (alpha <= 1.0f)
        {
            // Yielding first makes each step use the time of a new frame.
            yield return null;

            alpha = (Time.time - time) / ShrinkTime;

            shrinkMachineShrinker.transform.localScale = Vector3.Lerp(shrinkMachineShrinkerSmall, Vector3.one, alpha);
        }

        networkObject.SendRPC(RPC_CLIENT_SET_SHRINKMACHINE_ACTIVE, true, RPCRecievers.All, false);

        // Clearing the handle is what makes HasFinishedShrinking return true.
        shinkMachineShrinkerCoroutine = null;
    }

    #endregion

    #region RPCs

    private void ClientSetAnimationPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            // Sets the "bOn" bool on this object's Animator, if it has one.
            animator.SetBool("bOn", reader.ReadBoolean());
        }
    }

    private void ClientSetShrinkMachineActive(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bActive = reader.ReadBoolean();

        if (shrinkMachineShrinkerRenderers != null)
        {
            for (int i = 0; i < shrinkMachineShrinkerRenderers.Length; i++)
            {
                // All listed renderer objects are switched on or off together.
                shrinkMachineShrinkerRenderers[i].SetActive(bActive);
            }
        }
    }

    private void ClientSetInsideParticlePlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        if (insideParticle)
        {
            if (reader.ReadBoolean())
            {
                insideParticle.Play();
            }
            else
            {
                insideParticle.Stop();
            }
        }
    }

    private void ClientPlaySparksParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (sparksParticle)
        {
            sparksParticle.Play();
        }
    }

    #endregion

    #region Accessors

    /// <summary>
    /// Server only; the flag reaches all peers through ClientSetAnimationPlaying.
    /// </summary>
    public void SetShrinkAnimationPlaying(bool bPlaying)
    {
        if (networkObject == null || networkObject.IsServer() == false) return;

        networkObject.SendRPC(RPC_CLIENT_SET_ANIMATION_PLAYING, RPCRecievers.All, bPlaying);
    }

    /// <summary>
    /// A call made while the coroutine is running is ignored.
    /// </summary>
    public void SetShrinkerShrink()
    {
        if (shinkMachineShrinkerCoroutine != null) return;

        shinkMachineShrinkerCoroutine = StartCoroutine(ShinkMachineShrinker());
    }

    public bool IsDoorsOpen()
    {
        // With no doors assigned, the machine counts as closed.
        if (!doors) return false;

        return doors.IsOpen();
    }

    public void SetDoorsOpen(bool bOpen)
    {
        if (doors)
        {
            if (bOpen)
            {
                doors.OpenDoors();
            }
            else
            {
                doors.CloseDoors();
            }
        }

    }

    /// <summary>
    /// True before any shrink has started as well as after one ends.
    /// </summary>
    public bool HasFinishedShrinking()
    {
        return (shinkMachineShrinkerCoroutine == null);
    }

    public List<HawkNetworkBehaviour> GetVehicleTriggerBehaviours()
    {
        return vehicleTrigger.GetNetworkBehaviours();
    }

    /// <summary>
    /// Returns null, not an empty list, when no character trigger is assigned, so callers must
    /// check.
    /// </summary>
    public List<PlayerCharacter> GetCharactersInMachine()
    {
        if (characterTrigger)
        {
            return characterTrigger.GetOverlappingPlayers();
        }

        return null;
    }

    /// <summary>
    /// Follows the same null rule as GetCharactersInMachine.
    /// </summary>
    public List<HawkNetworkBehaviour> GetNetworkBehavioursInMachine()
    {
        if (networkBehaviourTrigger)
        {
            return networkBehaviourTrigger.GetNetworkBehaviours();
        }

        return null;
    }

    /// <summary>
    /// False when no doors are assigned.
    /// </summary>
    public bool HasDoorsFinished()
    {
        return doors && doors.HasFinished();
    }

    #endregion
}
