using UnityEngine;

/// <summary>
/// The vehicle destory particle class that manages when a vehicle has been destroyed
/// </summary>
public class PlayerVehicleDestoryParticle : MonoBehaviour, IOnVehicleDestroy
{
    /// <summary>
    /// The destroyParticlePrefab is the particle VFX
    /// </summary>
    [SerializeField] private BaseParticle destroyParticlePrefab = null;

    /// <summary>
    /// The overwriteSpawnTransform is the override transform the Vehicle Manager uses
    /// </summary>
    [SerializeField] private Transform overrideSpawnTransform = null;

    /// <summary>
    /// Called when a vehicle has been destroyed
    /// </summary>
    /// <param name="playerVehicle">The vehicle that was destroyed</param>
    public void OnVehicleDestroyed(PlayerVehicle playerVehicle)
    {
        // If there is a particle to spawn
        if (destroyParticlePrefab)
        {
            // If we have overwrite spawn point, use that
            if (overrideSpawnTransform)
            {
                if (ParticleManager.InstanceExists)
                {
                    // Spawn a brand new particle
                    ParticleManager.Instance.PopPlayPush(destroyParticlePrefab, overrideSpawnTransform.position, overrideSpawnTransform.rotation, 1f, SoundRoom.None);
                }
            }
            // Otherwise, use the renderer's bounds
            else
            {
                // All renderers found in child
                MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>();

                // If there is at least one mesh renderer
                if (meshRenderers.Length > 0)
                {
                    // Starts from the first renderer's bounds, not an empty Bounds, so the origin
                    // is not pulled into the combined box.
                    Bounds bounds = meshRenderers[0].bounds;

                    // For all the remaining indexes
                    for (int iMeshRenderer = 1; iMeshRenderer < meshRenderers.Length; iMeshRenderer++)
                    {
                        // Get the renderer's bounds
                        bounds.Encapsulate(meshRenderers[iMeshRenderer].bounds);
                    }

                    if (ParticleManager.InstanceExists)
                    {
                        // Spawn a new particle at the position and rotation of the composite centre offsetter boundss
                        ParticleManager.Instance.PopPlayPush(destroyParticlePrefab, bounds.center, transform.rotation, 1f, SoundRoom.None);
                    }
                }
            }
        }
    }
}
