/*
 * Keeps one screen icon for each WorldIcon added, built from the prefab with this canvas as its
 * owner. Removal finds the first entry whose GetWorldIcon matches, destroys it and drops it from
 * the list.
 */
using System.Collections.Generic;
using NWH.DWP2;
using UnityEngine;

public class UIPlayerBasedGameplayWorldIconCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedWorldIcon worldIconPrefab;

    private List<UIPlayerBasedWorldIcon> uiWorldIcons = new List<UIPlayerBasedWorldIcon>();

    public void AddWorldIcon(WorldIcon worldIcon)
    {
        if(!worldIcon)
        {
            return;
        }

        UIPlayerBasedWorldIcon instance = UIPlayerBasedWorldIcon.CreateInstance(worldIconPrefab, this, worldIcon);
        if (instance)
        {
            uiWorldIcons.Add(instance);
        }
    }

    public void RemoveWorldIcon(WorldIcon worldIcon)
    {
        if (!worldIcon)
        {
            return;
        }

        int index = uiWorldIcons.FindIndex(x => x.GetWorldIcon() == worldIcon);
        if (index >= 0)
        {
            UIPlayerBasedWorldIcon uiWorldIcon = uiWorldIcons[index];
            // The entry is removed only if its UI object still exists.
            if (uiWorldIcon)
            {
                GameObject.Destroy(uiWorldIcon.gameObject);
                uiWorldIcons.RemoveAt(index);
            }
        }
    }
}
