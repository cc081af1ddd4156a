/*
 * Base for mine-cart events: MineCartRandom calls Pick when an event is chosen and Unpick when it
 * is replaced, and subclasses supply what each does.
 */
using UnityEngine;

public abstract class MineCartRandomEvent : MonoBehaviour
{
    public void Pick()
    {
        OnPick();
    }

    public void Unpick()
    {
        OnUnpick();
    }

    protected abstract void OnPick();

    protected abstract void OnUnpick();
}
