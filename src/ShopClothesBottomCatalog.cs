/*
 * Bottoms shop catalog that holds priced items and removes any entry whose piece type is not
 * exactly ClothingBottom.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopClothesBottomCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesBottomCatalog", order = 1)]
public class ShopClothesBottomCatalog : ShopClothesTypeCatalog
{
    [SerializeField]
    private ShopClothingItem[] clothingPieces = null;
    /// <summary>
    /// Read-only in the inspector and fixed to Bottom, so callers can tell which slot the catalog
    /// fills.
    /// </summary>
    [SerializeField]
    [HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Bottom;

	/// <summary>
	/// Runs on every edit; a wrong-type piece is logged and cleared.
	/// </summary>
	private void OnValidate()
	{
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingBottom));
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
