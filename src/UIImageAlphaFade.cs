/*
 * Fades an Image's alpha from 0 to 1 or from 1 to 0 over a set time, and restarts whenever the
 * component is enabled or a new state is set. SetAlphaFadeState snaps the alpha to the start value
 * and records the start time. Update then lerps toward the end value each frame and, once nearly
 * done, stops and raises onAlphaFadeFinished.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class UIImageAlphaFade : MonoBehaviour
{
    public enum UIImageAlphaFadeState
    {
        None,
        ToFullAlpha,
        ToNoAlpha,
    }

    public System.Action onAlphaFadeFinished;

    [SerializeField] private float time = 1.0f;
    /// <summary>
    /// Serialized, so the fade chosen in the inspector plays again on every enable.
    /// </summary>
    [SerializeField] private UIImageAlphaFadeState alphaState;

    private Image image;
    private float fadeStartTime;
    private bool bIsRunning;

    private void Awake()
    {
        image = GetComponent<Image>();
    }

    private void OnEnable()
    {
        SetAlphaFadeState(alphaState);
    }

    void Update()
    {
        if (bIsRunning && image && (alphaState != UIImageAlphaFadeState.None))
        {
            Color color = image.color;

            // Uses scaled Time.time, so the fade pauses with timeScale. For example, time 2 with
            // 1.5 s elapsed gives percent 0.75, which is alpha 0.75 when fading in.
            float percent = Mathf.Clamp01((Time.time - fadeStartTime) / time);

            switch (alphaState)
            {
                case UIImageAlphaFadeState.ToFullAlpha:
                    color.a = Mathf.Lerp(0, 1, percent);
                    break;
                case UIImageAlphaFadeState.ToNoAlpha:
                    color.a = Mathf.Lerp(1, 0, percent);
                    break;
            }

            // The fade counts as done at 0.99; that frame's alpha is written below as computed,
            // not snapped to the end value.
            if (percent >= 0.99f)
            {
                bIsRunning = false;
                onAlphaFadeFinished?.Invoke();
            }

            image.color = color;
        }
    }

    public void SetAlphaFadeStateOverride(UIImageAlphaFadeState alphaState, float time)
    {
        // The new duration stays in place for later fades as well.
        this.time = time;
        SetAlphaFadeState(alphaState);
    }

    public void SetAlphaFadeState(UIImageAlphaFadeState alphaState)
    {
        this.alphaState = alphaState;
        fadeStartTime = Time.time;
        bIsRunning = true;
        // For None the alpha is left as it is. bIsRunning is still set and stays true, because
        // Update skips None.
        switch (alphaState)
        {
            case UIImageAlphaFadeState.ToFullAlpha:
                SetAlpha(0);
                break;
            case UIImageAlphaFadeState.ToNoAlpha:
                SetAlpha(1);
                break;
        }
    }

    private void SetAlpha(float alpha)
    {
        if (image)
        {
            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }
    }

    public bool IsRunning()
    {
        return bIsRunning;
    }
}
