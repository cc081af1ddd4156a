/*
 * Exposes the inspector-assigned sleep effect and fade-circle effect through two getters. Awake
 * only calls the base implementation, and either getter returns null when its field is unassigned.
 */
using UnityEngine;

public class UIPlayerBasedEffectsCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedEffectsSleep sleepEffect = null;
    [SerializeField] private UIPlayerBasedEffectsFade fadeCircleEffect = null;

    protected override void Awake()
    {
        base.Awake();
    }

    public UIPlayerBasedEffectsSleep GetSleepEffect()
    {
        return sleepEffect;
    }

    public UIPlayerBasedEffectsFade GetFadeCircleEffect()
    {
        return fadeCircleEffect;
    }
}
