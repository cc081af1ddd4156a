/*
 * Groups the four slot catalogs of the clothes shop, so callers can fetch each one and check
 * whether it has any items.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopClothesCatalog", menuName = "ScriptableObjects/Shop/ClothesCatalog", order = 1)]
public class ShopClothesCatalog : ScriptableObject
{
    [SerializeField]
    private ShopClothesHatCatalog hatCatalog = null;
    [SerializeField]
    private ShopClothesTopCatalog topCatalog = null;
    [SerializeField]
    private ShopClothesBottomCatalog bottomCatalog = null;
    [SerializeField]
    private ShopClothesOutfitCatalog outfitCatalog = null;

	/// <summary>
	/// Hat and top are returned as the base catalog type, while bottom and outfit return their own
	/// classes.
	/// </summary>
	public ShopClothesTypeCatalog GetHatCatalog()
    {
        return hatCatalog;
    }

    public ShopClothesTypeCatalog GetTopCatalog() 
    {
        return topCatalog;
    }

    public ShopClothesBottomCatalog GetBottomCatalog()
    {
        return bottomCatalog;
    }

    public ShopClothesOutfitCatalog GetOutfitCatalog()
    {
        return outfitCatalog;
    }

    /// <summary>
    /// False when the catalog is unassigned or has zero items. The other three checks follow the
    /// same rule.
    /// </summary>
    public bool HasHats()
    {
        return hatCatalog != null && hatCatalog.GetCatalogLength() > 0;
    }

    public bool HasTops()
    {
        return topCatalog != null && topCatalog.GetCatalogLength() > 0;
    }

    public bool HasBottoms()
    {
        return bottomCatalog != null && bottomCatalog.GetCatalogLength() > 0;
    }

    public bool HasOutfits()
    {
        return outfitCatalog != null && outfitCatalog.GetCatalogLength() > 0;
    }
}
