/*
 * Turns a Button into a two-state checkbox. Each click swaps the Button's image and its
 * sprite-state set between a checked group and an unchecked group. Every state change goes through
 * SetChecked, which refreshes the sprites and raises onCheckboxUpdated. OnValidate also calls it,
 * and the component runs in edit mode, so inspector edits show at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class UIButtonCheckbox : MonoBehaviour
{
    public System.Action<bool> onCheckboxUpdated;

    [SerializeField] private Sprite checkedDefault;
    [SerializeField] private Sprite checkedSelected;
    [SerializeField] private Sprite checkedHighlighted;
    [SerializeField] private Sprite checkedPressed;
    [SerializeField] private Sprite checkedDisabled;

    [SerializeField] private Sprite uncheckedDefault;
    [SerializeField] private Sprite uncheckedSelected;
    [SerializeField] private Sprite uncheckedHighlighted;
    [SerializeField] private Sprite uncheckedPressed;
    [SerializeField] private Sprite uncheckedDisabled;
    /// <summary>
    /// Serialized current state, changed only through SetChecked.
    /// </summary>
    [SerializeField] private bool bChecked;

    private Button button;

    private void Awake()
    {
        ButtonCheck();
    }

    /// <summary>
    /// Finds the Button on first use and adds the click listener once. SetChecked also calls it
    /// because OnValidate may call SetChecked when Awake has not run yet.
    /// </summary>
    private void ButtonCheck()
    {
        if (!button)
        {
            button = GetComponent<Button>();
            if (button)
            {
                button.onClick.AddListener(OnButtonPressed);
            }
        }
    }

    /// <summary>
    /// Reapplies the sprites and fires onCheckboxUpdated whenever inspector values change.
    /// </summary>
    private void OnValidate()
    {
        SetChecked(bChecked);
    }

    private void OnButtonPressed()
    {
        SetChecked(!bChecked);
    }

    public void SetChecked(bool bChecked)
    {
        ButtonCheck();
        this.bChecked = bChecked;
        if (button)
        {
            // SpriteState is a struct, so this copy is edited and then written back to the button
            // after the branch.
            SpriteState spriteState = button.spriteState;


            if (bChecked)
            {
                if (button.image)
                {
                    button.image.sprite = checkedDefault;
                }
                spriteState.pressedSprite = checkedPressed;
                spriteState.selectedSprite = checkedSelected;
                spriteState.disabledSprite = checkedDisabled;
                spriteState.highlightedSprite = checkedHighlighted;
            }
            else
            {
                if (button.image)
                {
                    button.image.sprite = uncheckedDefault;
                }
                spriteState.pressedSprite = uncheckedPressed;
                spriteState.selectedSprite = uncheckedSelected;
                spriteState.disabledSprite = uncheckedDisabled;
                spriteState.highlightedSprite = uncheckedHighlighted;
            }
            button.spriteState = spriteState;
        }

        // Fires even when the state did not change, and even when no Button was found.
        onCheckboxUpdated?.Invoke(bChecked);
    }
}
