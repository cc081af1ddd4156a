/*
 * Acts as a predicate that is true when some overlapping player wears the configured outfit. A
 * player matches when their number of attached pieces equals the number of required pieces and
 * every non-null attached piece has a GUID found among the required ones.
 */
using UnityEngine;
using Wobbly;
using Wobbly.Game;

public class WobblyClothesDetection : WobblyPlayerCharacterTrigger, IPredicateComponent
{
    [SerializeField] private ClothingPiece[] requiredClothes;

    public bool HasAtleastOnePlayerWithRequiredClothes()
    {
        bool result = false;
        var allCharactersOverlapping = GetOverlappingPlayers();
        for (int i = 0; i < allCharactersOverlapping.Count; i++)
        {
            var playerCharacter = allCharactersOverlapping[i];
            if (playerCharacter)
            {
                var playerCharacterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (playerCharacterCustomize)
                {
                    var playerCharacterClothes = playerCharacterCustomize.GetAttachedClothing();
                    // Example: with three required pieces, a player wearing two fails at once,
                    // while one wearing three listed pieces passes.
                    if (playerCharacterClothes != null && requiredClothes != null && playerCharacterClothes.Count == requiredClothes.Length)
                    {
                        bool thisResult = true;
                        for (int j = 0; j < playerCharacterClothes.Count; j++)
                        {
                            var clothingPiece = playerCharacterClothes[j];
                            // A null attached piece is skipped but still counts toward the length
                            // match.
                            if (clothingPiece && !IsRequiredClothing(clothingPiece))
                            {
                                thisResult = false;
                                break;
                            }
                        }
                        if (thisResult)
                            result = true;
                    }
                }
            }
        }
        return result;
    }

    private bool IsRequiredClothing(ClothingPiece clothingPiece)
    {
        for (int j = 0; j < requiredClothes.Length; j++)
        {
            // Null required entries are passed over; pieces compare by GUID, not by object.
            if (requiredClothes[j] && requiredClothes[j].GetGuid() == clothingPiece.GetGuid())
                return true;
        }
        return false;
    }

    public bool IsTrue() { return HasAtleastOnePlayerWithRequiredClothes(); }
}
