/*
 * Job mission base that ties a job to a construction house found by a GUID string. At network
 * start it resolves the house at once if it is already registered, and it also keeps a callback
 * for later assignment, which is removed on destroy. Subclasses react through OnHouseAssigned.
 * While a player has the job, a shared minimap icon on the house is shown to that player and
 * destroyed once nobody can see it.
 */
using System;

using UnityEngine;

using HawkNetworking;


public abstract class ConstructionBaseJobMission : JobMission
{
    #region Serialized Fields
    [SerializeField]
    private string constructionHouseGUIDStr;
    [SerializeField]
    private Sprite houseMinimapSprite;
    [SerializeField]
    private MinimapIconMapInfoData houseMinimapInfo;
    #endregion

    #region Protected Methods
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // If the string does not parse, no lookup or callback happens and house stays unset.
        if (Guid.TryParse(constructionHouseGUIDStr, out constructionHouseGUID))
        {
            GUIDComponent guidManagerComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(constructionHouseGUID);
            if (guidManagerComponent)
            {
                OnConstructionHouseAssigned(guidManagerComponent);
            }
            // Registered even after a successful lookup, so a later assignment of the same GUID
            // replaces house again.
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(constructionHouseGUID, OnConstructionHouseAssigned);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Skips removal when the manager is already gone, such as during teardown.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(constructionHouseGUID, OnConstructionHouseAssigned);
        }
    }


    /// <summary>
    /// Subclass hook, called only when the assigned component has a ConstructionHouse.
    /// </summary>
    protected virtual void OnHouseAssigned(ConstructionHouse house)
    {

    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        if (house)
        {
            MinimapIcon minimapIcon = house.gameObject.GetComponent<MinimapIcon>();
            // One icon is shared by all players; it is created only if missing and a sprite is
            // set, then hidden from everyone so each player is shown it individually.
            if (!minimapIcon && houseMinimapSprite)
            {
                minimapIcon = house.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.HideAll();
                minimapIcon.SetIcon(houseMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.SetInfoData(houseMinimapInfo);
            }

            if(minimapIcon)
            {
                minimapIcon.Show(playerController);
            }
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (house)
        {
            MinimapIcon minimapIcon = house.gameObject.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.Hide(playerController);

                // Removing the icon when nobody sees it lets the next job start create a fresh
                // one.
                if (!minimapIcon.IsVisibleToSomeone())
                {
                    UnityEngine.Object.Destroy(minimapIcon);
                }
            }
        }
    }
    #endregion

    #region Callbacks
    private void OnConstructionHouseAssigned(GUIDComponent component)
    {
        // Overwritten even with null when the component lacks a ConstructionHouse.
        house = component.GetComponent<ConstructionHouse>();
        if (house)
        {
            OnHouseAssigned(house);
        }
    }
    #endregion

    #region Members
    protected ConstructionHouse house;
    private Guid constructionHouseGUID;
    #endregion
}
