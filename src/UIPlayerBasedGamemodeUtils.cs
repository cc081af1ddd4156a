/*
 * Utility element that force-hides its timer child once the base element has woken.
 */
using UnityEngine;

public class UIPlayerBasedGamemodeUtils : UIPlayerBasedElement
{
    [SerializeField]
    private UIPlayerBasedGamemodeUtilsTimer utilsTimer;

    protected override void Awake()
    {
        base.Awake();

        utilsTimer?.ForceHide();
    }
}
