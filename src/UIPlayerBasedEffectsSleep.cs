using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode, ExecuteAlways]
public class UIPlayerBasedEffectsSleep : UIPlayerBasedElement
{
    [SerializeField, FMODUnity.EventRef]
    private string sound = "event:/Cutscenes/Cutscene_Sleep";

    [SerializeField]
    private RawImage sleepEffectImage;

    [SerializeField]
    private Image[] dreamImages;

    [SerializeField, Range(0f, 1f)]
    private float sleepProgress;

    [SerializeField]
    private Sprite[] dreamSprites;

    private static float SleepingTime = 3f;

    private static float DreamSegmentTime = 6f;

    public static float WaitTime = SleepingTime + DreamSegmentTime;

    private Material sleepEffectMaterial;

    private static int Shader_Sleeping_ID = Shader.PropertyToID("_Sleeping");

    private FMOD.Studio.EventInstance sleepSoundInstance;

    protected override void Awake()
    {
        base.Awake();

        sleepProgress = 0f;

        if (Application.isPlaying)
        {
            if (sleepEffectImage)
            {
                sleepEffectMaterial = new Material(sleepEffectImage.material);
                sleepEffectImage.material = sleepEffectMaterial;
                sleepEffectImage.enabled = false;

                for (int i = 0; i < dreamImages.Length; i++)
                {
                    if (dreamImages[i])
                    {
                        dreamImages[i].enabled = false;
                    }
                }
            }
        }
    }

    private void OnDestroy()
    {
        if(sleepSoundInstance.isValid())
        {
            sleepSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            sleepSoundInstance.release();
        }
    }

    private void OnValidate()
    {
#if UNITY_EDITOR
        if (!Application.isPlaying)
        {
            if (sleepEffectMaterial)
            {
                sleepEffectMaterial.SetFloat(Shader_Sleeping_ID, sleepProgress);
            }
        }
#endif
    }

    public void Sleep()
    {
        StopAllCoroutines();
        StartCoroutine(Sleep(bSleeping: true));
    }

    public void WakeUp()
    {
        StopAllCoroutines();

        if(gameObject.activeInHierarchy)
        {
            StartCoroutine(Sleep(bSleeping: false));
        }
    }

    private IEnumerator Sleep(bool bSleeping)
    {
        if(sleepSoundInstance.isValid())
        {
            sleepSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            sleepSoundInstance.release();
            sleepSoundInstance.clearHandle();
        }

        if (!bSleeping)
        {
            yield return StartCoroutine(DreamSegment_Wakeup(0.5f));

            yield return StartCoroutine(FadeSleep(bSleeping, 2f));
        }
        else
        {
            if(!string.IsNullOrEmpty(sound))
            {
                sleepSoundInstance = FMODUnity.RuntimeManager.CreateInstance(sound);
                sleepSoundInstance.start();
            }

            yield return StartCoroutine(FadeSleep(bSleeping, SleepingTime));

            yield return StartCoroutine(DreamSegment_Sleep(DreamSegmentTime));
        }
    }

    private IEnumerator DreamSegment_Sleep(float seconds)
    {
        if (dreamImages == null || dreamImages.Length == 0 || dreamSprites == null)
        {
            yield break;
        }

        if (dreamSprites.Length < dreamImages.Length)
        {
            Debug.LogError("There is not enough dream sprites");

            yield break;
        }

        float secondsPerDream = seconds / (float)(dreamImages.Length);
        float secondsPerDream_Half = secondsPerDream * 0.5f;

        List<int> chosenSpriteIndices = new List<int>();
        for (int i = 0; i < dreamImages.Length; i++)
        {
            int chosenIndex = -1;

            do
            {
                chosenIndex = UnityEngine.Random.Range(0, dreamSprites.Length);
            } while (chosenSpriteIndices.Contains(chosenIndex));

            if (dreamImages[i])
            {
                chosenSpriteIndices.Add(chosenIndex);

                dreamImages[i].sprite = dreamSprites[chosenIndex];
                dreamImages[i].enabled = false;
            }
        }

        for (int dreamIndex = 0; dreamIndex < dreamImages.Length; dreamIndex++)
        {
            Image dreamImage = dreamImages[dreamIndex];

            yield return StartCoroutine(FadeImage(dreamImage, secondsPerDream_Half, 0f, 1f, false));
            yield return StartCoroutine(FadeImage(dreamImage, secondsPerDream_Half, 1f, 0f, true));
        }
    }

    private IEnumerator DreamSegment_Wakeup(float seconds)
    {
        if (dreamImages == null || dreamImages.Length == 0)
        {
            yield break;
        }

        float[] alphaStarts = new float[dreamImages.Length];

        for (int i = 0; i < dreamImages.Length; i++)
        {
            if (dreamImages[i])
            {
                alphaStarts[i] = dreamImages[i].color.a;
            }
        }

        float time = Time.time;
        float alpha = 0f;

        while (alpha <= 1f)
        {
            yield return null;

            alpha = (Time.time - time) / seconds;

            for (int i = 0; i < dreamImages.Length; i++)
            {
                if (dreamImages[i])
                {
                    Color dreamImageColor = dreamImages[i].color;

                    dreamImageColor.a = Mathf.Lerp(alphaStarts[i], 0f, alpha);

                    dreamImages[i].color = dreamImageColor;
                }
            }
        }

        for (int i = 0; i < dreamImages.Length; i++)
        {
            if (dreamImages[i])
            {
                dreamImages[i].enabled = false;
            }
        }
    }

    private IEnumerator FadeImage(Image image, float seconds, float startAlpha, float targetAlpha, bool bDisableWhenFinished)
    {
        if (!image)
        {
            yield break;
        }

        float time = Time.time;
        float alpha = 0f;

        Color color = image.color;

        color.a = startAlpha;

        image.color = color;
        image.enabled = true;

        while (alpha <= 1f)
        {
            yield return null;

            alpha = (Time.time - time) / seconds;

            color.a = Mathf.Lerp(startAlpha, targetAlpha, alpha);

            image.color = color;
        }

        if(bDisableWhenFinished)
        {
            image.enabled = false;
        }
    }

    private IEnumerator FadeSleep(bool bSleeping, float seconds)
    {
        sleepEffectImage.enabled = true;

        float target = bSleeping ? 1f : 0f;
        float alpha = 0f;
        float time = Time.time;
        float start = sleepProgress;

        while (alpha <= 1f)
        {
            yield return null;

            alpha = (Time.time - time) / seconds;

            sleepProgress = Mathf.Lerp(start, target, alpha);
            sleepEffectMaterial.SetFloat(Shader_Sleeping_ID, sleepProgress);
        }

        if (!bSleeping)
        {
            sleepEffectImage.enabled = false;
        }
    }
}
