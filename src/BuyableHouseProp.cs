using UnityEngine;

/// <summary>
/// Something belonging to the BuyableHouse above it (bed, door...); the house keeps a list of them.
/// </summary>
public class BuyableHouseProp : MonoBehaviour
{
    protected BuyableHouse house;

    protected virtual void Awake()
    {
        house = GetComponentInParent<BuyableHouse>(true);
        if (house)
        {
            house.AddHouseProp(this);
        }
    }

    protected virtual void OnDestroy()
    {
        if (house)
        {
            house.RemoveHouseProp(this);
        }
    }

    public BuyableHouse GetHouse()
    {
        return house;
    }
}
