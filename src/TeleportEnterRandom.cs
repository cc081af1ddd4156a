/// <summary>
/// On the server, forwards each player trigger entry to one TeleportEnter picked at random from the
/// array. It uses its own 0.1-second per-character debounce, and it ignores empty or null arrays
/// and null picks.
/// </summary>
public class TeleportEnterRandom : HawkNetworking.HawkNetworkSubBehaviour
{
  [UnityEngine.SerializeField]
  private PlayerTriggerEvent playerTrigger;
  [UnityEngine.SerializeField]
  private TeleportEnter[] teleportEnters;
  private float previousEnterTime;
  private PlayerCharacter previousCharacter;

  public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);
    if (!this.playerTrigger)
      return;
    this.playerTrigger.onPlayerEntered.AddListener(new UnityEngine.Events.UnityAction<PlayerCharacter>(this.OnPlayerEntered));
  }

  private void OnPlayerEntered(PlayerCharacter playerCharacter)
  {
    if ((double) UnityEngine.Time.time - (double) this.previousEnterTime < 0.100000001490116 && this.previousCharacter == playerCharacter || this.networkObject == null || !this.networkObject.IsServer() || this.teleportEnters == null || this.teleportEnters.Length == 0)
      return;
    // The integer Random.Range excludes the upper bound, so a length of 3 yields index 0, 1 or 2.
    TeleportEnter teleportEnter = this.teleportEnters[UnityEngine.Random.Range(0, this.teleportEnters.Length)];
    if (!teleportEnter)
      return;
    // The debounce is recorded only when a teleport actually starts, so a null pick does not block
    // an immediate retry.
    this.previousEnterTime = UnityEngine.Time.time;
    this.previousCharacter = playerCharacter;
    teleportEnter.Enter(playerCharacter);
  }
}
