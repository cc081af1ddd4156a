/*
 * Shows up to three layered sprites for one ordered scoop.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class IceCreamOrderDisplayOrderScoop : MonoBehaviour
{
    [SerializeField]
    private Image scoopImage;

    [SerializeField]
    private Image sauceImage;

    [SerializeField]
    private Image sprinklesImage;

    public void Set(Sprite scoopSprite, Sprite sauceSprite, Sprite sprinklesSprite)
    {
        if (scoopImage)
        {
            // The assignment yields the sprite, and a Unity object converts to false when null, so
            // passing null both clears and hides the image.
            scoopImage.enabled = (scoopImage.sprite = scoopSprite);
        }

        if (sauceImage)
        {
            sauceImage.enabled = (sauceImage.sprite = sauceSprite);
        }

        if (sprinklesImage)
        {
            sprinklesImage.enabled = (sprinklesImage.sprite = sprinklesSprite);
        }
    }
}
