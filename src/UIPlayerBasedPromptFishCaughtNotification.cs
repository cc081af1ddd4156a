/*
 * Timed notification for a caught fish. Show(fish) first runs the parameterless Show, which fires
 * the animator's Show trigger, plays a sound and schedules a hide after ShowTime. It then fills
 * the title, icon and rarity colors. Hide only fires the animator's Hide trigger and does not call
 * base.Hide.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using FMODUnity;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptFishCaughtNotification : UIPlayerBasedElement
{
    private const float ShowTime = 3.0f;

    [SerializeField]
    private Image iconImage;

    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private Image iconRareBackground;

    [SerializeField]
    private Image iconRareForground;

    [SerializeField]
    private FishRarityDataScriptableObject rarityDataScriptableObject;

    [SerializeField]
    [EventRef]
    private string showSound = "event:/UI/UI_Unlock";

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    public void Show(FishCatchableScriptableObject fishCatchable)
    {
        // Shown first, then filled within the same call, so the content is set before the next
        // frame renders.
        Show();

        if (fishCatchable)
        {
            if(rarityDataScriptableObject)
            {
                // Colors come from the rarity entry for this fish; if no entry is found, the
                // previous colors stay.
                FishRarityData rarityData = rarityDataScriptableObject.GetFishRarityData(fishCatchable.GetRarity());
                if (rarityData != null)
                {
                    if (iconRareBackground)
                    {
                        iconRareBackground.color = rarityData.backgroundUIColor;
                    }
                    if (iconRareForground)
                    {
                        iconRareForground.color = rarityData.forgroundUIColor;
                    }
                }
            }

            if (titleText)
            {
                titleText.text = fishCatchable.GetFishTitle();
            }
            if(iconImage)
            {
                iconImage.sprite = fishCatchable.GetIcon();
            }
        }
    }

    public override void Show()
    {
        base.Show();
        animator.SetTrigger("Show");
        if (!string.IsNullOrEmpty(showSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(showSound);
        }
        // Schedules the base delayed hide using ShowTime, 3.0.
        Hide(ShowTime);
    }

    /// <summary>
    /// Hiding here means only the animator's Hide trigger.
    /// </summary>
    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }

}
