/*
 * Pools inactive clothing pieces by the GUID each piece reports, so returned pieces can be reused
 * instead of instantiated again. MakeAvaliable resets, hides and stores a piece.
 * PopOrAllocClothing takes the first pooled piece for a prefab's GUID and reactivates it, or
 * instantiates a new one under this manager when none is pooled. Lists are removed from the
 * dictionary as soon as they empty, so any list found there holds at least one entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateAutomatically, bGlobalSingleton:true)]
public class ClothingPoolingManager : UnitySingleton<ClothingPoolingManager>
{
    Dictionary<Guid, List<ClothingPiece>> avaliablePooled = new Dictionary<Guid, List<ClothingPiece>>();

    public void MakeAvaliable(ClothingPiece clothingPiece)
    {
        if (!clothingPiece)
        {
            return;
        }

        Guid guid = clothingPiece.GetGuid();
        if (!avaliablePooled.TryGetValue(guid, out List<ClothingPiece> clothingPieces))
        {
            clothingPieces = new List<ClothingPiece>();
            avaliablePooled.Add(guid, clothingPieces);
        }
        // Default runs before deactivation, so a reused piece comes back in its default state.
        clothingPiece.Default();
        clothingPiece.gameObject.SetActive(false);
        clothingPieces.Add(clothingPiece);
    }

    void MakeUnavaliable(ClothingPiece clothingPiece)
    {
        if (!clothingPiece)
        {
            return;
        }

        Guid guid = clothingPiece.GetGuid();
        if (avaliablePooled.TryGetValue(guid, out List<ClothingPiece> clothingPieces))
        {
            clothingPieces.Remove(clothingPiece);
            if (clothingPieces.Count == 0)
            {
                avaliablePooled.Remove(guid);
            }
        }
        clothingPiece.gameObject.SetActive(true);
    }

    public ClothingPiece PopOrAllocClothing(ClothingPiece clothingPiecePrefab)
    {
        if (!clothingPiecePrefab)
        {
            return null;
        }

        Guid guid = clothingPiecePrefab.GetGuid();
        // Only GUIDs registered with ClothingManager are served; for any other GUID this logs an
        // error and returns null.
        if (!UnitySingleton<ClothingManager>.Instance.IsRegistered(guid))
        {
            Debug.LogError("Clothing is not registered! - Use ClothingManager.Register on clothing " + clothingPiecePrefab.gameObject.name, clothingPiecePrefab.gameObject);
            return null;
        }

        ClothingPiece clothingPiece = null;
        if (avaliablePooled.TryGetValue(guid, out List<ClothingPiece> clothingPieces))
        {
            // Index 0 exists because empty lists are never kept in the dictionary.
            ClothingPiece pooledClothingPiece = clothingPieces[0];
            // A destroyed entry compares as null, so it is removed here and MakeUnavaliable then
            // ignores it.
            if (!pooledClothingPiece)
            {
                clothingPieces.RemoveAt(0);
                if (clothingPieces.Count == 0)
                {
                    avaliablePooled.Remove(guid);
                }
            }
            MakeUnavaliable(pooledClothingPiece);
            clothingPiece = pooledClothingPiece;
            if (!clothingPiece || clothingPiece.IsDestroyed())
            {
                // Each pass removes one stale entry, so the recursion ends at a live piece or at
                // an empty pool and the instantiate branch.
                clothingPiece = PopOrAllocClothing(clothingPiecePrefab);
            }
        }
        else
        {
            clothingPiece = Instantiate(clothingPiecePrefab, transform);
            if (clothingPiece)
            {
                // Keeps the prefab's name rather than the "(Clone)" name Instantiate gives.
                clothingPiece.gameObject.name = clothingPiecePrefab.gameObject.name;
            }
        }
        return clothingPiece;
    }
}
