/*
 * Routes order updates by slot id to a fixed array of IceCreamOrderDisplayOrder panels, ignoring
 * ids outside the array. The array length is the number of orders that can show at once.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamOrderDisplay : MonoBehaviour
{
    [SerializeField]
    private IceCreamOrderDisplayOrder[] orderDisplayOrders;

    [SerializeField]
    private Canvas canvas;

    public void SetEmpty(int orderid)
    {
        if(orderid < 0 || orderid >= orderDisplayOrders.Length)
        {
            return;
        }

        orderDisplayOrders[orderid].SetEmpty();
    }

    public void Set(int orderid, IceCreamJobOrderScriptableObject displayData, bool bForce = false)
    {
        if (orderid < 0 || orderid >= orderDisplayOrders.Length)
        {
            return;
        }

        orderDisplayOrders[orderid].Set(displayData, bForce);
    }

    public int GetMaxOrdersAllowedOnScreen()
    {
        return orderDisplayOrders.Length;
    }
}
