/*
 * Lets a respawn prompt button show its own background image: RespawnButtonAction, after the base
 * prompt setup, looks up a UIRespawnButton on the button object and hands it the stored sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIRespawnButton : MonoBehaviour
{
    [SerializeField] Image backgroundImage = null;

    public void SetBackgroundSprite(Sprite backgroundSprite)
    {
        // A null sprite leaves the prefab's existing background in place.
        if (backgroundImage && backgroundSprite)
        {
            backgroundImage.sprite = backgroundSprite;
        }
    }
}

public class RespawnButtonAction : PromptButtonAction
{
    protected Sprite sprite = null;

    public RespawnButtonAction(Sprite sprite, System.Action onClicked) : base("", onClicked)
    {
        this.sprite = sprite;
    }
    public override void InitalizeButton(GameObject gameObject, Button button)
    {
        base.InitalizeButton(gameObject, button);

        UIRespawnButton extraInformation = gameObject.GetComponent<UIRespawnButton>();

        if (extraInformation)
        {
            extraInformation.SetBackgroundSprite(sprite);
        }
    }
}
