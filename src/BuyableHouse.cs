using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A house players can buy at its sign. Ownership is kept in the players' save data by the house GUID
/// and applied here by the BuyableHouseManager; the house's locks open while anyone owns it.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class BuyableHouse : HawkNetworkBehaviour
{
    [SerializeField]
    private int housePrice = 1000;
    [SerializeField]
    private int houseSellPrice = 500;
    [SerializeField]
    private BuyHouseSign houseSign;
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;

    private GUIDComponent guidComponent;
    private List<PlayerController> owners = new List<PlayerController>();
    private List<BuyableHouseProp> houseProps = new List<BuyableHouseProp>();

    protected override void Awake()
    {
        base.Awake();

        guidComponent = GetComponent<GUIDComponent>();
    }

    protected override void Start()
    {
        base.Start();

        if (houseSign)
        {
            houseSign.InitializeHouse(this);
        }

        // Registered once the GUID is readable; the manager applies owners recorded before this house loaded.
        if (UnitySingleton<BuyableHouseManager>.Instance)
        {
            UnitySingleton<BuyableHouseManager>.Instance.Assign(this);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<BuyableHouseManager>.InstanceExists)
        {
            UnitySingleton<BuyableHouseManager>.Instance.Unassign(this);
        }
    }

    /// <summary>
    /// Server only: takes the price and records the house in the player's save data.
    /// </summary>
    public void Buy(PlayerController playerController)
    {
        if (!playerController || networkObject == null || !networkObject.IsServer())
            return;

        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        // As at the sign's panel: a player owns one house at a time.
        if (!unlocker || !employment || unlocker.IsHouseUnlocked(this) || unlocker.GetHousesUnlockedCount() >= 1)
            return;

        if (!IsEnoughMoney(employment.GetLocalMoney()))
            return;

        if (unlocker.UnlockHouse(SceneManager.GetActiveScene(), GetHouseGUID()))
        {
            employment.UpdateMoney(-housePrice);
        }
    }

    /// <summary>
    /// Server only: removes the house from the player's save data and pays the sell price.
    /// </summary>
    public void Sell(PlayerController playerController)
    {
        if (!playerController || networkObject == null || !networkObject.IsServer())
            return;

        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        if (!unlocker || !employment)
            return;

        if (unlocker.LockHouse(SceneManager.GetActiveScene(), GetHouseGUID()))
        {
            employment.UpdateMoney(houseSellPrice);
        }
    }

    public void HouseOwned(PlayerController playerController)
    {
        if (!owners.Contains(playerController))
        {
            owners.Add(playerController);
        }
        UpdateLocks();
    }

    public void HouseSold(PlayerController playerController)
    {
        owners.Remove(playerController);
        UpdateLocks();
    }

    public bool IsHouseOwner(PlayerController playerController)
    {
        return playerController && owners.Contains(playerController);
    }

    public bool HasOwner()
    {
        owners.RemoveAll(x => !x);
        return owners.Count > 0;
    }

    private void UpdateLocks()
    {
        bool bLocked = !HasOwner();
        foreach (BuyableHouseProp houseProp in houseProps)
        {
            BuyableHouseLock houseLock = houseProp as BuyableHouseLock;
            if (houseLock)
            {
                houseLock.SetLocked(bLocked);
            }
        }
    }

    /// <summary>
    /// Clients get the sign linked by the sign's RPC.
    /// </summary>
    public void AssignSign(BuyHouseSign houseSign)
    {
        this.houseSign = houseSign;
        houseSign.InitializeHouse(this);
    }

    public void AddHouseProp(BuyableHouseProp houseProp)
    {
        if (!houseProps.Contains(houseProp))
        {
            houseProps.Add(houseProp);
        }
    }

    public void RemoveHouseProp(BuyableHouseProp houseProp)
    {
        houseProps.Remove(houseProp);
    }

    public List<BuyableHouseProp> GetHouseProps()
    {
        return houseProps;
    }

    public Guid GetHouseGUID()
    {
        return guidComponent ? guidComponent.GetGUID() : Guid.Empty;
    }

    public int GetHousePrice()
    {
        return housePrice;
    }

    public int GetHouseSellPrice()
    {
        return houseSellPrice;
    }

    /// <summary>
    /// A free house is always affordable.
    /// </summary>
    public bool IsEnoughMoney(int money)
    {
        return housePrice <= 0 || money - housePrice >= 0;
    }

    public PlayerCharacterSpawnPoint GetRndSpawnPoint()
    {
        if (spawnPoints == null || spawnPoints.Length == 0)
            return null;

        return spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
    }
}
