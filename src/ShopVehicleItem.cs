/*
 * One priced vehicle listed in the vehicle shop.
 */
using System;

[Serializable]
public class ShopVehicleItem
{
    public PlayerVehicle vehicle = null;
    public int price = 0;
}
