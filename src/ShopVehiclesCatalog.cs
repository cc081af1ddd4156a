/*
 * Vehicle shop asset exposing its priced vehicle list as stored.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "VehiclesShopCatalog", menuName = "ScriptableObjects/Shop/VehiclesShopCatalog", order = 1)]
public class ShopVehiclesCatalog : ScriptableObject
{
    [SerializeField]
    private ShopVehicleItem[] vehicles = null;

    public ShopVehicleItem[] GetPlayerVehicles()
    {
        return vehicles;
    }
}
