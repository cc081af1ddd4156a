/*
 * PlayerClothesData is the outfit a player is wearing: one ClothingPieceData each for hat, top,
 * bottom and outfit. It is written to the network in that fixed order. ClothingPieceData pairs a
 * prefab GUID with a primary colour. A piece counts as valid only when its GUID is not empty, and
 * two pieces match when their GUIDs are equal, whatever their colours.
 */
using System;
using HawkNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public struct PlayerClothesData : IHawkMessage, ISaveGame
{
    public ClothingPieceData ClothingHat { get; set; }

    public ClothingPieceData ClothingTop { get; set; }

    public ClothingPieceData ClothingBottom { get; set; }

    public ClothingPieceData ClothingOutfit { get; set; }

    public void Default()
    {
    }

    public void Deserialize(HawkNetReader reader)
    {
        // The read order must match the write order in Serialize exactly.
        ClothingHat = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingTop = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingBottom = reader.ReadHawkMessage<ClothingPieceData>();
        ClothingOutfit = reader.ReadHawkMessage<ClothingPieceData>();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(ClothingHat);
        writer.Write(ClothingTop);
        writer.Write(ClothingBottom);
        writer.Write(ClothingOutfit);
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
    }

    public bool IsValid()
    {
        // Always returns true, even when pieces have empty GUIDs.
        return true;
    }
}

[Serializable]
public struct ClothingPieceData : IHawkMessage
{
    public Guid clothingPrefabGUID;

    public SerializableColor clothingPrimaryColor;

    public void Deserialize(HawkNetReader reader)
    {
        clothingPrefabGUID = reader.ReadGUID();
        clothingPrimaryColor = reader.ReadColor();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(clothingPrefabGUID);
        writer.Write(clothingPrimaryColor);
    }

    public bool IsClothingPiece(ClothingPiece clothingPiece)
    {
        // Unity's bool conversion treats both a null and a destroyed ClothingPiece as false.
        if(!clothingPiece)
        {
            return false;
        }

        return clothingPiece.GetGuid() == clothingPrefabGUID;
    }

    public bool IsClothingPiece(ClothingPieceData data)
    {
        // Only the GUID is compared, so a red and a blue copy of the same prefab match.
        return clothingPrefabGUID == data.clothingPrefabGUID;
    }

    public bool IsValid()
    {
        return Guid.Empty != clothingPrefabGUID;
    }
}
