/*
 * Networked root of a player's character: it caches sibling and child components, links to the
 * owning PlayerController and holds server-driven state for death, emotes, sleeping and being in
 * bed. Awake caches components, NetworkStart registers with the GameInstance, and RegisterRPCs
 * stores the byte ids that later SendRPC calls use. The server decides each state change, applies
 * it first and then sends it to clients. The client handlers ignore the message when they run on
 * the server. Events let other components react to controller assignment, death, destruction and
 * sleep changes.
 */
using HawkNetworking;
using ModWobblyLife;
using Rewired;
using System;
using UnityEngine;

[RequireComponent(typeof(CharacterCustomize))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(RagdollController))]
[RequireComponent(typeof(PlayerCharacterMovement))]
[RequireComponent(typeof(PlayerCharacterInput))]
[RequireComponent(typeof(PlayerCharacterSound))]
[RequireComponent(typeof(PlayerNPCDialog))]
public class PlayerCharacter : HawkNetworkBehaviour
{
    public Action<PlayerController> onPlayerControllerAssigned;
    public Action<PlayerCharacter> onPlayerCharacterKilled;
    public Action<PlayerCharacter> onPlayerDestroyed;

    public Action<bool> onPlayerSleepingChanged;
    public Action<bool> onPlayerInBedChanged;

    [SerializeField]
    private BaseParticle sleepingParticle;
    [SerializeField]
    private CharacterNameTag characterNameTag;

    private PlayerController playerController;
    private PlayerCharacterAnimController playerCharacterAnimController;
    private PlayerCharacterMovement playerCharacterMovement;
    private PlayerCharacterInput playerCharacterInput;
    private PlayerCharacterSound playerCharacterSound;
    private PlayerNPCDialog dialog;
    private CharacterCustomize characterCustomize;
    private PlayerRenderTextureCamera playerRenderTextureCamera;
    private RagdollController ragdollController;
    private GameplayCamera gameplayCamera;
    private PlayerBody playerBody;
    private WorldDynamicObject worldDynamicPosition;
    private CameraFocus cameraFocus;
    private ModPlayerCharacter modPlayerCharacter;

    private bool bDead = false;
    private bool bIsSleeping = false;
    private bool bIsInBed = false;
    private bool bIsDestroyed = false;

    private Rewired.Player player;

    /// <summary>
    /// Ids returned by RegisterRPC; they are valid only after RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_DIALOG;
    private byte RPC_SERVER_EMOTE;
    private byte RPC_CLIENT_SET_IS_SLEEPING;
    private byte RPC_CLIENT_SET_IS_IN_BED;

    /// <summary>
    /// ClientSetIsInBed drops bed messages whose timestep is older than this value.
    /// </summary>
    private ulong isInBedTimestep;

    protected override void Awake()
    {
        base.Awake();

        cameraFocus = GetComponentInChildren<CameraFocus>();

        playerCharacterMovement = GetComponent<PlayerCharacterMovement>();
        playerCharacterInput = GetComponent<PlayerCharacterInput>();
        playerCharacterAnimController = GetComponentInChildren<PlayerCharacterAnimController>();
        playerCharacterSound = GetComponent<PlayerCharacterSound>();
        characterCustomize = GetComponent<CharacterCustomize>();
        playerRenderTextureCamera = GetComponentInChildren<PlayerRenderTextureCamera>();
        ragdollController = GetComponent<RagdollController>();
        playerBody = GetComponentInChildren<PlayerBody>();
        worldDynamicPosition = GetComponent<WorldDynamicObject>();
        dialog = GetComponent<PlayerNPCDialog>();

        if (characterNameTag)
        {
            // The name tag asks IsCharacterNameVisible whether to show itself, so its visibility
            // follows the saved player-names option.
            characterNameTag.funcVisibleOverride.AddCallback(IsCharacterNameVisible);
        }
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
        
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (UnitySingleton<GameInstance>.Instance)
        {
            UnitySingleton<GameInstance>.Instance.Assign(this);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_EMOTE = networkObject.RegisterRPC(ServerEmote);
        RPC_CLIENT_DIALOG = networkObject.RegisterRPC(ClientDialog);
        RPC_CLIENT_SET_IS_SLEEPING = networkObject.RegisterRPC(ClientSetIsSleeping);
        RPC_CLIENT_SET_IS_IN_BED = networkObject.RegisterRPC(ClientSetIsInBed);
    }

    /// <summary>
    /// Caches the controller's Rewired player and its camera. If the camera does not exist yet, it
    /// subscribes to the camera-created event and takes the camera then. A local player's own name
    /// tag is hidden for that local player id. onPlayerControllerAssigned is raised last, so
    /// listeners see the input and any existing camera already cached.
    /// </summary>
    public void AssignPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;
        player = playerController.GetPlayerControllerInputManager().GetRewiredPlayer();
        gameplayCamera = playerController.GetGameplayCamera();
        if (gameplayCamera == null)
        {
            playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
        }

        if (playerController.IsLocal() && characterNameTag)
        {
            characterNameTag.SetVisible(false, playerController.GetLocalPlayerid());
        }

        onPlayerControllerAssigned?.Invoke(playerController);
    }

    private void OnGameplayCameraCreated(PlayerController controller, GameplayCamera gameplayCamera) 
    {
        // Unsubscribes itself so that a later camera creation does not overwrite the cached
        // camera.
        controller.onGameplayCameraCreated -= OnGameplayCameraCreated;
        this.gameplayCamera = gameplayCamera; 
    }

    /// <summary>
    /// Runs only on the server, at most once per character, and does nothing until a controller is
    /// assigned. timeInSeconds delays the network destroy, while the ragdoll is locked at once, so
    /// the body stays limp for that delay.
    /// </summary>
    public void Kill(float timeInSeconds = 0)
    {
        if (bDead || !networkObject.IsServer() || playerController == null)
            return;

        bDead = true;

        // This makes them ragdoll and unresponisve
        if (ragdollController)
        {
            ragdollController.Ragdoll();
            ragdollController.LockRagdollState();
        }

        onPlayerCharacterKilled?.Invoke(this);
    
        // When player character is destroyed, assign player to a new player character in lobby.
        if (playerController)
        {
            // Runs when the network object is really destroyed, after any delay. The controller is
            // checked again because it may itself be gone by then.
            networkObject.onDestroy.AddCallback((HawkNetworkObject networkObject)=>
            {
                if (playerController)
                {
                    playerController.OnServerPlayerDied(this);
                }
            });
        }

        // With a delay the body stays in the world, so it is made ungrabbable and every grip on it
        // or by it is released. With zero delay this step is skipped.
        if (timeInSeconds > 0 && playerBody)
        {
            playerBody.SetGrabable(false);
            playerBody.ForceLetGoEverything();
        }

        networkObject.Destroy(timeInSeconds);
    }

    /// <summary>
    /// Owners that are not the server send the emote to the server as a byte, and ServerEmote calls
    /// back into this method there. Only the server plays it: Emote_1 as a wave animation, the
    /// others as dialog text sent to all, and the emote sound for any value.
    /// </summary>
    public void PlayEmote(CharacterEmote emote)
    {
        if (networkObject == null || (!networkObject.IsServer() && !networkObject.IsOwner()))
        {
            return;
        }

        if (networkObject.IsServer())
        {
            switch (emote)
            {
                case CharacterEmote.Emote_1:
                    GetPlayerCharacterAnimController()?.PlayEmote(EmoteBaseType.None, EmoteLeftArmType.Wave, EmoteRightArmType.None);
                    break;
                case CharacterEmote.Emote_2:
                    // The string is rich text that ClientDialog shows on every client as one
                    // interrupting dialog line.
                    string emoteText1 = "<size=350%><sprite name=Emote_Crying>";
                    networkObject.SendRPC(RPC_CLIENT_DIALOG, RPCRecievers.All, emoteText1);
                    break;
                case CharacterEmote.Emote_3:
                    string emoteText2 = "Follow me\n<size=350%><sprite name=Emote_Follow>";
                    networkObject.SendRPC(RPC_CLIENT_DIALOG, RPCRecievers.All, emoteText2);
                    break;
                case CharacterEmote.Emote_4:
                    string emoteText3 = "<size=350%><sprite name=Emote_Heart>";
                    networkObject.SendRPC(RPC_CLIENT_DIALOG, RPCRecievers.All, emoteText3);
                    break;
                case CharacterEmote.Emote_5:
                    string emoteText4 = "Need help!\n<size=350%><sprite name=Emote_Helpme>";
                    networkObject.SendRPC(RPC_CLIENT_DIALOG, RPCRecievers.All, emoteText4);
                    break;
                case CharacterEmote.Emote_6:
                    string emoteText5 = "<size=350%><sprite name=Emote_Happy>";
                    networkObject.SendRPC(RPC_CLIENT_DIALOG, RPCRecievers.All, emoteText5);
                    break;
            }

            if (playerCharacterSound)
            {
                playerCharacterSound.PlayEmote(emote);
            }
        }
        else
        {
            networkObject.SendRPC(RPC_SERVER_EMOTE, RPCRecievers.Server, (byte)emote);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        bIsDestroyed = true;
        // The body object is destroyed explicitly, and any action the controller's interactor has
        // entered is exited.
        if (playerBody)
        {
            Destroy(playerBody.gameObject);
        }

        if (playerController)
        {
            PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
            if (interactor)
            {
                interactor.ForceRequestExit();
            }
        }

        // Unassigns only if the GameInstance singleton still exists during teardown.
        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.Unassign(this);
        }

        onPlayerDestroyed?.Invoke(this);
    }

    public ModPlayerCharacter GetModPlayerCharacter()
    {
        // Added on the first request. The comparison uses Unity's bool conversion, so a destroyed
        // component is also replaced.
        if (modPlayerCharacter == false)
        {
            modPlayerCharacter = this.gameObject.AddComponent<ModPlayerCharacter>();
        }

        return modPlayerCharacter;
    }

    bool IsCharacterNameVisible()
    {
        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        // Names stay visible when no options data is loaded.
        return optionsData == null || optionsData.bShowPlayerNames;
    }

    public void SetPlayerName(string playerName)
    {
        if (characterNameTag)
        {
            characterNameTag.SetText(playerName);
        }
    }

    public bool HasEnteredAction()
    {
        var playerController = GetPlayerController();
        if (playerController)
        {
            var interactor = playerController.GetPlayerControllerInteractor();
            if (interactor)
            {
                return interactor.HasEnteredAction();
            }
        }

        return false;
    }

    public Rewired.Player GetRewiredPlayer()
    {
        return player;
    }

    public PlayerRenderTextureCamera GetPlayerRenderTextureCamera()
    {
        return playerRenderTextureCamera;
    }

    public Vector3 GetPlayerPosition()
    {
        // These position helpers read playerBody directly and need it to exist.
        return playerBody.transform.position;
    }

    public Vector3 GetPlayerForward()
    {
        return playerBody.transform.forward;
    }

    public Transform GetPlayerTransform()
    {
        return playerBody.transform;
    }

    public Rigidbody GetHipRigidbody()
    {
        return playerBody.GetRigidbody();
    }

    public Vector3 GetCenterFeetPosition()
    {
        return playerCharacterMovement.GetCenterFeetPosition();
    }

    public PlayerBody GetPlayerBody()
    {
        return playerBody;
    }

    public PlayerCharacterMovement GetPlayerCharacterMovement()
    {
        return playerCharacterMovement;
    }

    public PlayerCharacterAnimController GetPlayerCharacterAnimController()
    {
        return playerCharacterAnimController;
    }

    public PlayerCharacterSound GetPlayerCharacterSound()
    {
        return playerCharacterSound;
    }

    public PlayerCharacterInput GetPlayerCharacterInput()
    {
        return playerCharacterInput;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public CharacterCustomize GetPlayerCharacterCustomize()
    {
        return characterCustomize;
    }

    public GameplayCamera GetGameplayCamera()
    {
        return gameplayCamera;
    }

    public RagdollController GetRagdollController()
    {
        return ragdollController;
    }

    public WorldDynamicObject GetWorldDynamicPosition()
    {
        return worldDynamicPosition;
    }

    public void SetPlayerPosition(Vector3 position)
    {
        if (playerCharacterMovement)
        {
            playerCharacterMovement.SetPlayerPosition(position);
        }
    }

    public void SetPlayerRotation(Quaternion rotation)
    {
        if (playerCharacterMovement)
        {
            playerCharacterMovement.SetPlayerRotation(rotation);
        }
    }

    public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool bResetVelocity = true)
    {
        if (playerCharacterMovement)
        {
            playerCharacterMovement.SetPlayerPositionAndRotation(position, rotation, bResetVelocity);
        }
    }

    public CameraFocus GetCameraFocus()
    {
        return cameraFocus;
    }

    public bool IsDead()
    {
        return bDead;
    }

    /// <summary>
    /// Only the server changes bed state, and only when the controller allows sleeping and the
    /// value actually changes. It applies the change locally, then sends the server timestep and
    /// the flag to server and owner. ClientSetIsInBed must read them in that order.
    /// </summary>
    public void SetIsInBed(bool bIsInBed)
    {
        if (this.playerController == null)
            return;
        if (this.playerController.IsAllowedToSleep() == false)
            return;

        if (networkObject == null)
            return;
        if (networkObject.IsServer() == false)
            return;

        if (this.bIsInBed == bIsInBed)
            return;

        SetIsInBed_Internal(bIsInBed);
        networkObject.SendRPC(RPC_CLIENT_SET_IS_IN_BED, true, RPCRecievers.ServerAndOwner, 
            HawkNetworkManager.DefaultInstance.GetTimestep(), bIsInBed);
    }

    void SetIsInBed_Internal(bool bIsInBed)
    {
        this.bIsInBed = bIsInBed;
        // Starts or stops the sleeping particle to match, then raises onPlayerInBedChanged; this
        // runs on the server and on clients alike.
        if (sleepingParticle)
        {
            if (bIsInBed)
            {
                sleepingParticle.Play();
            }
            else
            {
                sleepingParticle.Stop();
            }
        }

        onPlayerInBedChanged?.Invoke(bIsInBed);
    }

    /// <summary>
    /// Uses the same guards as SetIsInBed, but the RPC carries only the flag, with no timestep.
    /// </summary>
    public void SetIsSleeping(bool bIsSleeping)
    {
        if (this.playerController == null)
            return;
        if (this.playerController.IsAllowedToSleep() == false)
            return;

        if (networkObject == null)
            return;
        if (networkObject.IsServer() == false)
            return;

        if (this.bIsSleeping == bIsSleeping)
            return;

        SetIsSleeping_Internal(bIsSleeping);
        networkObject.SendRPC(RPC_CLIENT_SET_IS_SLEEPING, true, RPCRecievers.ServerAndOwner, bIsSleeping);
    }

    void SetIsSleeping_Internal(bool bIsSleeping)
    {
        this.bIsSleeping = bIsSleeping;
        onPlayerSleepingChanged?.Invoke(bIsSleeping);
    }

    public bool IsSleeping()
    {
        return bIsSleeping;
    }

    public bool IsInBed()
    {
        return bIsInBed;
    }

    public bool IsDestroyed()
    {
        return bIsDestroyed;
    }

    private void ClientSetIsInBed(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server applied the change before sending it, so it skips its own copy.
        if (networkObject.IsServer())
            return;
    
        // The timestep is read before the flag to match the write order in SetIsInBed.
        ulong timestep = reader.ReadUInt64();
        if (isInBedTimestep > timestep)
            return;

        bool bIsInBed = reader.ReadBoolean();
        SetIsInBed_Internal(bIsInBed);
    }

    private void ClientSetIsSleeping(HawkNetReader reader, HawkRPCInfo info)
    {
        // Skips the server's own copy in the same way as ClientSetIsInBed; sleep messages have no
        // timestep check.
        if (networkObject.IsServer())
            return;
        bool bIsSleeping = reader.ReadBoolean();
        SetIsSleeping_Internal(bIsSleeping);
    }

    private void ClientDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        // Dialog is accepted only when the sender is the host.
        if (!info.sender.IsHost)
            return;

        if (dialog)
        {
            var dialogLines = new System.Collections.Generic.List<NPCDialogLineData>();
            // Builds one Normal dialog line from the received text and plays it as an interrupt.
            NPCDialogLineData newDialogLine = default(NPCDialogLineData);
            newDialogLine.lineType = NPCDialogLineType.Normal;
            newDialogLine.text = reader.ReadString();
            dialogLines.Add(newDialogLine);

            dialog.PlayDialog(dialogLines, NPCDialogType.Interrupt, true, this);
        }
    }

    private void ServerEmote(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        // The byte is cast back to CharacterEmote. A value outside the switch cases plays no
        // animation or dialog but still reaches playerCharacterSound.PlayEmote.
        CharacterEmote emote = (CharacterEmote)reader.ReadByte();
        PlayEmote(emote);
    }
}
