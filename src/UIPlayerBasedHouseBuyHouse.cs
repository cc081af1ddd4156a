/*
 * Panel for buying or selling the house behind a BuyHouseSign. Show(sign) stores the sign, shows
 * the cursor, turns gameplay input off and shows the money display locked with this panel as the
 * handle. It then sets each button's interactable state from the player's money and from the
 * houses the unlocker already holds. Hide reverses this, unlocking the money display with the same
 * handle and clearing the sign. Buy and Cancel call the sign directly with the player controller;
 * Sell first opens a confirmation prompt.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedHouseBuyHouse : UIPlayerBasedElement
{
    [SerializeField]
    private Button buyButton;
    [SerializeField]
    private Button sellButton;
    [SerializeField]
    private Button cancelButton;
    [SerializeField]
    private TextMeshProUGUI moneyText;

    private BuyHouseSign houseSign;

    protected override void Awake()
    {
        base.Awake();

        if (buyButton)
        {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }
        if (sellButton)
        {
            sellButton.onClick.AddListener(OnSellButtonClicked);
        }
        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }
    }

    public void Show(BuyHouseSign houseSign)
    {
        // Kept for the button handlers and cleared in Hide.
        this.houseSign = houseSign;

        Show();

        BuyableHouse buyableHouse = houseSign.GetBuyableHouse();
        // Without a house the panel stays open with its buttons in their previous states.
        if (!buyableHouse)
            return;

        // Stays 0 when there is no player controller or employment component, which disables Buy
        // unless the house accepts 0.
        int money = 0;

        if (playerController)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                money = playerControllerEmployment.GetLocalMoney();
            }
        }

        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();

        bool isBought = unlocker && unlocker.IsHouseUnlocked(buyableHouse);
        // Owning any house blocks buying. Example: a player who owns one house and opens another
        // house's sign gets Buy disabled and Sell disabled, because isBought is false.
        bool hasBought = unlocker && unlocker.GetHousesUnlockedCount() >= 1;

        if (buyButton)
        {
            // Buy needs enough money, this house not yet owned and no other house owned.
            buyButton.interactable = buyableHouse && buyableHouse.IsEnoughMoney(money) && !isBought && !hasBought;
        }

        if (cancelButton)
        {
            // Re-enabled on every Show because OnCancelButtonClicked disables it.
            cancelButton.interactable = true;
        }

        if (moneyText)
        {
            moneyText.text = "$" + buyableHouse.GetHousePrice();
        }

        if (sellButton)
        {
            // Sell is only offered for the house the player already owns.
            sellButton.interactable = isBought;
        }
    }

    public override void Show()
    {
        base.Show();

        SetCursorVisible(true);
        SetGameplayInputEnabled(false);

        UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (uiGameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = uiGameplayCanvas.GetGenericCanvas();

            if (genericCanvas)
            {
                // This panel is the lock handle, so the money stays visible while the panel is
                // open; Hide unlocks with the same object.
                genericCanvas.ShowMoney(this);
            }
        }
    }

    public override void Hide()
    {
        base.Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (uiGameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas genericCanvas = uiGameplayCanvas.GetGenericCanvas();
            if (genericCanvas)
            {
                genericCanvas.HideMoney(this);
            }
        }

        // With the sign cleared, the Buy and Cancel handlers do nothing after hiding.
        houseSign = null;
    }

    private void OnBuyButtonClicked()
    {
        if (houseSign)
        {
            houseSign.Buy(GetPlayerController());
        }

        if (buyButton)
        {
            // Stays disabled until the next Show(sign) recomputes it.
            buyButton.interactable = false;
        }
    }

    private void OnSellButtonClicked()
    {
        if (playerBasedUI)
        {
            UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
            if (promptCanvas)
            {
                BuyableHouse buyableHouse = houseSign.GetBuyableHouse();
                if (buyableHouse)
                {
                    // Confirming calls SellHouse; the Cancel button carries no action.
                    promptCanvas.ShowPrompt("Sell House", "Are you sure you want to sell your house for $" + buyableHouse.GetHouseSellPrice(), new PromptButtonAction("Sell", SellHouse), new PromptButtonAction("Cancel", null));
                }
            }
        }
    }

    private void SellHouse()
    {
        if (houseSign)
        {
            houseSign.Sell(GetPlayerController());
        }

        if (sellButton)
        {
            // Stays disabled until the next Show(sign) recomputes it.
            sellButton.interactable = false;
        }
    }

    private void OnCancelButtonClicked()
    {
        if (houseSign)
        {
            houseSign.Cancel(GetPlayerController());
        }

        if (cancelButton)
        {
            cancelButton.interactable = false;
        }
    }
}
