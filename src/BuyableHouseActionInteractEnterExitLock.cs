using UnityEngine;

/// <summary>
/// Keeps players out of the enter/exit action on this object (a bed) while its house is locked.
/// </summary>
[RequireComponent(typeof(BaseActionEnterExitInteract))]
public class BuyableHouseActionInteractEnterExitLock : BuyableHouseLock
{
    protected override void Awake()
    {
        base.Awake();

        BaseActionEnterExitInteract actionInteract = GetComponent<BaseActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
        }
    }

    private bool IsAllowedToInteract(PlayerController playerController)
    {
        return !IsLocked();
    }
}
