/*
 * Instead of toggling the GameObject, this plays every listed particle when the time window opens
 * and stops them all when it closes. The object itself stays active.
 */
using UnityEngine;

public class TimeOfDayObjectParticle : TimeOfDayObject
{
    [SerializeField] BaseParticle[] baseParticle;

    protected override void SetObjectActive(bool bActive)
    {
        if (bActive)
        {
            for (int i = 0; i < baseParticle.Length; ++i)
            {
                baseParticle[i].Play();
            }
        }
        else
        {
            for (int i = 0; i < baseParticle.Length; ++i)
            {
                baseParticle[i].Stop();
            }
        }
    }
}
