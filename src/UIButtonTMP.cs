/*
 * Tints the child TextMeshPro label to a color for each state whenever the sibling
 * UIButtonStateCallback changes state, fading over 0.1 seconds of unscaled time. Each state change
 * stops the running fade and starts a new one from the label's current color, so fades replace
 * each other instead of stacking.
 */
using System.Collections;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(UIButtonStateCallback))]
public class UIButtonTMP : MonoBehaviour
{
    private const float TextAnimationSeconds = 0.1f;

    [SerializeField] private Color disabledTextColor;
    [SerializeField] private Color normalTextColor;
    [SerializeField] private Color pressedTextColor;
    [SerializeField] private Color highlightedTextColor;
    [SerializeField] private Color selectedTextColor;

    private Coroutine lerpTextColorCoroutine;
    private TextMeshProUGUI textMeshPro;

    void Awake()
    {
        UIButtonStateCallback stateCallback = GetComponent<UIButtonStateCallback>();
        // Subscribed in Awake and never removed. RequireComponent keeps the button on the same
        // GameObject as this component.
        stateCallback.stateCallback += StateCallback;
    }

    /// <summary>
    /// The bInstant flag is not used, so instant transitions fade as well.
    /// </summary>
    private void StateCallback(UISelectionState state, bool bInstant)
    {
        if (!textMeshPro)
        {
            // Found on first use and then cached.
            textMeshPro = GetComponentInChildren<TextMeshProUGUI>();
        }

        if (lerpTextColorCoroutine != null)
        {
            StopCoroutine(lerpTextColorCoroutine);
            lerpTextColorCoroutine = null;
        }

        switch (state)
        {
            case UISelectionState.Disabled:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, disabledTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Normal:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, normalTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Pressed:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, pressedTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Highlighted:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, highlightedTextColor, TextAnimationSeconds));
                break;
            case UISelectionState.Selected:
                lerpTextColorCoroutine = StartCoroutine(LerpTextColor(textMeshPro, selectedTextColor, TextAnimationSeconds));
                break;
        }
    }

    private IEnumerator LerpTextColor(TextMeshProUGUI text, Color toColor, float seconds)
    {
        // Starts from the current color, which may be partway through a fade that was stopped.
        Color fromColor = text.color;
        float time = Time.unscaledTime;
        float percentage = 0;

        // Runs until percentage passes 1. Color.Lerp clamps t, so the last step lands exactly on
        // toColor. For example, at 60 fps a 0.1 s fade takes about six or seven frames.
        while (percentage <= 1)
        {
            yield return null;
            // Unscaled time keeps the fade running while Time.timeScale is zero.
            percentage = (Time.unscaledTime - time) / seconds;
            text.color = Color.Lerp(fromColor, toColor, percentage);
        }
    }
}
