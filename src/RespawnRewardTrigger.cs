/// <summary>
/// When a player character enters, respawns its controller at a randomly chosen spawn point through
/// the scene's gamemode, then grants each configured reward to that controller. The last character
/// handled is remembered, so the same character entering again, for example through a second
/// collider, is ignored until a different character triggers it.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class RespawnRewardTrigger : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;
    [UnityEngine.SerializeField]
    private RewardData[] rewards;

    private PlayerCharacter playerCharacterLast;

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        PlayerCharacter playerCharacter = other.GetComponentInParent<PlayerCharacter>();

        if (playerCharacter && playerCharacterLast != playerCharacter)
        {
            playerCharacterLast = playerCharacter;

            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                // Searches the scene on every qualifying entry. If no gamemode is found, the
                // respawn is skipped but rewards are still given.
                BaseGamemode gamemode = UnityEngine.Object.FindObjectOfType<BaseGamemode>();
                if (gamemode)
                {
                    // The integer overload excludes the maximum: with 3 spawn points the index is
                    // 0, 1 or 2.
                    int index = UnityEngine.Random.Range(0, spawnPoints.Length);
                    PlayerCharacterSpawnPoint spawnPoint = spawnPoints[index];

                    if (spawnPoint)
                    {
                        gamemode.RespawnPlayerCharacter(playerController, spawnPoint, true);
                    }
                }

                // Each reward receives a one-element array holding only the entering player's
                // controller; null entries are skipped.
                PlayerController[] targets = new PlayerController[] { playerController };
                for (int i = 0; i < rewards.Length; i++)
                {
                    if (rewards[i])
                    {
                        rewards[i].Reward(targets);
                    }
                }
            }
        }
    }
}
