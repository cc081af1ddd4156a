// Stand-in for the modding SDK's player components (the SDK is not here; no mod is loaded): ModPlayerController and
// ModPlayerCharacter, which the game adds to its own player objects for mods to reach, and the mod spawn point.
using UnityEngine;

namespace ModWobblyLife
{
    public class ModPlayerController : MonoBehaviour
    {
    }

    public class ModPlayerCharacter : MonoBehaviour
    {
    }

    public class ModPlayerCharacterSpawnPoint : MonoBehaviour
    {
        public bool bRagdoll;
        public Transform spawnTransform;

        public bool IsRagdoll() => bRagdoll;

        // The set transform, else this object's own.
        public Transform GetSpawnTransform() => spawnTransform ? spawnTransform : transform;
    }
}
