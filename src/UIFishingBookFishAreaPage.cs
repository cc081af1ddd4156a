/*
 * Fills one fishing-book page with an area's icon and title, and acts as the parent for fish
 * entries created on it. Passing null hides the area header, but the page still accepts entries.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIFishingBookFishAreaPage : MonoBehaviour
{
    [SerializeField]
    private Transform fishAreaTransform;

    [SerializeField]
    private Image fishAreaImage;

    [SerializeField]
    private TextMeshProUGUI fishAreaTitle;

    [SerializeField]
    private Transform fishTypesContent;

    public void SetFishArea(FishAreaScriptableObject fishAreaScriptableObject)
    {
        if (fishAreaTransform)
        {
            // A Unity object converts to bool, so a null area hides this block.
            fishAreaTransform.gameObject.SetActive(fishAreaScriptableObject);
        }

        if (fishAreaScriptableObject)
        {
            if (fishAreaImage)
            {
                fishAreaImage.sprite = fishAreaScriptableObject.GetAreaIcon();
            }

            if (fishAreaTitle)
            {
                fishAreaTitle.text = fishAreaScriptableObject.GetTitleText();
            }
        }
    }

    public GameObject CreateUI(GameObject prefab)
    {
        // Passing false keeps the prefab's local layout values under the content parent.
        return Instantiate(prefab, fishTypesContent, false);
    }
}
