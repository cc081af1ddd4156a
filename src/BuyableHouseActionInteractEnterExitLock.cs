/// <summary>
/// Keeps players out of the enter/exit action on this object (a bed) while its house is locked.
/// </summary>
public class BuyableHouseActionInteractEnterExitLock : BuyableHouseLock
{
    /// <summary>
    /// The action is looked up here, not in Awake: the bed's action requires this component, so
    /// this one is added (and woken) first.
    /// </summary>
    protected override void Start()
    {
        base.Start();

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
