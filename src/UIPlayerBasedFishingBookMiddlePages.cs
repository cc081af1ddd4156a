/*
 * Builds the fishing-book spreads for each displayable fish area when the book canvas raises its
 * middle-pages event. For each area it takes the catchables sorted by rarity, skips the ignored
 * rarities, and looks up caught counts from the first active fishing mission. It then fills
 * spreads recursively: the first spread puts the area header and up to leftPageMaxTypes entries on
 * the left and up to rightPageMaxTypes on the right. Later spreads drop the header and use the
 * larger right-page capacity on both pages until every catchable is placed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedFishingBookMiddlePages : MonoBehaviour
{
    /// <summary>
    /// The left page holds fewer entries because, on an area's first spread, it also carries the
    /// area header.
    /// </summary>
    [SerializeField]
    private int leftPageMaxTypes = 4;

    [SerializeField]
    private int rightPageMaxTypes = 6;

    [SerializeField]
    private UIFishingBookFishType fishTypePrefab;

    [SerializeField]
    private UIFishingBookFishAreaPage pagePrefab;

    /// <summary>
    /// Catchables with these rarities are left out of the book.
    /// </summary>
    [SerializeField]
    private FishCatchableRarity[] ignoreRaritys;

    private void Awake()
    {
        UIPlayerBasedBookCanvas bookCanvas = GetComponent<UIPlayerBasedBookCanvas>();

        if(bookCanvas)
        {
            // The handler is attached only when a book canvas sits on the same object; otherwise
            // no pages are built.
            bookCanvas.onCreateMiddlePages += OnCreateMiddlePages;
        }
    }

    private void OnCreateMiddlePages(UIPlayerBasedBookCanvas bookCanvas, List<UIBookDataInstance> pages)
    {
        // Both prefabs are required, because every spread and every entry is instantiated from
        // them.
        if(!fishTypePrefab)
        {
            return;
        }

        if (!pagePrefab)
        {
            return;
        }

        FishAreaScriptableObject[] fishAreaScriptableObjects = UnitySingleton<FishingSystem>.Instance.GetAllFishingArea();
        List<FishAreaScriptableObject> addedAreas = new List<FishAreaScriptableObject>();

        for (int i = 0; i < fishAreaScriptableObjects.Length; i++)
        {
            FishAreaScriptableObject fishAreaScriptableObject = fishAreaScriptableObjects[i];

            if (fishAreaScriptableObject)
            {
                if (fishAreaScriptableObject.ShouldDisplayInFishingBook())
                {
                    // Duplicate area entries in the list are built only once.
                    if (!addedAreas.Contains(fishAreaScriptableObject))
                    {
                        addedAreas.Add(fishAreaScriptableObject);

                        CreateFishAreaFishTypes(fishAreaScriptableObject, bookCanvas, pages);
                    }
                }
            }
        }
    }

    private void CreateFishAreaFishTypes(FishAreaScriptableObject fishAreaScriptableObject, 
        UIPlayerBasedBookCanvas bookCanvas, 
        List<UIBookDataInstance> pages)
    {
        // get all catchables from area, sort them by rarity
        FishCatchableScriptableObject[] catchablesSorted = fishAreaScriptableObject.GetSortedCatchables(true, ignoreRaritys);

        if(catchablesSorted.Length == 0)
        {
            // no catchable
            return;
        }

        // With no active fishing mission, every entry gets null caught data and is shown as
        // unknown.
        WorldMissionFishing fishingMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionFishing>();

        // loop through catchables and add to pages
        AddFishesToBook(0,
            fishingMission,
            fishAreaScriptableObject,
            catchablesSorted,
            bookCanvas,
            pages,
            true);
    }

    /// <summary>
    /// Adds one spread starting at startIndex and calls itself until the list is used up. For
    /// example, with 13 catchables and capacities 4 and 6, the first spread shows 0–3 with the
    /// header on the left and 4–9 on the right. The second spread shows 10–12 on its left page and
    /// leaves its right page empty.
    /// </summary>
    private void AddFishesToBook(int startIndex, 
        WorldMissionFishing worldMissionFishing,
        FishAreaScriptableObject fishAreaScriptableObject, 
        FishCatchableScriptableObject[] catchablesSorted, 
        UIPlayerBasedBookCanvas bookCanvas, 
        List<UIBookDataInstance> pages, 
        bool bShowFishAreaOnLeftPage = true)
    {
        int leftPageTypes = leftPageMaxTypes;
        int rightPageTypes = rightPageMaxTypes;

        UIBookDataInstance pageInstance = new UIBookDataInstance();

        pageInstance.leftPageInstance = bookCanvas.CreatePage(pagePrefab.gameObject);
        pageInstance.rightPageInstance = bookCanvas.CreatePage(pagePrefab.gameObject);

        UIFishingBookFishAreaPage leftPageAreaUI = pageInstance.leftPageInstance.GetComponent<UIFishingBookFishAreaPage>();
        UIFishingBookFishAreaPage rightPageAreaUI = pageInstance.rightPageInstance.GetComponent<UIFishingBookFishAreaPage>();

        if (bShowFishAreaOnLeftPage)
        {
            leftPageAreaUI.SetFishArea(fishAreaScriptableObject);
        }
        else
        {
            // On follow-up spreads the left page has no header, so it takes the right page's
            // capacity.
            leftPageAreaUI.SetFishArea(null);

            leftPageTypes = rightPageTypes;
        }

        // The right page never shows the area header.
        rightPageAreaUI.SetFishArea(null);

        int index = startIndex;
        int remain = catchablesSorted.Length - startIndex;
        // The end index is capped by the number of items left, so a short tail fills only part of
        // the page.
        int leftEndIndex = startIndex + (remain > leftPageTypes ? leftPageTypes : remain);

        for (; index < leftEndIndex; index++)
        {
            GameObject fishTypeInstance = leftPageAreaUI.CreateUI(fishTypePrefab.gameObject);

            if (fishTypeInstance)
            {
                UIFishingBookFishType fishingFishTypeUI = fishTypeInstance.GetComponent<UIFishingBookFishType>();

                if (fishingFishTypeUI)
                {
                    fishingFishTypeUI.Set(catchablesSorted[index], worldMissionFishing ? worldMissionFishing.GetCaughtData(catchablesSorted[index].GetAssetid()) : null);
                }
            }
        }

        // Since the left loop ends at leftEndIndex, index and startIndex agree again here.
        startIndex = leftEndIndex;
        remain = catchablesSorted.Length - startIndex;

        int rightEndIndex = startIndex + (remain > rightPageTypes ? rightPageTypes : remain);

        for (; index < rightEndIndex; index++)
        {
            GameObject fishTypeInstance = rightPageAreaUI.CreateUI(fishTypePrefab.gameObject);

            if (fishTypeInstance)
            {
                UIFishingBookFishType fishingFishTypeUI = fishTypeInstance.GetComponent<UIFishingBookFishType>();

                if (fishingFishTypeUI)
                {
                    fishingFishTypeUI.Set(catchablesSorted[index], worldMissionFishing ? worldMissionFishing.GetCaughtData(catchablesSorted[index].GetAssetid()) : null);
                }
            }
        }

        // The spread is appended before recursing, so spreads stay in catchable order.
        pages.Add(pageInstance);

        startIndex = rightEndIndex;

        remain = catchablesSorted.Length - startIndex;

        // Exactly filling a spread, for example 10 items with 4 and 6, stops without adding an
        // empty spread.
        if (remain > 0)
        {
            AddFishesToBook(startIndex, 
                worldMissionFishing, 
                fishAreaScriptableObject, 
                catchablesSorted,
                bookCanvas, 
                pages, 
                false);
        }
    }
}
