/// <summary>
/// Moves a player through a door cutscene into a TeleportEnter. The local client starts a mission
/// cutscene, fades to black after any camera focus, and sends the server the controller's network
/// id. The server accepts one cutscene per controller. It opens the door and locks input and
/// respawn. It waits for the camera focus, then, when fading, for the door animation and at least 4
/// seconds in total. It then teleports the player, restores input and respawn, and tells the owner
/// to end its cutscene and fade back in. Finally it closes the door. The open state is replicated
/// by RPC, and animation events set bIsDoorAnimating.
/// </summary>
public class TransitionDoor : HawkNetworking.HawkNetworkBehaviour
{
  private const float ScreenFadeTimeDelay = 1f;
  private const float ScreenFadeTime = 3f;
  [UnityEngine.SerializeField]
  private UnityEngine.Animator animator;
  [UnityEngine.SerializeField]
  private TeleportEnter teleportEnter;
  [UnityEngine.SerializeField]
  private bool bUseScreenFade = true;
  [UnityEngine.SerializeField]
  [FMODUnity.EventRef]
  private string preEnter2DSound = "";
  [UnityEngine.SerializeField]
  private CameraFocusLookAt cameraFocus;
  [UnityEngine.TooltipAttribute("For when you just want to walk into the door")]
  [UnityEngine.SerializeField]
  private WobblyPlayerCharacterTrigger autoTrigger;
  private byte RPC_SERVER_REQUEST_ENTER;
  private byte RPC_CLIENT_REQUEST_ENTER;
  private byte RPC_CLIENT_SET_DOOR_OPEN;
  private bool bIsDoorOpen;
  private bool bIsDoorAnimating;
  /// <summary>
  /// Server-side list that rejects a second request for a controller already in the cutscene; each
  /// entry is removed when its cutscene ends.
  /// </summary>
  private System.Collections.Generic.List<PlayerController> serverPlayingCutscenes = new System.Collections.Generic.List<PlayerController>();

  protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    this.RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ServerRequestEnter));
    this.RPC_CLIENT_REQUEST_ENTER = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientRequestEnter));
    this.RPC_CLIENT_SET_DOOR_OPEN = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientSetDoorOpen));
  }

  protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
    if (!this.autoTrigger)
      return;
    this.autoTrigger.onLocalPlayerEnter += new WobblyPlayerCharacterTrigger.WobblyPlayerCharacterTriggerCallback(this.OnLocalPlayerEnterTrigger);
  }

  private void OnLocalPlayerEnterTrigger(PlayerCharacter playerCharacter)
  {
    // Characters without a controller are ignored.
    if (!playerCharacter.GetPlayerController())
      return;
    this.RequestEnter(playerCharacter.GetPlayerController());
  }

  public void RequestEnter(PlayerController playerController)
  {
    // Only a local controller not already in a cutscene may request entry, and only after network
    // start.
    if (!playerController || !playerController.IsLocal() || UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController) || this.networkObject == null)
      return;
    // The local cutscene starts before the server answers; ClientRequestEnter stops it once the
    // server has finished.
    UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false, false);
    this.StartCoroutine(this.PreDoorCutscene(playerController));
    this.networkObject.SendRPC(this.RPC_SERVER_REQUEST_ENTER, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID());
  }

  private System.Collections.IEnumerator PreDoorCutscene(PlayerController playerController)
  {
    // The fade starts only after the camera focus duration, matching the server's own wait for the
    // same focus.
    if (this.cameraFocus)
      yield return new UnityEngine.WaitForSeconds(this.cameraFocus.GetDuration());
    if (this.bUseScreenFade && playerController)
    {
      PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
      if (playerBasedUI)
      {
        UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
        if (uiEffectsCanvas)
        {
          UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
          if (fadeCircleEffect)
          {
            // Fades to black over 3 seconds; the pre-enter sound plays only when a fade effect
            // exists.
            fadeCircleEffect.Fade_In(3f, UnityEngine.Color.black);
            if (!string.IsNullOrEmpty(this.preEnter2DSound))
              FMODUnity.RuntimeManager.PlayOneShot(this.preEnter2DSound);
          }
        }
      }
    }
  }

  private System.Collections.IEnumerator ServerCutscene(PlayerController playerController)
  {
    // Opening is skipped if the door is already animating.
    if (!this.bIsDoorAnimating)
      this.SetDoorOpen(true);
    float startTime = UnityEngine.Time.time;
    if (playerController)
    {
      PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
      if (inputManager)
      {
        inputManager.ResetPlayerInput();
        // Input is disabled with this door as the key; the matching
        // EnablePlayerTransformInput(this) call releases it after the spawn.
        inputManager.DisablePlayerTransformInput(this);
      }
      // Respawn is blocked during the cutscene so the player cannot escape mid-transition. It is
      // allowed again once the player has come out at the exit.
      playerController.SetAllowedToRespawn(this, false);
      if (this.cameraFocus)
      {
        playerController.SetOwnerCameraFocus(this.cameraFocus, true);
        yield return new UnityEngine.WaitForSeconds(this.cameraFocus.GetDuration());
      }
    }
    // With screen fade, this waits until the door stops animating and at least 4 seconds have
    // passed since startTime. That time was taken before the focus wait, so a 2-second focus
    // leaves at least 2 more seconds. Without fade it continues at once.
    yield return new UnityEngine.WaitUntil(() => !this.bUseScreenFade || !this.bIsDoorAnimating && (double) UnityEngine.Time.time - (double) startTime >= 4.0);
    bool bPlayerSpawned = false;
    if (playerController)
    {
      PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
      if (this.teleportEnter && playerCharacter)
        this.teleportEnter.Enter(playerCharacter, x =>
        {
          if (playerController)
          {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
              inputManager.DisablePlayerTransformInput(this);
          }
          bPlayerSpawned = true;
        }, false);
    }
    yield return new UnityEngine.WaitUntil(() => !playerController || bPlayerSpawned);
    if (playerController)
    {
      PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
      if (inputManager)
        inputManager.EnablePlayerTransformInput(this);
      playerController.SetAllowedToRespawn(this, true);
      // Tells the owning client to stop its local cutscene and fade back in.
      this.networkObject.SendRPC(this.RPC_CLIENT_REQUEST_ENTER, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
      playerController.SetOwnerCameraFocusPlayer();
    }
    this.serverPlayingCutscenes.Remove(playerController);
    this.SetDoorOpen(false);
  }

  public void AnimationEvent_DoorStartAnimating() => this.bIsDoorAnimating = true;

  public void AnimationEvent_DoorFinAnimating() => this.bIsDoorAnimating = false;

  private void ClientSetDoorOpen(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    // The server already applied the state in SetDoorOpen, so it skips the echo.
    if (this.networkObject.IsServer())
      return;
    this.SetDoorOpen_Internal(reader.ReadBoolean());
  }

  private void ClientRequestEnter(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    PlayerController controllerByNetworkId = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
    // Only the client that owns this controller locally reacts.
    if (!controllerByNetworkId || !controllerByNetworkId.IsLocal())
      return;
    UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllerByNetworkId);
    PlayerBasedUI playerBasedUI = controllerByNetworkId.GetPlayerBasedUI();
    if (!playerBasedUI)
      return;
    UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
    if (!uiEffectsCanvas)
      return;
    UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
    if (!fadeCircleEffect)
      return;
    // The cutscene is stopped before this check, so it ends even when fading is off.
    if (!this.bUseScreenFade)
      return;
    fadeCircleEffect.Fade_Out(3f);
  }

  private void ServerRequestEnter(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    PlayerController controllerByNetworkId = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
    // Accepted only when the sender owns the controller or is the host, and the controller is not
    // already in a server cutscene.
    if (!controllerByNetworkId || controllerByNetworkId.networkObject.GetOwner() != info.sender && !info.sender.IsHost || this.serverPlayingCutscenes.Contains(controllerByNetworkId))
      return;
    this.serverPlayingCutscenes.Add(controllerByNetworkId);
    this.StartCoroutine(this.ServerCutscene(controllerByNetworkId));
  }

  public bool IsDoorAnimating() => this.bIsDoorAnimating;

  public bool IsDoorOpen() => this.bIsDoorOpen;

  public void SetDoorOpen(bool bOpen)
  {
    if (this.networkObject == null || !this.networkObject.IsServer())
      return;
    // The state is sent to All and also applied locally; ClientSetDoorOpen skips the server so it
    // is not applied twice there.
    this.networkObject.SendRPC(this.RPC_CLIENT_SET_DOOR_OPEN, true, HawkNetworking.RPCRecievers.All, bOpen);
    this.SetDoorOpen_Internal(bOpen);
  }

  private void SetDoorOpen_Internal(bool bOpen)
  {
    if (this.animator)
      this.animator.SetBool("bOpen", bOpen);
    this.bIsDoorOpen = bOpen;
  }
}
