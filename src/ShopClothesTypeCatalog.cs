/*
 * Shared base for slot catalogs, giving count, lookup, indexing and editor type checks on top of
 * each subclass's item array. Each helper reads the array through GetClothingPieces, so subclasses
 * only supply storage and their slot type.
 */
using UnityEngine;

public abstract class ShopClothesTypeCatalog : ScriptableObject
{
    /// <summary>
    /// Returns 0 when the array is unset.
    /// </summary>
    public int GetCatalogLength()
    {
        ShopClothingItem[] clothingPieces = GetClothingPieces();
        if (clothingPieces != null)
        {
            return clothingPieces.Length;
        }
        return 0;
    }

    /// <summary>
    /// Linear search returning the first matching index. When the piece is absent or the array is
    /// unset, it returns false with catalogIndex -1.
    /// </summary>
    public bool IsInCatalog(ClothingPiece clothingPiece, out int catalogIndex)
    {
        catalogIndex = -1;

        ShopClothingItem[] clothingPieces = GetClothingPieces();

        if (clothingPieces != null)
        {
            for (int i = 0; i < clothingPieces.Length; i++)
            {
                if (clothingPieces[i].clothingPiece == clothingPiece)
                {
                    catalogIndex = i;
                    return true;
                }
            }
        }

        return false;
    }

    public abstract ClothingSelectionType GetClothingSelectionType();
    public abstract ShopClothingItem[] GetClothingPieces();
    /// <summary>
    /// Returns null only when the array is unset; otherwise the index must be in range.
    /// </summary>
    public ShopClothingItem this[int index]
    {
        get
        {
            ShopClothingItem[] clothingPieces = GetClothingPieces();
            if (clothingPieces != null)
            {
                return clothingPieces[index];
            }
            return null;
        }
    }

    /// <summary>
    /// Requires an exact type match, so subclasses of the expected type are also rejected. For
    /// example, a ClothingHat in a bottoms array logs "You cannot have a ClothingHat inside a
    /// ClothingBottom array!" and clears that entry's piece.
    /// </summary>
    protected void EditorCheckSerializedClothes(ShopClothingItem[] clothing, System.Type type)
    {
        if (clothing == null)
        {
            return;
        }

        for (int i = 0; i < clothing.Length; i++)
        {
            ShopClothingItem shopClothingItem = clothing[i];

            if (shopClothingItem.clothingPiece != null)
            {
                if (shopClothingItem.clothingPiece.GetType() != type)
                {
                    Debug.LogError("You cannot have a " + shopClothingItem.clothingPiece.GetType().ToString() + " inside a " + type?.ToString() + " array!");
                    shopClothingItem.clothingPiece = null;
                    clothing[i] = shopClothingItem;
                }
            }
        }
    }
}
