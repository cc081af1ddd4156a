using UnityEngine;

/// <summary>
/// Added to an NPC at run time: once the shared content is loaded it dresses the NPC in a random
/// hat, top and bottom from the NPC clothing set, each in a random colour where the piece allows
/// it, takes off any outfit, and removes itself. On a networked NPC the server's choice reaches
/// the clients with the clothes.
/// </summary>
[DisallowMultipleComponent]
public class CharacterNPCRandomClothes : MonoBehaviour
{
    private static readonly ClothingSelectionType[] RandomSelectionTypes =
    {
        ClothingSelectionType.Hat,
        ClothingSelectionType.Top,
        ClothingSelectionType.Bottom,
    };

    private void Start()
    {
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(RandomClothes);
    }

    private void RandomClothes()
    {
        // The NPC may have gone while the content loaded.
        if (!this)
        {
            return;
        }

        CharacterCustomize characterCustomize = GetComponent<CharacterCustomize>();
        ClothingScriptableObject npcClothing = UnitySingleton<PersistentContentManager>.Instance.GetNPCClothing();

        if (characterCustomize && npcClothing)
        {
            characterCustomize.RemoveClothing(ClothingSelectionType.Outfit);

            for (int i = 0; i < RandomSelectionTypes.Length; i++)
            {
                characterCustomize.RndClothing(RandomSelectionTypes[i], npcClothing);

                ClothingPiece clothingPiece = characterCustomize.GetClothingPiece(RandomSelectionTypes[i]);
                if (clothingPiece && clothingPiece.IsAllowedToChangePrimaryColor())
                {
                    clothingPiece.RndPrimaryColor();
                }
            }
        }

        Destroy(this);
    }
}
