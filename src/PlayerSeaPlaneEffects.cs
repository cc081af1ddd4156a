/*
 * Starts or stops a sea plane's water particle systems, emitting only while the movement reports
 * the plane on water and speed is at least 4. Every speed update from the base effects class
 * re-evaluates this. A cached flag makes Play or Stop run only when the state flips, for example
 * at speed 3.9 to 4.0 on water.
 */
using UnityEngine;

public class PlayerSeaPlaneEffects : PlayerPlaneEffects
{
    [SerializeField]
    private ParticleSystem[] waterParticles;

    private bool bWaterParticlesEmitting;

    public override void OnCurrentSpeedUpdated(float currentSpeed)
    {
        base.OnCurrentSpeedUpdated(currentSpeed);

        PlayerSeaPlaneMovement seaPlaneMovement = playerPlaneMovement as PlayerSeaPlaneMovement;
        if (seaPlaneMovement)
        {
            SetWaterParticleEmitting(seaPlaneMovement.IsOnWater() && currentSpeed >= 4f);
        }
    }

    private void SetWaterParticleEmitting(bool bEmitting)
    {
        if (waterParticles == null)
        {
            return;
        }

        // Without this check, every speed update would restart or re-stop the particles.
        if (bWaterParticlesEmitting == bEmitting)
        {
            return;
        }

        bWaterParticlesEmitting = bEmitting;
        if (bEmitting)
        {
            foreach (var ps in waterParticles)
            {
                if (ps)
                {
                    ps.Play();
                }
            }
        }
        else
        {
            foreach (var ps in waterParticles)
            {
                if (ps)
                {
                    ps.Stop();
                }
            }
        }
    }
}
