/*
 * One order panel on a display. Set and SetEmpty only record the pending order, fire the "tNext"
 * animation trigger and play the bell. The sprites change later, when the animation calls
 * AnimationEvent_Next, which applies the pending order or clears the panel. Set_Internal fills one
 * slot per ordered scoop and clears the rest.
 */
using FMOD;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamOrderDisplayOrder : MonoBehaviour
{
    [SerializeField]
    private IceCreamOrderDisplayOrderScoop[] orderScoops;

    [SerializeField]
    [EventRef]
    private string changedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_OrderBell";

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private SoundRoomData soundRoom;

    /// <summary>
    /// Pending order; null means the panel should end up empty.
    /// </summary>
    private IceCreamJobOrderScriptableObject nextDisplayData;

    private void AnimationEvent_Next()
    {
        if (nextDisplayData)
        {
            Set_Internal(nextDisplayData);
        }
        else
        {
            SetEmpty_Internal();
        }
    }

    public void Set(IceCreamJobOrderScriptableObject displayData, bool bForce = false)
    {
        // Setting the same order again is skipped unless bForce, so no extra animation or bell.
        if(nextDisplayData == displayData && !bForce)
        {
            return;
        }

        nextDisplayData = displayData;

        if (animator)
        {
            animator.SetTrigger("tNext");
        }

        if (!string.IsNullOrEmpty(changedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, changedSound, transform.position);
        }
    }

    private void SetEmpty_Internal()
    {
        for (int i = 0; i < orderScoops.Length; i++)
        {
            if(orderScoops[i])
            {
                orderScoops[i].Set(null, null, null);
            }
        }
    }

    private void Set_Internal(IceCreamJobOrderScriptableObject displayData)
    {
        int index = 0;
        // The sauce and sprinkles sprites are shared by every filled slot.
        Sprite sauce = displayData.sauceData ? displayData.sauceData.GetSprite() : null;
        Sprite sprinkles = displayData.sprinklesData ? displayData.sprinklesData.GetSprite() : null;

        // Assumes scoopData has no more entries than orderScoops. E.g. 2 scoops and 3 slots fill
        // slots 0 and 1, and the next loop clears slot 2.
        for (; index < displayData.scoopData.Length; index++)
        {
            if(orderScoops[index])
            {
                Sprite scoop = displayData.scoopData[index] ? displayData.scoopData[index].GetSprite() : null;
                orderScoops[index].Set(scoop, sauce, sprinkles);
            }
        }

        for(; index < orderScoops.Length; index++)
        {
            if (orderScoops[index])
            {
                orderScoops[index].Set(null, null, null);
            }
        }
    }

    public void SetEmpty()
    {
        // Already empty or pending empty: no animation or sound.
        if(!nextDisplayData)
        {
            return;
        }

        nextDisplayData = null;
        if (animator)
        {
            animator.SetTrigger("tNext");
        }

        if (!string.IsNullOrEmpty(changedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, changedSound, transform.position);
        }
    }
}
