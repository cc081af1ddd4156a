/*
 * Fades a RawImage overlay by animating the shader float _FadeValue on a per-instance copy of its
 * material. Fade_In tints and enables the image and ramps the value from 0 to 1 over the given
 * seconds. Fade_Out ramps it from 1 to 0 and then disables the image, and Fade_In_Out chains the
 * two through onComplete. One fade coroutine runs at a time: starting any fade stops the running
 * one, whose onComplete then never fires.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteAlways]
[ExecuteInEditMode]
public class UIPlayerBasedEffectsFade : UIPlayerBasedElement
{
    [SerializeField] private RawImage image = null;
    /// <summary>
    /// Reset to 0 in Awake.
    /// </summary>
    [SerializeField, Range(0.0f, 1.0f)] private float editorFade = 0.0f;

    /// <summary>
    /// Created only in play mode. ExecuteAlways also runs Awake in the editor, where this stays
    /// null.
    /// </summary>
    private Material effectMaterial = null;
    private Coroutine fadeCoroutine = null;
    /// <summary>
    /// The property ID is cached once so per-frame SetFloat calls avoid a string lookup.
    /// </summary>
    private static int Shader_FadeValue_ID = Shader.PropertyToID("_FadeValue");

    protected override void Awake()
    {
        base.Awake();

        editorFade = 0.0f;
        if (Application.isPlaying)
        {
            if (image)
            {
                // Copying the material keeps _FadeValue changes off the shared material asset. The
                // image then stays disabled until a fade-in enables it.
                effectMaterial = new Material(image.material);
                image.material = effectMaterial;
                image.enabled = false;
            }
        }
    }

    private void OnValidate()
    {
    }

    public void Fade_In_Out(float fadeInSeconds, float fadeOutSeconds, Color color, System.Action onComplete = null)
    {
        Fade_In(fadeInSeconds, color, () =>
        {
            // The fade-out starts only when the fade-in completes. If another fade interrupts the
            // fade-in, neither the fade-out nor onComplete runs.
            Fade_Out(fadeOutSeconds, onComplete);
        });
    }

    public void Fade_In(float seconds, Color color, System.Action onComplete = null)
    {
        if (fadeCoroutine != null)
        {
            // Stopping the old coroutine keeps two loops from writing _FadeValue at once.
            StopCoroutine(fadeCoroutine);
        }

        fadeCoroutine = StartCoroutine(Fade_In_Enumerator(seconds, color, onComplete));
    }

    public void Fade_Out(float seconds, System.Action onComplete = null)
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        fadeCoroutine = StartCoroutine(Fade_Out_Enumerator(seconds, onComplete));
    }

    private IEnumerator Fade_In_Enumerator(float seconds, Color color, System.Action onComplete = null)
    {
        float currentTime = Time.time;
        float currentPercent = 0.0f;

        if (image)
        {
            image.color = color;
            effectMaterial.SetFloat(Shader_FadeValue_ID, 0.0f);
            image.enabled = true;
        }

        if (effectMaterial)
        {
            // Progress is computed after each yield and follows scaled Time.time, so it stalls
            // while Time.timeScale is 0.
            while (currentPercent <= 1.0f)
            {
                yield return null;
                // Example with seconds 0.5 and a start at time 10: at 10.3 the value is 0.6; at
                // 10.55 it is 1.1, which is written and then ends the loop, so the last value can
                // exceed 1.
                currentPercent = (Time.time - currentTime) / seconds;
                effectMaterial.SetFloat(Shader_FadeValue_ID, currentPercent);
            }
        }
        // The handle is cleared before onComplete, so a callback that starts a new fade, as
        // Fade_In_Out does, doesn't stop the coroutine that is still running.
        fadeCoroutine = null;
        onComplete?.Invoke();
    }

    private IEnumerator Fade_Out_Enumerator(float seconds, System.Action onComplete = null)
    {
        float currentTime = Time.time;
        float currentPercent = 0.0f;

        if (effectMaterial)
        {
            while (currentPercent <= 1.0f)
            {
                yield return null;
                currentPercent = (Time.time - currentTime) / seconds;
                // This writes the inverse of progress: progress 0.25 gives 0.75, and the final
                // frame can go slightly below 0.
                effectMaterial.SetFloat(Shader_FadeValue_ID, 1.0f - currentPercent);
            }
        }

        if (image)
        {
            // The image is disabled even when no material exists.
            image.enabled = false;
        }

        fadeCoroutine = null;
        onComplete?.Invoke();
    }
}
