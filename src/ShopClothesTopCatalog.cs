/*
 * Tops shop catalog that holds priced items and removes any entry whose piece type is not exactly
 * ClothingTop.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "ShopClothesTopCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesTopCatalog", order = 1)]
public class ShopClothesTopCatalog : ShopClothesTypeCatalog
{
    [SerializeField]
    private ShopClothingItem[] clothingPieces = null;
    /// <summary>
    /// Read-only in the inspector and fixed to Top, so callers can tell which slot the catalog
    /// fills.
    /// </summary>
    [SerializeField]
    [HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Top;

	/// <summary>
	/// Runs on every edit; a wrong-type piece is logged and cleared.
	/// </summary>
	private void OnValidate()
	{
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingTop));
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
