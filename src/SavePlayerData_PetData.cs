/*
 * PetData describes one pet, with a GUID, a name and a colour, and is sent over the network. On
 * receipt, the name is passed through the bad-word manager and cut to 15 characters. PlayerPetData
 * keeps three fixed pet slots, a selected slot index and a list of unlocked pet GUIDs. Default
 * sets the selection to -1, which matches no slot. PostLoad creates the slot array and the unlock
 * list when they are missing.
 */
using System;
using System.Collections.Generic;
using Crosstales.BWF.Model.Enum;
using HawkNetworking;
using UnityEngine;

[Serializable]
public struct PetData : IHawkMessage
{
    public Guid guid;
    public string petName;
    public SerializableColor petColor;

    public void Deserialize(HawkNetReader reader)
    {
        guid = reader.ReadGUID();
        petName = reader.ReadString();
        petColor = reader.ReadColor();

        // Filters any bad words
        petName = Crosstales.BWF.BWFManager.Instance.ReplaceAll(petName, ManagerMask.All);

        // Enforces a maximum name length
        if(petName.Length >= 15)
        {
            // For example, a 20-character name keeps its first 15 characters, and a name of
            // exactly 15 characters comes back unchanged.
            petName = petName.Substring(0, 15);
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(guid);
        writer.Write(petName);
        writer.Write(petColor);
    }
}

[Serializable]
public class PlayerPetData : ISaveGame
{
    public void Default()
    {
        selectedPetIndex = -1;
    }

    public void PreSave()
    {
    }

    private PetData[] petDatas;

    /// <summary>
    /// Stored as an sbyte, so SetSelectedPetIndex wraps larger ints, and 200 becomes -56. Any
    /// negative index makes GetSelectedPet return null.
    /// </summary>
    private sbyte selectedPetIndex;

    private List<Guid> unlockedPets;

    public void PostLoad()
    {
        if (petDatas == null)
        {
            // PostLoad must run before SetPetData or GetPet, because both read petDatas.Length.
            petDatas = new PetData[3];
        }
        if (unlockedPets == null)
        {
            unlockedPets = new List<Guid>();
        }
    }

    public bool IsValid()
    {
        return true;
    }

    public void SetSelectedPetIndex(int selectedPetIndex)
    {
        this.selectedPetIndex = (sbyte)selectedPetIndex;
    }

    public void SetPetData(int dataSlot, PetData? data = null)
    {
        // Slot numbers out of range are ignored.
        if (dataSlot < 0 || dataSlot >= petDatas.Length)
        {
            return;
        }   

        // Passing no data stores default(PetData), which has an empty GUID and a null name.
        petDatas[dataSlot] = data.GetValueOrDefault();
    }

    public PetData? GetSelectedPet()
    {
        return GetPet(selectedPetIndex);
    }

    public PetData? GetPet(int slotIndex)
    {
        // Returns null for out-of-range slots, including the -1 that means no selection.
        if (slotIndex < 0 || slotIndex >= petDatas.Length)
        {
            return null;
        }

        return petDatas[slotIndex];
    }

    public int GetSelectedPetIndex()
    {
        return selectedPetIndex;
    }

    public bool UnlockPet(Guid petGUID)
    {
        // Returns false for an empty GUID or one that is already unlocked, so the list holds no
        // duplicates added here.
        if (IsUnlocked(petGUID) || petGUID == Guid.Empty)
        {
            return false;
        }

        if(unlockedPets != null)
        {
            unlockedPets.Add(petGUID);
            return true;
        }

        return false;
    }

    public bool LockPet(Guid petGUID)
    {
        if(!IsUnlocked(petGUID))
        {
            return false;
        }

        if(unlockedPets != null && unlockedPets.Remove(petGUID))
        {
            return true;
        }

        return false;
    }

    public bool IsUnlocked(Guid petGUID)
    {
        return unlockedPets != null && unlockedPets.Contains(petGUID);
    }
}
