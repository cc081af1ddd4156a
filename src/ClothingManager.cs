using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every clothing prefab the game knows, by GUID and by slot. Clothing data assets register their
/// pieces here; saves and the network name clothes by GUID and get the prefab back from here.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class ClothingManager : UnitySingleton<ClothingManager>
{
    private Dictionary<Guid, ClothingPiece> registeredClothing = new Dictionary<Guid, ClothingPiece>();
    private Dictionary<ClothingSelectionType, List<ClothingPiece>> registeredClothingBySelection = new Dictionary<ClothingSelectionType, List<ClothingPiece>>();

    /// <summary>
    /// A null list is ignored. Pieces without a GUID are skipped, since an empty GUID stands for no
    /// clothing, and a GUID registered already keeps its first piece.
    /// </summary>
    public void Register(IList<ClothingPiece> clothingPieces)
    {
        if (clothingPieces == null)
        {
            return;
        }

        for (int i = 0; i < clothingPieces.Count; i++)
        {
            ClothingPiece clothingPiece = clothingPieces[i];
            if (!clothingPiece)
            {
                continue;
            }

            Guid guid = clothingPiece.GetGuid();
            if (guid == Guid.Empty || !registeredClothing.TryAdd(guid, clothingPiece))
            {
                continue;
            }

            ClothingSelectionType selectionType = clothingPiece.GetClothingSelectionType();
            if (!registeredClothingBySelection.TryGetValue(selectionType, out List<ClothingPiece> selectionClothing))
            {
                selectionClothing = new List<ClothingPiece>();
                registeredClothingBySelection.Add(selectionType, selectionClothing);
            }

            selectionClothing.Add(clothingPiece);
        }
    }

    public void Unregister(IList<ClothingPiece> clothingPieces)
    {
        if (clothingPieces == null)
        {
            return;
        }

        for (int i = 0; i < clothingPieces.Count; i++)
        {
            ClothingPiece clothingPiece = clothingPieces[i];
            if (!clothingPiece)
            {
                continue;
            }

            if (registeredClothing.Remove(clothingPiece.GetGuid()) &&
                registeredClothingBySelection.TryGetValue(clothingPiece.GetClothingSelectionType(), out List<ClothingPiece> selectionClothing))
            {
                selectionClothing.Remove(clothingPiece);
            }
        }
    }

    public bool IsRegistered(Guid guid)
    {
        return registeredClothing.ContainsKey(guid);
    }

    /// <summary>
    /// The registered prefab, or null for an unknown or empty GUID.
    /// </summary>
    public ClothingPiece GetClothing(Guid guid)
    {
        registeredClothing.TryGetValue(guid, out ClothingPiece clothingPiece);
        return clothingPiece;
    }

    /// <summary>
    /// Every registered prefab of the slot in registration order, or null when there are none.
    /// </summary>
    public ClothingPiece[] GetAllClothes(ClothingSelectionType selectionType)
    {
        if (registeredClothingBySelection.TryGetValue(selectionType, out List<ClothingPiece> selectionClothing))
        {
            return selectionClothing.ToArray();
        }

        return null;
    }

    public ClothingPiece GetRandomClothing(ClothingSelectionType selectionType)
    {
        return GetRandom(GetAllClothes(selectionType));
    }

    /// <summary>
    /// A random piece of the slot from the given clothing data instead of from all clothes.
    /// </summary>
    public ClothingPiece GetRandomClothing(ClothingSelectionType selectionType, ClothingScriptableObject clothingData)
    {
        return clothingData ? GetRandom(clothingData.GetClothingPieces(selectionType)) : null;
    }

    private static ClothingPiece GetRandom(ClothingPiece[] clothingPieces)
    {
        if (clothingPieces == null || clothingPieces.Length == 0)
        {
            return null;
        }

        return clothingPieces[UnityEngine.Random.Range(0, clothingPieces.Length)];
    }

    /// <summary>
    /// True when a piece the character shows is in the clothing data: the outfit when one is worn
    /// (it hides the rest), otherwise the hat, top or bottom. No clothing data means nothing is
    /// required, which is true.
    /// </summary>
    public static bool IsWearing(CharacterCustomize characterCustomize, ClothingScriptableObject clothingData)
    {
        if (!clothingData)
        {
            return true;
        }

        if (!characterCustomize)
        {
            return false;
        }

        ClothingPiece outfit = characterCustomize.GetClothingOutfit();
        if (outfit)
        {
            return IsInClothingData(outfit, clothingData);
        }

        return IsInClothingData(characterCustomize.GetClothingHat(), clothingData)
            || IsInClothingData(characterCustomize.GetClothingTop(), clothingData)
            || IsInClothingData(characterCustomize.GetClothingBottom(), clothingData);
    }

    public static bool IsAtleastOneIsWearing(ClothingScriptableObject clothingData, PlayerController playerController)
    {
        return IsAtleastOneIsWearing(clothingData, new PlayerController[] { playerController });
    }

    /// <summary>
    /// True when any of the players' characters is wearing the clothing data (see IsWearing).
    /// </summary>
    public static bool IsAtleastOneIsWearing(ClothingScriptableObject clothingData, IList<PlayerController> playerControllers)
    {
        if (!clothingData)
        {
            return true;
        }

        if (playerControllers == null)
        {
            return false;
        }

        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerCharacter playerCharacter = playerControllers[i] ? playerControllers[i].GetPlayerCharacter() : null;
            if (playerCharacter && IsWearing(playerCharacter.GetPlayerCharacterCustomize(), clothingData))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsInClothingData(ClothingPiece clothingPiece, ClothingScriptableObject clothingData)
    {
        if (!clothingPiece)
        {
            return false;
        }

        ClothingPiece[] clothingPieces = clothingData.GetClothingPieces(clothingPiece.GetClothingSelectionType());
        if (clothingPieces == null)
        {
            return false;
        }

        Guid guid = clothingPiece.GetGuid();
        for (int i = 0; i < clothingPieces.Length; i++)
        {
            if (clothingPieces[i] && clothingPieces[i].GetGuid() == guid)
            {
                return true;
            }
        }

        return false;
    }
}
