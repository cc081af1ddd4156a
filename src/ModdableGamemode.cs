/*
 * Lets a mod component on the same object drive the gamemode: spawn requests from the mod become
 * normal character spawns, and the mod can choose spawn points and whether respawning is allowed.
 * Each hook converts between the game's types and the mod's types in both directions.
 */
using UnityEngine;

public class ModdableGamemode : BaseGamemode
{
    private ModWobblyLife.ModBaseGamemode modBaseGamemode;

    protected override void Awake()
    {
        modBaseGamemode = GetComponent<ModWobblyLife.ModBaseGamemode>();
        modBaseGamemode.internal_spawnPlayerCharacter += ModSpawnPlayerCharacter;
        base.Awake();
    }

    private void ModSpawnPlayerCharacter(ModWobblyLife.ModPlayerController playerController, System.Action<ModWobblyLife.ModPlayerCharacter> onSpawned, bool bOwnerFocus)
    {
        // The mod's controller is mapped to the PlayerController on its object, and the spawned
        // character is mapped back to its mod form before the mod's callback sees it.
        SpawnPlayerCharacter(playerController.GetComponent<PlayerController>(), (playerCharacter) =>
        {
            onSpawned?.Invoke(playerCharacter.GetModPlayerCharacter());
        }, bOwnerFocus);
    }

    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);

        if(modBaseGamemode)
        {
            modBaseGamemode.OnSpawnedPlayerController(playerController.GetModPlayerController());
        }
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);

        if (modBaseGamemode)
        {
            // A point from the mod takes priority over the base class's choice; without one the
            // base result is kept.
            ModWobblyLife.ModPlayerCharacterSpawnPoint modSpawnPoint = modBaseGamemode.GetPlayerSpawnPoint(playerController.GetModPlayerController());
            if(modSpawnPoint)
            {
                return PlayerCharacterSpawnPoint.Mod_Convert(modSpawnPoint);
            }
        }

        return spawnPoint;
    }

    public override bool IsRespawningAllowed()
    {
        if(modBaseGamemode)
        {
            return modBaseGamemode.IsRespawningAllowed();
        }

        return base.IsRespawningAllowed();
    }
}
