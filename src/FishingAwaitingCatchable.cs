/*
 * Holds one caller's pending fish bite: the fish area sampled at the cast point, the callbacks to
 * fire, and the timing state that FishingSystem advances each frame. Construction starts the first
 * wait at once.
 */
using UnityEngine;

public class FishingAwaitingCatchable
{
    public object handle;
    public delegate void OnFishCatchable(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable);
    public OnFishCatchable onCatchable;
    public System.Action onMissed;
    public FishAreaScriptableObject fishArea;
    public float lastEventTime;
    public bool bFoundCatchable;

    public float secondsTillNextFind;

    public FishingAwaitingCatchable(object handle, FishAreaScriptableObject fishArea, OnFishCatchable onCatchable, System.Action onMissed)
    {
        this.handle = handle;
        this.fishArea = fishArea;
        this.onCatchable = onCatchable;
        this.onMissed = onMissed;
        
        RefreshSecondsTillNextFind();
    }

    /// <summary>
    /// Resets the timer and rolls the next wait, a float from 3 to 12 seconds. FishingSystem calls
    /// this both on creation and each time a bite roll happens.
    /// </summary>
    public void RefreshSecondsTillNextFind()
    {
        lastEventTime = Time.time;
        secondsTillNextFind = Random.Range(3.0f, 12.0f);
    }
}
