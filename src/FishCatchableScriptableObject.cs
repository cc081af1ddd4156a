/*
 * Describes one catchable item (fish or not) for the fishing job: its rarity, difficulty, icon,
 * title, addressable prefabs and FMOD event paths. The success sound is started as an FMOD event
 * instance carrying the rarity as a parameter, while the fail sound is a plain one-shot.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "FishCatchableScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishCatchableScriptableObject", order = 1)]
public class FishCatchableScriptableObject : ScriptableObject
{
    // Public
    public void PlaySuccessSound(Vector3 position)
    {
        // Validate
        if (!string.IsNullOrEmpty(successSound))
        {
            // An instance is created, rather than using a one-shot, so the FishRarity parameter
            // can be set before playback starts.
            FMOD.Studio.EventInstance instance = RuntimeManager.CreateInstance(successSound);
            // The parameter receives the rarity enum's numeric value converted to a float.
            instance.setParameterByName("FishRarity", Convert.ToSingle(rarity));
            instance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(position));
            instance.start();
            // Releasing right after start lets FMOD free the instance once the event finishes, so
            // nothing here needs to hold on to it.
            instance.release();
        }
    }

    public void PlayFailureSound(Vector3 position)
    {
        // Validate
        if (!string.IsNullOrEmpty(failSound))
        {
            // Plays at the given world position with no rarity parameter.
            RuntimeManager.PlayOneShot(failSound, position);
        }
    }

    public FishDifficultyScriptableObject GetFishDifficulty() { return fishDifficulty; }
    public FishCatchableRarity GetRarity() { return rarity; }
    public string GetMovementSound() { return movementSound; }
    public AssetReference GetDynamicPrefab() { return prefabDynamic; }
    public AssetReference GetStaticPrefab() { return prefabStatic; }
    public Sprite GetIcon() { return icon; }
    public string GetFishTitle() { return fishTitle; }
    public string GetAssetid() { return assetID; }
    public bool IsAFish() { return bIsAFish; }

   // Private
   [SerializeField, HawkReadOnly] private string assetID;

    [Header("Settings")]
   [SerializeField] private Sprite icon;
   [SerializeField] private string fishTitle;
   [SerializeField] private FishCatchableRarity rarity;
   [SerializeField] private AssetReference prefabDynamic;
   [SerializeField] private AssetReference prefabStatic;
   [SerializeField] private FishDifficultyScriptableObject fishDifficulty;
   /// <summary>
   /// GetSortedCatchables can filter on this flag so that non-fish drops are excluded.
   /// </summary>
   [SerializeField] private bool bIsAFish = true;

    [Header("Sounds")]
    [SerializeField, EventRef] private string movementSound = "event:/Objects/FishingJob/Objects_Fishing_SmallFish_Movement_Loop";
    [SerializeField, EventRef] private string successSound = "event:/Objects/FishingJob/Objects_Fishing_Catch_SmallFish_Success";
    [SerializeField, EventRef] private string failSound = "event:/Objects/FishingJob/Objects_Fishing_Catch_SmallFish_Fail";
}
