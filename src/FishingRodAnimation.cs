/*
 * Forwards the rod animation's casting event to the FishingRod in a parent, finding it on first
 * use and caching it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FishingRodAnimation : MonoBehaviour
{
    private FishingRod fishingRod;

    public void AnimationEvent_Casting()
    {
        if (!fishingRod)
            fishingRod = GetComponentInParent<FishingRod>();

        fishingRod.AnimationEvent_Casting();
    }
}
