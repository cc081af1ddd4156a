/*
 * Runs a server-side sequence that moves players and networked objects from this small machine to
 * a paired LabLargeShrinkMachine found by GUID, and brings the large machine's occupants back
 * here. ShrinkPlayers starts one coroutine at a time. The coroutine closes the doors, loads or
 * holds the target scene, and waits for the large machine to appear. It then swaps occupants using
 * scaled offsets, locks the cameras and input of moved players, and triggers the shrink. Finally
 * it restores cameras and input and reopens both sets of doors. Trigger events keep
 * charactersInShrinkMachine current on the server, and the effects reach clients through the three
 * RPCs registered in RegisterRPCs.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LabShrinkMachine : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids returned by RegisterRPC and passed to SendRPC, so they only hold valid ids once
    /// RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_PLAY_SPARKS_PARTICLE;
    private byte RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING;
    private byte RPC_CLIENT_SET_ANIMATION_PLAYING;

    [SerializeField]
    private string sceneToLoad;
    [SerializeField]
    private string largeShrinkMachineGUIDStr;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private AutomaticDoubleDoor doors;
    [SerializeField]
    private CameraFocus shrinkCamera;
    [SerializeField]
    private BaseParticle sparksParticle;
    [SerializeField]
    private BaseParticle insideParticle;
    [SerializeField]
    private NetworkBehaviourTrigger networkBehaviourTrigger;

    /// <summary>
    /// Non-null while a sequence runs; ShrinkPlayers ignores calls while it is set, and the
    /// coroutine clears it as its last step.
    /// </summary>
    private Coroutine shrinkPlayersCoroutine;
    /// <summary>
    /// Occupancy list kept on the server by the trigger events; destroyed entries are pruned during
    /// the teleport loop.
    /// </summary>
    private List<PlayerCharacter> charactersInShrinkMachine = new List<PlayerCharacter>();

    protected override void Awake()
    {
        base.Awake();

        // Subscribed in Awake, and only when a trigger is assigned; without one the list stays
        // empty and no small-machine players are moved.
        if (characterTrigger)
        {
            characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
            characterTrigger.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    protected override void Start()
    {
        base.Start();

        // Links the large machine immediately if it is already loaded; if the string does not
        // parse or nothing is found, the coroutine links it later instead.
        if (Guid.TryParse(largeShrinkMachineGUIDStr, out var largeShrinkMachineGUID))
        {
            var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(largeShrinkMachineGUID);
            if (guidComponent)
            {
                if (guidComponent.TryGetComponent(out LabLargeShrinkMachine largeShrinkMachine))
                {
                    largeShrinkMachine.Assign(this);
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SPARKS_PARTICLE = networkObject.RegisterRPC(ClientPlaySparksParticle);
        RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING = networkObject.RegisterRPC(ClientSetInsideParticlePlaying);
        RPC_CLIENT_SET_ANIMATION_PLAYING = networkObject.RegisterRPC(ClientSetAnimationPlaying);
    }

    public void ServerPlaySparksParticle()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_SPARKS_PARTICLE, RPCRecievers.All);
    }

    public void ServerSetInsideParticlePlaying(bool bPlay)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_SET_INSIDE_PARTICLE_PLAYING, RPCRecievers.All, bPlay);
    }

    #region Shrink Machine Small

    public void ShrinkPlayers()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        // Re-entry guard, so a second call during a running sequence does nothing.
        if (shrinkPlayersCoroutine != null) return;

        shrinkPlayersCoroutine = StartCoroutine(ShinkPlayers_Enumerator());
    }

    /// <summary>
    /// Places the player at this machine's position plus the offset; the offset is added in world
    /// space and is not rotated by either machine.
    /// </summary>
    public void TeleportPlayerHere(PlayerCharacter playerCharacter, Vector3 offsetPosition)
    {
        if (playerCharacter)
        {
            playerCharacter.SetPlayerPosition(transform.position + offsetPosition);
        }
    }

    /// <summary>
    /// Overload for networked objects that writes the transform position directly instead of going
    /// through SetPlayerPosition.
    /// </summary>
    public void TeleportPlayerHere(HawkNetworkBehaviour networkBehaviour, Vector3 offsetPosition)
    {
        if (networkBehaviour)
        {
            networkBehaviour.transform.position = transform.position + offsetPosition;
        }
    }
    #endregion

    #region Coroutine

    private IEnumerator ShinkPlayers_Enumerator()
    {
        if (doors)
        {
            doors.CloseDoors();
        }
        // Sends the animation RPC right away, so clients see the machine running while the doors
        // close.
        SetShrinkAnimationPlaying(true);

        // Wait until doors are closed
        yield return new WaitUntil(() => doors && doors.HasFinished());

        // Find scene
        var scene = SceneManager.GetSceneByName(sceneToLoad);
        // An invalid scene means it is not loaded, so WorldManager is asked to load it; otherwise
        // every UnloadSceneWhenNoPlayerAreInIt whose names include this scene is told to Wait.
        if (!scene.IsValid())
        {
            // Load scene
            WorldManager.Instance.LoadSpecialScene(sceneToLoad);
        }
        else
        {
            // Activate scene

            var allUnloadScenes = FindObjectsOfType<UnloadSceneWhenNoPlayerAreInIt>();
            for (int i = 0; i < allUnloadScenes.Length; i++)
            {
                var unloadScene = allUnloadScenes[i];
                if (unloadScene.ContainsSceneName(scene.name))
                {
                    unloadScene.Wait();
                }
            }
        }

        LabLargeShrinkMachine shrinkMachineLarge = null;
        // Unlike TryParse in Start, Guid.Parse throws on a malformed string, so the field must
        // hold a valid GUID for the sequence to get past this point.
        var shrinkMachineLargeGUID = Guid.Parse(largeShrinkMachineGUIDStr);

        // Wait until it's loaded
        yield return new WaitUntil(() =>
        {
            // Polled every frame until the manager returns a component carrying
            // LabLargeShrinkMachine; the match is captured in the local for the rest of the
            // sequence.
            var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(shrinkMachineLargeGUID);
            if (guidComponent)
            {
                var foundLargeMachine = guidComponent.GetComponent<LabLargeShrinkMachine>();
                if (foundLargeMachine)
                {
                    shrinkMachineLarge = foundLargeMachine;
                    return true;
                }
            }

            return false;
        });

        yield return new WaitForSeconds(1f);

        // Large machine has been found
        if (shrinkMachineLarge)
        {
            // Assign
            shrinkMachineLarge.SetShrinkAnimationPlaying(true);
            // Assigned again here because Start only links the large machine if it was already
            // loaded at that time.
            shrinkMachineLarge.Assign(this);

            // Doors

            // Ensure closed to start
            shrinkMachineLarge.SetDoorsOpen(false);

            // Wait until the doors are closed
            yield return new WaitUntil(() => !shrinkMachineLarge || (!shrinkMachineLarge.IsDoorsOpen() && shrinkMachineLarge.HasDoorsFinished()));

            if (shrinkMachineLarge)
            {
                // Every vehicle inside the large machine has its passengers evacuated before its
                // network object is destroyed.
                var allTriggerBehaviours = shrinkMachineLarge.GetVehicleTriggerBehaviours();
                for (int i = 0; i < allTriggerBehaviours.Count; i++)
                {
                    if (allTriggerBehaviours[i] is PlayerVehicle playerVehicle)
                    {
                        // Evacuate 
                        playerVehicle.EvacuateAll();

                        // Destroy
                        if (playerVehicle.networkObject != null)
                        {
                            playerVehicle.networkObject.Destroy();
                        }
                    }
                }

                shrinkMachineLarge.ServerPlaySparksParticle();
                shrinkMachineLarge.ServerSetInsideParticlePlaying(true);
            }

            // FX
            ServerPlaySparksParticle();
            ServerSetInsideParticlePlaying(true);

            // Controllers that have had their cameras transitioned

            List<PlayerController> controllersInLargeAffected = new List<PlayerController>();
            List<PlayerController> controllersInSmallAffected = new List<PlayerController>();

            // Small machine players
            if (shrinkMachineLarge)
            {
                // Reverse iteration, so RemoveAt on a destroyed entry does not shift an unvisited
                // element into the current index.
                for (int i = charactersInShrinkMachine.Count - 1; i >= 0; i--)
                {
                    var playerCharacter = charactersInShrinkMachine[i];
                    if (playerCharacter)
                    {
                        // Set camera
                        var playerController = playerCharacter.GetPlayerController();
                        if (playerController)
                        {
                            // Set camera focus
                            if (shrinkCamera)
                            {
                                playerController.SetOwnerCameraFocus(shrinkCamera, true);
                                controllersInSmallAffected.Add(playerController);
                            }

                            // Prevent movement
                            var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                            if (playerControllerInputManager)
                            {
                                // Passes this as the source; the matching
                                // EnableGameplayInput(this) calls later pass the same object.
                                playerControllerInputManager.DisableGameplayInput(this, true);
                            }
                        }

                        // Teleport

                        // Offset position
                        var offsetPosition = playerCharacter.GetPlayerPosition() - transform.position;

                        shrinkMachineLarge.TeleportPlayerHere(playerCharacter, offsetPosition);
                    }
                    else
                    {
                        charactersInShrinkMachine.RemoveAt(i);
                    }
                }
            }

            // Players
            if (shrinkMachineLarge)
            {
                // Players

                var charactersInMachine = shrinkMachineLarge.GetCharactersInMachine();
                if (charactersInMachine != null)
                {
                    for (int i = charactersInMachine.Count - 1; i >= 0; i--)
                    {
                        var playerCharacter = charactersInMachine[i];

                        if (playerCharacter)
                        {
                            // Set camera
                            var playerController = playerCharacter.GetPlayerController();
                            if (playerController)
                            {
                                // Set camera focus
                                if (shrinkCamera)
                                {
                                    playerController.SetOwnerCameraFocus(shrinkCamera, true);
                                    controllersInLargeAffected.Add(playerController);
                                }

                                // Prevent movement
                                var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                                if (playerControllerInputManager)
                                {
                                    playerControllerInputManager.DisableGameplayInput(this, true);
                                }
                            }

                            // Teleport

                            // Offset position
                            var offsetPosition = playerCharacter.GetPlayerPosition() - shrinkMachineLarge.transform.position;

                            // Scale it down to account for the larger machine
                            var largeMachineScale = shrinkMachineLarge.transform.localScale;
                            largeMachineScale.x = 1.0f / largeMachineScale.x;
                            largeMachineScale.y = 1.0f / largeMachineScale.y;
                            largeMachineScale.z = 1.0f / largeMachineScale.z;
                            offsetPosition.Scale(largeMachineScale);

                            // Large-machine occupants are placed relative to this small machine,
                            // completing the swap.
                            TeleportPlayerHere(playerCharacter, offsetPosition);
                        }
                        else
                        {
                            charactersInMachine.RemoveAt(i);
                        }
                    }
                }

                // Network behaviours

                var networkBehaviours = networkBehaviourTrigger.GetNetworkBehaviours();
                if (networkBehaviours != null)
                {
                    for (int i = networkBehaviours.Count - 1; i >= 0; i--)
                    {
                        var networkBehaviour = networkBehaviours[i];

                        if (networkBehaviour)
                        {
                            // Offset position
                            var offsetPosition = networkBehaviour.transform.position - transform.position;

                            // Networked objects from here go to the large machine with their
                            // offset unscaled, the same as the players.
                            shrinkMachineLarge.TeleportPlayerHere(networkBehaviour, offsetPosition);
                        }
                        else
                        {
                            networkBehaviours.RemoveAt(i);
                        }
                    }
                }


                // Large

                var networkBehavioursInMachine = shrinkMachineLarge.GetNetworkBehavioursInMachine();
                if (networkBehavioursInMachine != null)
                {
                    for (int i = networkBehavioursInMachine.Count - 1; i >= 0; i--)
                    {
                        var networkBehaviour = networkBehavioursInMachine[i];
                        if (networkBehaviour)
                        {
                            // Applies the same reciprocal-scale conversion as the player loop,
                            // here for objects coming from the large machine.
                            var offsetPosition = networkBehaviour.transform.position - shrinkMachineLarge.transform.position;

                            var largeMachineScale = shrinkMachineLarge.transform.localScale;
                            largeMachineScale.x = 1.0f / largeMachineScale.x;
                            largeMachineScale.y = 1.0f / largeMachineScale.y;
                            largeMachineScale.z = 1.0f / largeMachineScale.z;
                            offsetPosition.Scale(largeMachineScale);

                            // Scale it down to account for the larger machine
                            TeleportPlayerHere(networkBehaviour, offsetPosition);
                        }
                        else
                        {
                            networkBehavioursInMachine.RemoveAt(i);
                        }
                    }
                }

            }

            // Wait for the final moment
            yield return new WaitForSeconds(2.0f);

            // Shrink the machine
            if (shrinkMachineLarge)
            {
                // Runs after a 2 second hold; small-machine cameras are then released 0.3 seconds
                // later, before the shrink ends.
                shrinkMachineLarge.SetShrinkerShrink();
            }

            // Wait a little bit to allow for the shrinking to start
            yield return new WaitForSeconds(0.3f);

            // Small Camera

            foreach (var playerController in controllersInSmallAffected)
            {
                if (playerController)
                {
                    // Release camera
                    playerController.SetOwnerCameraFocusPlayer();

                    // Allow movement
                    var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                    if (playerControllerInputManager)
                    {
                        playerControllerInputManager.EnableGameplayInput(this);
                    }
                }
            }

            // Wait before we restore the large machine camera

            yield return new WaitUntil(() => !shrinkMachineLarge || shrinkMachineLarge.HasFinishedShrinking());

            // Large Camera

            foreach (var playerController in controllersInLargeAffected)
            {
                if (playerController)
                {
                    // Release camera
                    playerController.SetOwnerCameraFocusPlayer();

                    // Allow movement
                    var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                    if (playerControllerInputManager)
                    {
                        playerControllerInputManager.EnableGameplayInput(this);
                    }
                }
            }
        }    

        // Open large doors
        if (shrinkMachineLarge)
        {
            // The large doors must be fully open before the small doors start opening.
            shrinkMachineLarge.SetDoorsOpen(true);

            // Wait until it's fully open
            yield return new WaitUntil(() => !shrinkMachineLarge || (shrinkMachineLarge.IsDoorsOpen() && shrinkMachineLarge.HasDoorsFinished()));
        }

        // Open small doors
        if (doors)
        {
            doors.OpenDoors();
        }
        // Animations on both machines stop once the small doors begin opening.
        SetShrinkAnimationPlaying(false);
        if (shrinkMachineLarge)
        {
            shrinkMachineLarge.SetShrinkAnimationPlaying(false);
        }

        // Wait until doors are open
        yield return new WaitUntil(() => doors && doors.HasFinished());

        // Disable particles
        if (shrinkMachineLarge)
        {
            shrinkMachineLarge.ServerSetInsideParticlePlaying(false);
        }
        // Particles are switched off only after the small doors finish opening; the field is then
        // cleared so ShrinkPlayers can start a new run.
        ServerSetInsideParticlePlaying(false);

        shrinkPlayersCoroutine = null;
    }

    private void SetShrinkAnimationPlaying(bool bPlaying)
    {
        // Server-only; the flag reaches every client, including the host, through
        // ClientSetAnimationPlaying.
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_SET_ANIMATION_PLAYING, RPCRecievers.All, bPlaying);
    }

    #endregion

    #region Character Trigger
    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        // Remove takes out only the first matching entry, and Add does not check for duplicates.
        charactersInShrinkMachine.Remove(playerCharacter);
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        charactersInShrinkMachine.Add(playerCharacter);
    }
    #endregion

    #region RPC
    private void ClientSetAnimationPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        // Looks up the animator on every call; without one, the bool payload is left unread.
        var animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bOn", reader.ReadBoolean());
        }
    }

    private void ClientSetInsideParticlePlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        if (insideParticle)
        {
            // Reads the payload only when insideParticle is assigned, then plays or stops it
            // accordingly.
            var play = reader.ReadBoolean();
            if (play)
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
}
