/*
 * On the server, sets a construction house to a configured mode and sets a resource bag
 * placement's visible bag count, finding each target by a GUID string. NetworkPost marks the
 * component ready and runs Setup if it is active. After that, OnEnable and OnDisable register and
 * unregister the GUID callbacks. Setup applies to any component already registered under the GUID
 * and also subscribes to later assignments, so the result is the same whichever side appears
 * first. Clients make the same registrations, but both handlers act only when networkObject
 * reports server.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionJobDispensorHousePreSetup : HawkNetworkSubBehaviour
{
    [SerializeField]
    private string constructionHouseGuidStr; // GUID for which house to set as mode
    [SerializeField]
    private string constructionResourceBagPlacementGuidStr;
    [SerializeField]
    private ConstructionHouseMode houseMode;
    [SerializeField]
    private bool bEmptyResourcePlacementBag;

    /// <summary>
    /// Keeps OnEnable and OnDisable from registering or unregistering before NetworkPost has run,
    /// since the handlers read networkObject.
    /// </summary>
    private bool bReady;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        bReady = true;

        // When the object is inactive, Setup is deferred until OnEnable fires.
        if (gameObject.activeInHierarchy)
        {
            Setup();
        }
    }
    private void OnEnable()
    {
        if (bReady)
        {
            Setup();
        }
    }
    private void OnDisable()
    {
        if (bReady)
        {
            Unsetup();
        }
    }
    private void Setup()
    {
        if (string.IsNullOrEmpty(constructionHouseGuidStr) == false)
        {
            if (System.Guid.TryParse(constructionHouseGuidStr, out System.Guid guid))
            {
                // An existing component is handled now, and the callback below covers components
                // assigned later under the same GUID.
                GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
                if (guidComponent)
                {
                    OnHouseAssigned(guidComponent);
                }

                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, OnHouseAssigned);
            }
        }

        if (string.IsNullOrEmpty(constructionResourceBagPlacementGuidStr) == false)
        {
            if (System.Guid.TryParse(constructionResourceBagPlacementGuidStr, out System.Guid guid))
            {
                GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
                if (guidComponent)
                {
                    OnResourceBagAssigned(guidComponent);
                }

                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, OnResourceBagAssigned);
            }
        }
    }
    private void Unsetup()
    {
        if (string.IsNullOrEmpty(constructionHouseGuidStr) == false)
        {
            // Removal goes through Instance only when InstanceExists reports a manager.
            if (System.Guid.TryParse(constructionHouseGuidStr, out System.Guid guid) && UnitySingleton<GUIDComponentManager>.InstanceExists)
            {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnHouseAssigned);
            }
        }

        if (string.IsNullOrEmpty(constructionResourceBagPlacementGuidStr) == false)
        {
            if (System.Guid.TryParse(constructionResourceBagPlacementGuidStr, out System.Guid guid) && UnitySingleton<GUIDComponentManager>.InstanceExists)
            {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnResourceBagAssigned);
            }
        }
    }
    private void OnHouseAssigned(GUIDComponent component)
    {
        ConstructionHouse house = component.GetComponent<ConstructionHouse>();
        if (house && networkObject.IsServer())
        {
            house.ServerSetCurrentMode(houseMode);
        }
    }
    private void OnResourceBagAssigned(GUIDComponent component)
    {
        ConstructionResourceBagPlacement bagPlacement = component.GetComponent<ConstructionResourceBagPlacement>();
        if (bagPlacement && networkObject.IsServer())
        {
            // Emptying takes priority: the placement is set to 0 bags whatever its current count.
            if (bEmptyResourcePlacementBag)
            {
                bagPlacement.ServerSetBagsVisible(0);
            }
            else
            {
                // Otherwise the placement is refilled only when it is empty, so a partial count
                // such as 3 stays 3. A count of 0 asks for ushort.MaxValue, the largest value the
                // call accepts.
                if (bagPlacement.GetBagsVisible() == 0)
                {
                    bagPlacement.ServerSetBagsVisible(ushort.MaxValue);
                }
            }
        }
    }
}
