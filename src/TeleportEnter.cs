/// <summary>
/// Teleports a player character to a TeleportExit found by GUID, loading a named special scene
/// first when needed. Trigger entries are handled on the server only, with repeats from the same
/// character debounced for 0.1 seconds. Enter is also public, for other components. The coroutine
/// polls once per frame for the GUID component and requests the scene load at most once. It gives
/// up after 10 seconds. On success it tells the character's owner to play a 2D sound and hands the
/// character to the exit's Respawn.
/// </summary>
public class TeleportEnter : HawkNetworking.HawkNetworkSubBehaviour
{
  [UnityEngine.SerializeField]
  private PlayerTriggerEvent playerTrigger;
  [UnityEngine.SerializeField]
  private string sceneName = "WobblyIsland_Special_Golf_Cave";
  [UnityEngine.SerializeField]
  private string teleportExitGuidStr;
  [UnityEngine.SerializeField]
  [FMODUnity.EventRef]
  private string enter2DSound = "event:/Objects/Objects_2D_GolfCave_Enter";
  private byte RPC_CLIENT_PLAY_ENTER_SOUND;
  private float previousEnterTime;
  private PlayerCharacter previousCharacter;

  public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    this.RPC_CLIENT_PLAY_ENTER_SOUND = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientPlayEnterSound));
  }

  public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
    if (!this.playerTrigger)
      return;
    this.playerTrigger.onPlayerEntered.AddListener(new UnityEngine.Events.UnityAction<PlayerCharacter>(this.OnPlayerEntered));
  }

  private void OnPlayerEntered(PlayerCharacter playerCharacter)
  {
    // Ignores the same character re-entering within 0.1 seconds, and ignores everything on
    // non-server peers; a different character is never debounced.
    if ((double) UnityEngine.Time.time - (double) this.previousEnterTime < 0.100000001490116 && this.previousCharacter == playerCharacter || this.networkObject == null || !this.networkObject.IsServer())
      return;
    this.Enter(playerCharacter);
  }

  public void Enter(
    PlayerCharacter playerCharacter,
    System.Action<PlayerCharacter> onSpawned = null,
    bool bOwnerFocus = true)
  {
    // Enter does not check for the server itself. Calling it also records the debounce time and
    // character, so a trigger entry right after a direct call is filtered too.
    this.previousCharacter = playerCharacter;
    this.previousEnterTime = UnityEngine.Time.time;
    this.StartCoroutine(this.EnterCoroutine(playerCharacter, onSpawned, bOwnerFocus));
  }

  private System.Collections.IEnumerator EnterCoroutine(
    PlayerCharacter playerCharacter,
    System.Action<PlayerCharacter> onSpawned = null,
    bool bOwnerFocus = true)
  {
    bool bTriggeredSceneLoad = false;
    GUIDComponent foundGuidComponent = null;
    // Guid.Parse throws a FormatException for a malformed string, which ends the coroutine before
    // any search.
    System.Guid guid = System.Guid.Parse(this.teleportExitGuidStr);
    float startTimeSeek = UnityEngine.Time.time;
    while (!foundGuidComponent)
    {
      // Yields first, so at least one frame passes before each lookup, including the first.
      yield return null;
      // The load is requested only when a scene name is set, no load has been triggered yet, and
      // the scene is not already loaded.
      if (!string.IsNullOrEmpty(this.sceneName) && !bTriggeredSceneLoad && !UnityEngine.SceneManagement.SceneManager.GetSceneByName(this.sceneName).IsValid())
      {
        if (UnitySingleton<WorldManager>.Instance)
        {
          // If LoadSpecialScene returns false, the flag stays clear and the load is retried on the
          // next frame.
          if (UnitySingleton<WorldManager>.Instance.LoadSpecialScene(this.sceneName))
            bTriggeredSceneLoad = true;
        }
        else
        {
          UnityEngine.Debug.LogError(("No " + typeof (WorldManager).ToString()));
          yield break;
        }
      }
      foundGuidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
      // Timeout: with startTimeSeek 5.0, the loop ends at Time.time 15.0 without respawning, and
      // onSpawned is never invoked.
      if ((double) UnityEngine.Time.time - (double) startTimeSeek >= 10.0)
        yield break;
    }
    TeleportExit teleportExit = foundGuidComponent.GetComponent<TeleportExit>();
    if (teleportExit)
    {
      if (playerCharacter)
        this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_ENTER_SOUND, playerCharacter.networkObject.GetOwner());
      // Runs even when the character has gone; Respawn then returns without spawning.
      teleportExit.Respawn(playerCharacter, onSpawned, bOwnerFocus);
    }
  }

  private void ClientPlayEnterSound(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    if (string.IsNullOrEmpty(this.enter2DSound))
      return;
    FMODUnity.RuntimeManager.PlayOneShot(this.enter2DSound);
  }
}
