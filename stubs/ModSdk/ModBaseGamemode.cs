// Stand-in for the modding SDK's ModWobblyLife.ModBaseGamemode (the SDK is not here; no mod is loaded): a mod's game
// mode component. Each one announces itself to the assigned callbacks when it awakes; the game hooks its spawning
// through internal_spawnPlayerCharacter.
using System;
using UnityEngine;

namespace ModWobblyLife
{
    public class ModBaseGamemode : MonoBehaviour
    {
        private static Action<ModBaseGamemode> onAssigned;

        public Action<ModPlayerController, Action<ModPlayerCharacter>, bool> internal_spawnPlayerCharacter;
        public bool bRespawningAllowed;

        public static void AddAssignedCallback(Action<ModBaseGamemode> callback) => onAssigned += callback;
        public static void RemoveAssignedCallback(Action<ModBaseGamemode> callback) => onAssigned -= callback;

        protected virtual void Awake()
        {
            onAssigned?.Invoke(this);
        }

        public virtual void OnSpawnedPlayerController(ModPlayerController playerController)
        {
        }

        // Null: the game's own spawn points are used.
        public virtual ModPlayerCharacterSpawnPoint GetPlayerSpawnPoint(ModPlayerController playerController) => null;

        public virtual bool IsRespawningAllowed() => bRespawningAllowed;
    }
}
