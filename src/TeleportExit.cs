/// <summary>
/// Destination that asks the current gamemode to spawn the character's controller at its spawn
/// point, passing on the callback and focus flag, and does nothing when the character, spawn point
/// or gamemode is missing.
/// </summary>
[UnityEngine.RequireComponent(typeof (GUIDComponent))]
public class TeleportExit : UnityEngine.MonoBehaviour
{
  [UnityEngine.SerializeField]
  private PlayerCharacterSpawnPoint spawnPoint;

  public void Respawn(
    PlayerCharacter playerCharacter,
    System.Action<PlayerCharacter> onSpawned = null,
    bool bOwnerFocus = true)
  {
    if (!playerCharacter)
      return;
    if (!this.spawnPoint)
      return;
    BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
    if (gamemode)
      gamemode.SpawnPlayerCharacter(playerCharacter.GetPlayerController(), onSpawned, this.spawnPoint, bOwnerFocus);
  }
}
