/*
 * Plays FMOD one-shot sounds for a UI element: a hover sound on pointer enter or selection, and a
 * submit sound on click or submit. Each handler first returns early if the nearest CanvasGroup on
 * this object or a parent, or a Button on this object, is not interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIButtonSound : MonoBehaviour, IPointerEnterHandler, ISelectHandler, ISubmitHandler, IPointerClickHandler
{
    [SerializeField, FMODUnity.EventRef] private string submitSound = "event:/UI/UI_ButtonClick";
    [SerializeField, FMODUnity.EventRef] private string hoverSelectedSound = "event:/UI/UI_ButtonHover";

    private CanvasGroup canvasGroup;
    private Button button;

    private void Awake()
    {
        button = GetComponent<Button>();
        // Only the nearest CanvasGroup is read; the interactable flags of outer groups are not
        // checked here.
        canvasGroup = GetComponentInParent<CanvasGroup>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlayHover();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlayHover();
    }

    /// <summary>
    /// Keyboard or gamepad submit. Mouse clicks arrive through OnPointerClick instead.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlaySubmit();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (canvasGroup && !canvasGroup.interactable)
        {
            return;
        }

        if (button && !button.interactable)
        {
            return;
        }

        PlaySubmit();
    }

    /// <summary>
    /// Public so other code can play the sound directly. This path skips the interactable checks,
    /// and a null or empty path plays nothing.
    /// </summary>
    public void PlaySubmit()
    {
        if (submitSound != null && submitSound.Length > 0)
        {
            FMODUnity.RuntimeManager.PlayOneShot(submitSound);
        }
    }

    public void PlayHover()
    {
        if (hoverSelectedSound != null && hoverSelectedSound.Length > 0)
        {
            FMODUnity.RuntimeManager.PlayOneShot(hoverSelectedSound);
        }
    }
}
