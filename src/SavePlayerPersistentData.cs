/*
 * Collects all of a player's persistent data: current clothes, wardrobe, vehicles, houses, misc
 * data and pets. PreSave and PostLoad first create any part that is null and then forward the call
 * to each part, so afterwards every part is non-null. The network message carries only the current
 * clothes, houses and misc data, in that order. IsValid dereferences every part without a null
 * check, so it relies on PreSave or PostLoad having run first.
 */
using HawkNetworking;
using System;

[Serializable]
public class SavePlayerPersistentData : IHawkMessage, ISaveGame
{
    public PlayerClothesData CurrentClothes { get; set; }

    public PlayerWardrobeData WardrobeData { get; set; }

    public PlayerVehiclesData VehiclesData { get; set; }

    public PlayerHousesData HousesData { get; set; }

    public PlayerMiscData MiscData { get; set; }

    public PlayerPetData PetData { get; set; }

    public void Default()
    {
        // CurrentClothes is a struct property, so this call, like the PreSave and PostLoad calls
        // on it, works on a copy.
        CurrentClothes.Default();
        // HousesData gets no Default call, and parts still null are skipped by the
        // null-conditional operator.
        WardrobeData?.Default();
        VehiclesData?.Default();
        MiscData?.Default();
        PetData?.Default();
    }

    public void Deserialize(HawkNetReader reader)
    {
        // The read order must match the write order in Serialize.
        CurrentClothes = reader.ReadHawkMessage<PlayerClothesData>();
        HousesData = reader.ReadHawkMessage<PlayerHousesData>();
        MiscData = reader.ReadHawkMessage<PlayerMiscData>();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(CurrentClothes);
        writer.Write(HousesData);
        writer.Write(MiscData);
    }

    public void PreSave()
    {
        CurrentClothes.PreSave();

        if (WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }
        if (VehiclesData == null)
        {
            VehiclesData = new PlayerVehiclesData();
        }
        if (HousesData == null)
        {
            HousesData = new PlayerHousesData();
        }
        if(MiscData == null)
        {
            MiscData = new PlayerMiscData();
        }
        if(PetData == null)
        {
            PetData = new PlayerPetData();
        }

        WardrobeData.PreSave();
        VehiclesData.PreSave();
        HousesData.PreSave();
        MiscData.PreSave();
        PetData.PreSave();
    }

    public void PostLoad()
    {
        CurrentClothes.PostLoad();

        if(WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }
        if(VehiclesData == null)
        {
            VehiclesData = new PlayerVehiclesData();
        }
        if(HousesData == null)
        {
            HousesData = new PlayerHousesData();
        }
        if(MiscData == null)
        {
            MiscData = new PlayerMiscData();
        }
        if(PetData == null)
        {
            PetData = new PlayerPetData();
        }

        // Every part exists at this point, so each PostLoad can run its own cleanup.
        WardrobeData.PostLoad();
        VehiclesData.PostLoad();
        HousesData.PostLoad();
        MiscData.PostLoad();
        PetData.PostLoad();
    }

    public void ApplyCurrentClothesToWardrobe()
    {
        if(WardrobeData == null)
        {
            WardrobeData = new PlayerWardrobeData();
        }

        // Pieces are matched by prefab GUID alone, so the owned piece gets the worn piece's
        // colour. A FindIndex result of -1 means the piece is not owned and is skipped.
        int hatIndex = WardrobeData.WardrobeHats.FindIndex(x => x.IsClothingPiece(CurrentClothes.ClothingHat));
        int topIndex = WardrobeData.WardrobeTops.FindIndex(x => x.IsClothingPiece(CurrentClothes.ClothingTop));
        int bottomIndex = WardrobeData.WardrobeBottoms.FindIndex(x => x.IsClothingPiece(CurrentClothes.ClothingBottom));
        int outfitIndex = WardrobeData.WardrobeOutfits.FindIndex(x => x.IsClothingPiece(CurrentClothes.ClothingOutfit));

        if (hatIndex >= 0)
        {
            WardrobeData.WardrobeHats[hatIndex] = CurrentClothes.ClothingHat;
        }
        if (topIndex >= 0)
        {
            WardrobeData.WardrobeTops[topIndex] = CurrentClothes.ClothingTop;
        }
        if (bottomIndex >= 0)
        {
            WardrobeData.WardrobeBottoms[bottomIndex] = CurrentClothes.ClothingBottom;
        }
        if (outfitIndex >= 0)
        {
            WardrobeData.WardrobeOutfits[outfitIndex] = CurrentClothes.ClothingOutfit;
        }
    }

    public bool IsValid()
    {
        // PlayerClothesData.IsValid always returns true, so this check never fails.
        if(!CurrentClothes.IsValid())
        {
            return false;
        }

        if (!WardrobeData.IsValid())
        {
            return false;
        }

        if (!VehiclesData.IsValid())
        {
            return false;
        }

        if (!HousesData.IsValid())
        {
            return false;
        }

        if (!MiscData.IsValid())
        {
            return false;
        }

        if (!PetData.IsValid())
        {
            return false;
        }

        return true;
    }
}
