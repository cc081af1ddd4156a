/*
 * Shows a locked pet in the adoption shop. Show(PetShopDisplay) takes the hint sprite from the
 * pet's PetLocked, when there is one, and the pet's render texture, then opens the screen, which
 * frees the cursor and blocks gameplay input until Hide restores both. The ok button asks the
 * display to stop shopping.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedShopPetAdoptionLocked : UIPlayerBasedElement
{
    [SerializeField]
    private Button okButton;

    [SerializeField]
    private Image lockedHintImage;

    [SerializeField]
    private RawImage pet3DImage;

    private PetShopDisplay petShopDisplay;

    protected override void Awake()
    {
        base.Awake();

        if (okButton)
        {
            okButton.onClick.AddListener(OnOkButtonClicked);
        }
    }

    public void Show(PetShopDisplay petShopDisplay)
    {
        // Kept so that the ok button can end shopping on the same display.
        this.petShopDisplay = petShopDisplay;

        PetLocked petLocked = petShopDisplay.GetPetLocked();

        if (petLocked && lockedHintImage)
        {
            lockedHintImage.sprite = petLocked.GetLockedHintSprite();
        }

        if (pet3DImage)
        {
            pet3DImage.texture = petShopDisplay.GetRenderTexture();
        }

        Show();
    }

    public void Hide(PetShopDisplay petShopDisplay)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();
        SetCursorVisible(true);
        SetGameplayInputEnabled(false);
    }

    public override void Hide()
    {
        base.Hide();
        SetCursorVisible(false);
        SetGameplayInputEnabled(true);
    }

    private void OnOkButtonClicked()
    {
        if (petShopDisplay)
        {
            petShopDisplay.RequestStopShopping(playerController);
        }
    }
}
