/*
 * Holds the fishing area and catchable data a caught fish was created with, so later code, such as
 * a bank deposit, can read them back.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FishingFish : MonoBehaviour
{
    private FishAreaScriptableObject fishAreaScriptableObject;
    private FishCatchableScriptableObject fishCatchableScriptableObject;

    public void SetData(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        this.fishAreaScriptableObject = fishAreaScriptableObject;
        this.fishCatchableScriptableObject = fishCatchableScriptableObject;
    }

    public void GetData(out FishAreaScriptableObject fishAreaScriptableObject, out FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        fishAreaScriptableObject = this.fishAreaScriptableObject;
        fishCatchableScriptableObject = this.fishCatchableScriptableObject;
    }

    /// <summary>
    /// Returns false when no catchable data has been set; otherwise the catchable's own IsAFish
    /// decides.
    /// </summary>
    public bool IsAFish()
    {
        return fishCatchableScriptableObject != null && fishCatchableScriptableObject.IsAFish();
    }
}
