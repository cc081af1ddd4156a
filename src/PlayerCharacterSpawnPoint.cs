/*
 * Marks where a player character appears and can ragdoll it on arrival. The spawn transform is
 * resolved on first use, preferring overrideTransform over this object's own, and then cached. Mod
 * spawn points are converted by reusing or adding this component on the same object.
 */
using UnityEngine;

public class PlayerCharacterSpawnPoint : MonoBehaviour
{

    [SerializeField]
    private Transform overrideTransform;

    [SerializeField]
    private bool bRagdoll;

    private Transform spawnTransform;

    /// <summary>
    /// An existing component is returned as it is; the ragdoll flag and transform are copied from
    /// the mod spawn point only when a new component has to be added.
    /// </summary>
    public static PlayerCharacterSpawnPoint Mod_Convert(ModWobblyLife.ModPlayerCharacterSpawnPoint modSpawnPoint)
    {
        PlayerCharacterSpawnPoint spawnPoint = modSpawnPoint.GetComponent<PlayerCharacterSpawnPoint>();
        if (!spawnPoint)
        {
            spawnPoint = modSpawnPoint.gameObject.AddComponent<PlayerCharacterSpawnPoint>();
            spawnPoint.bRagdoll = modSpawnPoint.IsRagdoll();
            spawnPoint.overrideTransform = modSpawnPoint.GetSpawnTransform();
        }
        return spawnPoint;
    }

    public virtual void OnPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        if (playerCharacter && bRagdoll)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Ragdoll();
            }
        }
    }

    public Transform GetSpawnTransform()
    {
        // Resolved once and cached, so a later change to overrideTransform is not seen while the
        // cached transform still exists.
        if (spawnTransform == null)
        {
            if (overrideTransform)
            {
                spawnTransform = overrideTransform;
            }
            else
            {
                spawnTransform = base.gameObject.transform;
            }
        }
        return spawnTransform;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.black;
        // The unit cube is raised half a unit so that its base rests on the spawn position.
        Gizmos.DrawWireCube(GetSpawnTransform().position + Vector3.up * 0.5f, Vector3.one);
    }
}
