/*
 * Holds the prompt and notification elements of one player's UI. It forwards show and hide calls
 * to the basic prompt and the pet slot picker when they are assigned, and exposes the
 * notifications through getters. Awake force-hides the prompt, the picker, the unlock notification
 * and both job notifications; the fish-caught and mission notifications are not force-hidden here.
 * Each forwarding method does nothing when its element is unassigned.
 */
using TMPro;
using UnityEngine;

public class UIPlayerBasedPromptCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedPromptBasicPrompt basicPrompt;

    [SerializeField]
    private UIPlayerBasedPromptPetSlotPicker petSlotPicker;

    [SerializeField]
    private UIPlayerBasedPromptUnlockNotification unlockNotification;

    [SerializeField]
    private UIPlayerBasedPromptFishCaughtNotification fishCaughtNotification;

    [SerializeField]
    private UIPlayerBasedPromptMissionInfoNotification missionStartedNotification;

    [SerializeField]
    private UIPlayerBasedPromptMissionInfoNotification missionCompletedNotification;

    [SerializeField]
    private UIPlayerBasedPromptSimpleNotification jobCompleteNotification;

    [SerializeField]
    private UIPlayerBasedPromptSimpleNotification jobFailedNotification;

    protected override void Awake()
    {
        base.Awake();

        // Null-conditional calls skip references left unassigned in the inspector.
        unlockNotification?.ForceHide();
        basicPrompt?.ForceHide();
        petSlotPicker?.ForceHide();

        jobCompleteNotification?.ForceHide();
        jobFailedNotification?.ForceHide();
    }

    /// <summary>
    /// Forwards to the basic prompt, which shows nothing if actions is null.
    /// </summary>
    public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
    {
        if (basicPrompt)
        {
            basicPrompt.ShowPrompt(title, description, actions);
        }
    }

    public void HidePrompt()
    {
        if (basicPrompt)
        {
            basicPrompt.HidePrompt();
        }
    }

    /// <summary>
    /// The cancel callback is optional and defaults to null.
    /// </summary>
    public void ShowPetPicker(string title, UIPlayerBasedPromptPetSlotPicker.OnSlotButtonClickedDelegate onSlotButtonClicked, UIPlayerBasedPromptPetSlotPicker.OnCancelButtonClickedDelegate onCancelButtonClicked = null)
    {
        if (petSlotPicker)
        {
            petSlotPicker.ShowPetSlotPicker(title, onSlotButtonClicked, onCancelButtonClicked);
        }
    }

    public void HidePetPicker()
    {
        if (petSlotPicker)
        {
            petSlotPicker.HidePetSlotPicker();
        }
    }

    public UIPlayerBasedPromptPetSlotPicker GetPetSlotPicker()
    {
        return this.petSlotPicker;
    }

    public UIPlayerBasedPromptUnlockNotification GetUnlockNotification()
    {
        return this.unlockNotification;
    }

    public UIPlayerBasedPromptFishCaughtNotification GetFishCaughtNotification()
    {
        return this.fishCaughtNotification;
    }

    /// <summary>
    /// Started and completed notifications share a type but are separate serialized instances.
    /// </summary>
    public UIPlayerBasedPromptMissionInfoNotification GetMissionStartedNotfication()
    {
        return this.missionStartedNotification;
    }

    public UIPlayerBasedPromptMissionInfoNotification GetMissionCompletedNotfication()
    {
        return this.missionCompletedNotification;
    }

    public UIPlayerBasedPromptSimpleNotification GetJobCompleteNotification()
    {
        return this.jobCompleteNotification;
    }

    public UIPlayerBasedPromptSimpleNotification GetJobFailedNotification()
    {
        return this.jobFailedNotification;
    }

}
