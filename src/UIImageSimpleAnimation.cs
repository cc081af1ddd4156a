/*
 * Flip-book animation: cycles an Image through the sprites array, advancing one frame every
 * timeInterval seconds of scaled time and wrapping back to the first frame.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public class UIImageSimpleAnimation : MonoBehaviour
{
    [SerializeField] private float timeInterval = 0.1f;
    [SerializeField] private Sprite[] sprites;

    private float time = 0;
    private int spriteIndex = 0;
    private Image image;

    private void Awake()
    {
        image = GetComponent<Image>();
        SetSpriteIndex(spriteIndex);
    }

    private void Update()
    {
        // At most one frame advances per Update, so an interval shorter than a frame plays at the
        // frame rate.
        if (Time.time - time >= timeInterval)
        {
            time = Time.time;
            spriteIndex += 1;
            if (spriteIndex >= sprites.Length)
            {
                spriteIndex = 0;
            }
            SetSpriteIndex(spriteIndex);
        }
    }

    private void SetSpriteIndex(int index)
    {
        // Indices out of range are ignored; with an empty array, every index is.
        if (sprites.Length <= index)
        {
            return;
        }

        if (image)
        {
            image.sprite = sprites[index];
        }
    }
}
