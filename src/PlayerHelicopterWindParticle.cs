/*
 * Shows a pooled wind particle on the ground beneath the helicopter while the vehicle is enabled.
 * Enabling pops an instance from ParticleManager and starts a coroutine. Each physics step, that
 * coroutine casts a ray downward and moves the particle to the hit point, or stops it when no
 * ground is within 50 units. Disabling stops the particle, returns it to the pool and ends the
 * coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerHelicopterWindParticle : MonoBehaviour, IPlayerVehicleEnableChanged
{
    [SerializeField]
    private BaseParticle windParticlePrefab;

    /// <summary>
    /// Shared by all instances and filled on the first enable; 0 means it has not been looked up
    /// yet.
    /// </summary>
    private static int GroundMask;

    private const float MaxGroundDistance = 50.0f;

    private BaseParticle windParticleInstance;

    private Coroutine windUpdateCoroutine;

    public void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        if (bVehicleEnabled)
        {

            if (GroundMask == 0)
            {
                GroundMask = LayerMask.GetMask("Terrain", "World", "Building");
            }

            // The null checks make repeated enable calls reuse the existing particle and
            // coroutine.
            if (!windParticleInstance)
            {
                windParticleInstance = UnitySingleton<ParticleManager>.Instance.Pop(windParticlePrefab, SoundRoom.None);
            }

            if(windUpdateCoroutine == null)
            {
                windUpdateCoroutine = StartCoroutine(WindParticleUpdate());
            }
        }
        else
        {
            if(windParticleInstance)
            {
                windParticleInstance.Stop();

                // If the manager is gone, the particle reference is kept instead of being pushed
                // to a missing pool.
                if (UnitySingleton<ParticleManager>.InstanceExists)
                {
                    UnitySingleton<ParticleManager>.GetRawInstance().Push(windParticlePrefab, windParticleInstance);
                    windParticleInstance = null;
                }
            }

            if (windUpdateCoroutine != null)
            {
                StopCoroutine(windUpdateCoroutine);
                windUpdateCoroutine = null;
            }
        }
    }

    System.Collections.IEnumerator WindParticleUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return fixedUpdate;

            // The ray starts 0.2 above the pivot and follows the helicopter's own down axis, so a
            // tilted helicopter aims it at an angle.
            if (Physics.Raycast(transform.position + Vector3.up * 0.2f, -transform.up, out RaycastHit hit, MaxGroundDistance, GroundMask, QueryTriggerInteraction.Ignore))
            {
                Quaternion localRotation = Quaternion.LookRotation(hit.normal, Vector3.up);
                // LookRotation points forward along the surface normal, and the 90-degree turn
                // about x brings the particle's up axis onto that normal.
                localRotation *= Quaternion.AngleAxis(90.0f, Vector3.right);

                windParticleInstance.transform.SetPositionAndRotation(hit.point, localRotation);

                windParticleInstance.Play();
            }
            else
            {
                windParticleInstance.Stop();
            }
        }
    }
}
