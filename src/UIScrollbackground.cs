/*
 * Scrolls a RawImage's texture by shifting its uvRect each frame at scrollSpeed UV units per
 * second of unscaled time, so it keeps moving while timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(RawImage))]
public class UIScrollbackground : MonoBehaviour
{
    [SerializeField] private Vector2 scrollSpeed = Vector2.one;
    RawImage rawImage;

    void Awake()
    {
        rawImage = GetComponent<RawImage>();
    }

    void Update()
    {
        if (rawImage)
        {
            Rect uvRect = rawImage.uvRect;

            // The offset grows without limit; the texture's wrap mode decides whether it repeats.
            uvRect.x += (Time.unscaledDeltaTime * scrollSpeed.x);
            uvRect.y += (Time.unscaledDeltaTime * scrollSpeed.y);

            rawImage.uvRect = uvRect;
        }
    }
}
