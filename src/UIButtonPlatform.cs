/*
 * Chooses the Button's sprites to match the controller the last active Rewired player used, and
 * falls back to a default set. The sprites are refreshed on Awake and whenever the UIElement base
 * reports a controller change. The first entry in platformSpriteStates whose IsUsingControls
 * accepts the controller wins.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIButtonPlatform : UIElement
{
    /// <summary>
    /// Checked in array order and the first match is used, so entry order sets priority.
    /// </summary>
    [SerializeField] private ButtonPlatformSpriteState[] platformSpriteStates;
    [SerializeField] private ButtonPlatformSpriteStateData defaultSpriteState;

    private Button button;
    private Image image;

    protected override void Awake()
    {
        base.Awake();

        button = GetComponent<Button>();
        image = GetComponent<Image>();

        UpdateControllerState();
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateControllerState();
    }

    private void UpdateControllerState()
    {
        Player lastActivePlayer = GetLastActivePlayer();
        // With no active player, the current sprites are left as they are.
        if (lastActivePlayer == null)
        {
            return;
        }
        Controller lastActiveController = lastActivePlayer.controllers.GetLastActiveController();

        ButtonPlatformSpriteState platformSpriteState = null;
        for (int i = 0; i < platformSpriteStates.Length; i++)
        {
            ButtonPlatformSpriteState currentSpriteState = platformSpriteStates[i];
            if (currentSpriteState.IsUsingControls(lastActiveController))
            {
                platformSpriteState = currentSpriteState;
                break;
            }
        }

        // When no entry matches, the default set is applied.
        if (platformSpriteState != null)
        {
            SetSpriteState(platformSpriteState.buttonSpriteState);
        }
        else
        {
            SetSpriteState(defaultSpriteState);
        }
    }

    private void SetSpriteState(ButtonPlatformSpriteStateData spriteState)
    {
        // A set with no normal sprite counts as unset and changes nothing, so an empty default
        // leaves the existing sprites in place.
        if (!spriteState.normalSprite)
        {
            return;
        }

        if (button)
        {
            // The struct is copied, edited and assigned back, because the fields of a struct
            // returned by a property cannot be changed in place.
            SpriteState state = button.spriteState;
            state.selectedSprite = spriteState.selectedSprite;
            state.pressedSprite = spriteState.pressedSprite;
            state.highlightedSprite = spriteState.highlightedSprite;
            state.disabledSprite = spriteState.disabledSprite;
            button.spriteState = state;
        }
        if (image)
        {
            image.sprite = spriteState.normalSprite;
        }
    }
}
