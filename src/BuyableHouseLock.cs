using System;

/// <summary>
/// Locked while nobody owns its house; doors and beds listen to the events.
/// </summary>
public class BuyableHouseLock : BuyableHouseProp
{
    public Action onLocked;
    public Action onUnlocked;

    private bool bLocked = false;

    /// <summary>
    /// Takes the house's state after every listener has subscribed in its Awake.
    /// </summary>
    protected virtual void Start()
    {
        if (house)
        {
            SetLocked(!house.HasOwner());
        }
    }

    public void SetLocked(bool bLocked)
    {
        if (this.bLocked == bLocked)
            return;

        this.bLocked = bLocked;
        if (bLocked)
        {
            onLocked?.Invoke();
        }
        else
        {
            onUnlocked?.Invoke();
        }
    }

    public bool IsLocked()
    {
        return bLocked;
    }
}
