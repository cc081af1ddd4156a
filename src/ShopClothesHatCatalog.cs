/*
 * Hats shop catalog that holds priced items and removes any entry whose piece type is not exactly
 * ClothingHat.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopClothesHatCatalog", menuName = "ScriptableObjects/Shop/Clothes/ClothesHatCatalog", order = 1)]
public class ShopClothesHatCatalog : ShopClothesTypeCatalog
{
    [SerializeField]
    private ShopClothingItem[] clothingPieces = null;
    /// <summary>
    /// Read-only in the inspector and fixed to Hat, so callers can tell which slot the catalog
    /// fills.
    /// </summary>
    [SerializeField]
    [HawkReadOnly]
    private ClothingSelectionType clothingSelectionType = ClothingSelectionType.Hat;

	/// <summary>
	/// Runs on every edit; a wrong-type piece is logged and cleared.
	/// </summary>
	private void OnValidate()
	{
        EditorCheckSerializedClothes(clothingPieces, typeof(ClothingHat));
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
