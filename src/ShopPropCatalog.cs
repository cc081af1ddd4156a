/*
 * Prop shop catalog with a catalog sprite and the list of prop items, plus an index lookup.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "ShopPropCatalog", menuName = "ScriptableObjects/Shop/Prop/ShopPropCatalog", order = 1)]
public class ShopPropCatalog : ScriptableObject
{
    [SerializeField]
    private Sprite catalogSprite;
    [SerializeField]
    private ShopPropItem[] propItems;

    public ShopPropItem[] GetPropItems()
    {
        return propItems;
    }

    /// <summary>
    /// Compares by reference and returns -1 when the item is not in the catalog.
    /// </summary>
    public int GetPropItemIndex(ShopPropItem propItem)
    {
        return Array.FindIndex(propItems, x => x == propItem);
    }

    public Sprite GetCatalogSprite()
    {
        return catalogSprite;
    }
}
