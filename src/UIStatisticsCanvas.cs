/*
 * Singleton canvas for the statistics panels, declared through UnitySingletonAttribute with scene
 * and Resources sources and a prefab path. Show, Hide and Toggle only switch its GameObject's
 * active flag, without raising events.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
[UnitySingletonAttribute(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.LoadedFromResources }, false, "Prefabs/UI/Statistics-Canvas", false, true)]
public class UIStatisticsCanvas : UnitySingleton<UIStatisticsCanvas>, IUICanvas
{
    private CanvasGroup canvasGroup;

    protected override void Awake()
    {
        base.Awake();

        canvasGroup = GetComponent<CanvasGroup>();
    }

    public virtual bool IsShowing()
    {
        // Uses activeInHierarchy, unlike UIElement's activeSelf. Under an inactive parent, Show
        // activates the object, yet it still doesn't count as showing.
        return gameObject.activeInHierarchy;
    }

    public virtual void Show()
    {
        if (IsShowing() == false)
        {
            gameObject.SetActive(true);
        }
    }

    public virtual void Hide()
    {
        if (IsShowing())
        {
            gameObject.SetActive(false);
        }
    }

    public virtual void Toggle()
    {
        if (IsShowing())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void SetInteractable(bool bInteractable)
    {
    }
}
