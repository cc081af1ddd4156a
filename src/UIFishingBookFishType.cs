/*
 * Shows one fish entry in the fishing book, coloured by its rarity and shown as unknown until the
 * fish has been caught at least once. Set does its work only on the first call for each instance.
 * For a caught fish it loads the fish's prefab through the addressables wrapper to read its money
 * value, and OnDestroy releases that same reference.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using TMPro;

public class UIFishingBookFishType : UIPlayerBasedElement
{
    [SerializeField]
    private Image backgroundRareImage;

    [SerializeField]
    private Image forgroundRareImage;

    [SerializeField]
    private Image fishIconImage;

    [SerializeField]
    private TextMeshProUGUI fishNameText;

    [SerializeField]
    private TextMeshProUGUI caughtTimesText;

    [SerializeField]
    private TextMeshProUGUI valueText;

    [SerializeField]
    private FishRarityDataScriptableObject rarityDataScriptableObject;

    private AssetReference assetReference;

    /// <summary>
    /// Marks that Set has run, so later calls return at once and the entry is filled only once.
    /// </summary>
    private bool bSet;

    private void OnDestroy()
    {
        if (assetReference != null)
        {
            // Only caught entries assign the reference, so only those loads are released here.
            AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
        }
    }

    public void Set(FishCatchableScriptableObject catchableScriptableObject, FishingCaughtData fishingCaughtData)
    {
        if (bSet)
        {
            return;
        }

        // Null caught data and a zero count both mean the fish has not been caught.
        bool bCaughted = fishingCaughtData != null && fishingCaughtData.caughtCount > 0;

        bSet = true;
        // Rarity colours come from the serialized table, keyed by the catchable's rarity. With no
        // matching entry nothing is filled and an error is logged instead.
        FishRarityData fishRarityData = rarityDataScriptableObject.GetFishRarityData(catchableScriptableObject.GetRarity());

        if (fishRarityData != null)
        {
            if (backgroundRareImage)
            {
                backgroundRareImage.color = fishRarityData.backgroundUIColor;
            }

            if (forgroundRareImage)
            {
                forgroundRareImage.color = fishRarityData.forgroundUIColor;
            }

            if (fishIconImage)
            {
                fishIconImage.sprite = catchableScriptableObject.GetIcon();

                if (!bCaughted)
                {
                    // A black tint turns the icon into a silhouette for fish that have not been
                    // caught.
                    fishIconImage.color = Color.black;
                }
            }

            if (fishNameText)
            {
                if (bCaughted)
                {
                    fishNameText.text = catchableScriptableObject.GetFishTitle();
                }
                else
                {
                    fishNameText.text = "???";
                }
            }

            if (caughtTimesText)
            {
                if (bCaughted)
                {
                    caughtTimesText.text = "Caught " + fishingCaughtData.caughtCount;
                }
                else
                {
                    caughtTimesText.text = "???";
                }
            }

            if (bCaughted)
            {
                // Kept in the field so OnDestroy can release the same reference later.
                assetReference = catchableScriptableObject.GetDynamicPrefab();

                AddressablesManager.LoadAssetAsync_Fix(assetReference, (x) =>
                {
                    if (valueText)
                    {
                        GameObject prefab = x as GameObject;

                        // The loaded object is read as a prefab, and its MoneyBag raw amount gives
                        // the shown value; a raw amount of 25 reads as "Value $25".
                        if (prefab)
                        {
                            MoneyBag moneyBag = prefab.GetComponent<MoneyBag>();

                            if (moneyBag)
                            {
                                valueText.text = "Value $" + moneyBag.GetMoneyRaw();
                            }
                        }
                    }
                });
            }
            else
            {
                valueText.text = "???";
            }
        }
        else
        {
            Debug.LogError("No rarity data for " + catchableScriptableObject.name);
        }
    }
}
