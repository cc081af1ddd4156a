/*
 * Wraps the buy-house panel, hiding it at start and forwarding show requests with the sign that
 * opened it, and hide requests.
 */
using UnityEngine;

public class UIPlayerBasedGameplayHouseCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedHouseBuyHouse buyHouse;

    protected override void Awake()
    {
        base.Awake();

        buyHouse?.ForceHide();
    }

    public void ShowBuyHouse(BuyHouseSign houseSign)
    {
        if (buyHouse)
        {
            buyHouse.Show(houseSign);
        }
    }

    public void HideBuyHouse()
    {
        if (buyHouse)
        {
            buyHouse.Hide();
        }
    }
}
