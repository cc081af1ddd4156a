/*
 * Shows a timed unlock banner whose sprite and caption come from a key-value pair. Show plays the
 * Show animation and an FMOD one-shot, then passes ShowTime (3 seconds) to the inherited Hide
 * overload. Hide itself only raises the animator's Hide trigger.
 */
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptUnlockNotification : UIPlayerBasedElement
{
    const float ShowTime = 3.0f;

    [SerializeField]
    private Image unlockImage = null;

    [SerializeField]
    private TextMeshProUGUI unlockText = null;

    [SerializeField, EventRef]
    private string showSound = "event:/UI/UI_Unlock";

    private Animator animator = null;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    public void Show(KeyValuePair<Sprite,string> unlock)
    {
        // Shows first, then fills the image and text, which are both optional.
        Show();

        if (unlockImage)
        {
            unlockImage.sprite = unlock.Key;
        }

        if (unlockText)
        {
            unlockText.text = unlock.Value;
        }
    }

    public override void Show()
    {
        base.Show();

        // No null check here, because RequireComponent keeps an Animator on this object.
        animator.SetTrigger("Show");
        RuntimeManager.PlayOneShot(showSound);
        Hide(ShowTime);
    }

    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }
}
