/*
 * Outfits shop catalog that holds priced items and removes any entry whose piece type is not
 * exactly ClothingOutfit.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "ShopClothesOutfitCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesOutfitCatalog", order = 1)]
public class ShopClothesOutfitCatalog : ShopClothesTypeCatalog
{
    [SerializeField]
    private ShopClothingItem[] clothingPieces = null;
    /// <summary>
    /// Read-only in the inspector and fixed to Outfit, so callers can tell which slot the catalog
    /// fills.
    /// </summary>
    [SerializeField]
    [HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Outfit;

	/// <summary>
	/// Runs on every edit; a wrong-type piece is logged and cleared.
	/// </summary>
	private void OnValidate()
	{
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingOutfit));
    }

	public override ShopClothingItem[] GetClothingPieces()
    {
        return clothingPieces;
    }

    public override ClothingSelectionType GetClothingSelectionType()
    {
        return clothingSelectionType;
    }
}
