/*
 * Starts every configured particle when the vehicle's horn turns on, and stops them all when it
 * turns off.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Manages particles that should play when the horn is active
/// </summary>
public class PlayerVehicleRoadHornParticle : HawkNetworkSubBehaviour {
    /// <summary>
    /// Particles driven by the horn; a null array makes both branches do nothing.
    /// </summary>
    [SerializeField] private BaseParticle[] playOnHornOnParticles = null;

	public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        PlayerVehicleRoad playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
        // Subscribes when the network object starts; PlayerVehicleRoad must be on the same object,
        // because the result is used without a null check.
        playerVehicleRoad.onHornStateChanged.AddCallback(OnHornStateChanged);
    }

    private void OnHornStateChanged(bool bHornOn)
    {
        //Update horn particle effects
        if (bHornOn)
        {
            if (playOnHornOnParticles != null)
            {
                for (int iParticle = 0; iParticle < playOnHornOnParticles.Length; iParticle++)
                {
                    playOnHornOnParticles[iParticle].Play();
                }
            }
        }
        else
        {
            if (playOnHornOnParticles != null)
            {
                for (int iParticle = 0; iParticle < playOnHornOnParticles.Length; iParticle++)
                {
                    playOnHornOnParticles[iParticle].Stop();
                }
            }
        }
    }
}
