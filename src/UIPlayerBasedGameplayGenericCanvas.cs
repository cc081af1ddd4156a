/*
 * Gives gameplay code access to a money element and a counter element, hiding both at start and
 * forwarding show, lock, unlock and prompt calls, each skipped when its reference is unset.
 */
using UnityEngine;

public class UIPlayerBasedGameplayGenericCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedGameplayMoney money;
    [SerializeField] private UIPlayerBasedGameplayCounter counter;

    protected override void Awake()
    {
        base.Awake();

        money?.ForceHide();
        counter?.ForceHide();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (counter)
        {
            counter.Hide();
        }
    }

    //Show Money
    public void ShowMoney(object lockHandle = null)
    {
        if (money)
        {
            money.Show();
            // Money.Lock ignores null, so calling ShowMoney without a handle only shows the money
            // until its own timeout hides it.
            money.Lock(lockHandle);
        }
    }

    //Hide Money
    public void HideMoney(object lockHandle)
    {
        if (money)
        {
            money.Unlock(lockHandle);
        }
    }

    //Prompt Counter
    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof)
    {
        // Example: current 6 with outof 5 is dropped; current 6 with outof -1 (no total) is passed
        // on.
        if (current > outof && outof != -1)
            return;

        if (counter)
        {
            counter.Prompt(displayData, current, outof);
        }
    }

    //Get Counter
    public UIPlayerBasedGameplayCounter GetCounter()
    {
        return counter;
    }
}
