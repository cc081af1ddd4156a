/*
 * Links house ownership, stored per player as house GUIDs, to the BuyableHouse objects currently
 * registered. Unlock and sell calls update the GUID lists even when no matching house is
 * registered. Assign replays the recorded ownership onto a house when it registers, so ownership
 * reaches houses that appear later.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateAutomatically, bGlobalSingleton:true)]
public class BuyableHouseManager : UnitySingleton<BuyableHouseManager>
{
    protected override void Awake()
    {
        base.Awake();
    }

    List<BuyableHouse> houses = new List<BuyableHouse>();
    /// <summary>
    /// Maps each player to the GUIDs of the houses they own; a player's entry is removed once their
    /// list is empty.
    /// </summary>
    Dictionary<PlayerController, List<Guid>> playerHouses = new Dictionary<PlayerController, List<Guid>>();

    public void Assign(BuyableHouse house)
    {
        if (!house)
        {
            return;
        }

        houses.Add(house);

        Guid houseGUID = house.GetHouseGUID();

        // Every owner whose list holds this GUID gets HouseOwned, once for each matching entry.
        foreach (KeyValuePair<PlayerController, List<Guid>> keyValuePair in playerHouses)
        {
            for (int h = 0; h < keyValuePair.Value.Count; h++)
            {
                if (houseGUID != keyValuePair.Value[h])
                {
                    continue;
                }
                house.HouseOwned(keyValuePair.Key);
            }
        }
    }
    public void Unassign(BuyableHouse house)
    {
        houses.Remove(house);
    }


    /// <summary>
    /// These private overloads forward to the house only when both references exist; the public
    /// GUID overloads find the house first.
    /// </summary>
    void HouseUnlocked(PlayerController playerController, BuyableHouse house)
    {
        if (!house || !playerController)
        {
            return;
        }
        house.HouseOwned(playerController);
    }
    void HouseSold(PlayerController playerController, BuyableHouse house)
    {
        if (!house || !playerController)
        {
            return;
        }
        house.HouseSold(playerController);
    }

    public void HouseUnlocked(PlayerController playerController, Guid houseGUID)
    {
        BuyableHouse house = houses.Find(x => x.GetHouseGUID() == houseGUID);
        if (house)
        {
            HouseUnlocked(playerController, house);
        }

        List<Guid> guids;
        // Duplicates aren't checked, so unlocking the same GUID twice stores it twice.
        if (playerHouses.TryGetValue(playerController, out guids))
        {
            guids.Add(houseGUID);
        }
        else
        {
            guids = new List<Guid>();
            guids.Add(houseGUID);
            playerHouses.Add(playerController, guids);
        }
    }
    public void HouseSold(PlayerController playerController, Guid houseGUID)
    {
        BuyableHouse house = houses.Find(x => x.GetHouseGUID() == houseGUID);
        if (house)
        {
            HouseSold(playerController, house);
        }

        List<Guid> guids;
        // Removes one occurrence, and drops the player's entry only when that removal empties the
        // list.
        if (playerHouses.TryGetValue(playerController, out guids) && guids.Remove(houseGUID) && guids.Count == 0)
        {
            playerHouses.Remove(playerController);
        }
    }

    public BuyableHouse GetHouse(Guid houseGUID)
    {
        return houses.Find(x => x.GetHouseGUID() == houseGUID);
    }
}
