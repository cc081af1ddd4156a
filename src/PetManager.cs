/*
 * Keeps a registry of pet prefabs keyed by Guid, using a dictionary for lookup and a list that
 * keeps registration order for enumeration; Register and Unregister update both together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class PetManager : UnitySingleton<PetManager>
{

    private Dictionary<Guid, Pet> registeredPetHashTable = new Dictionary<Guid, Pet>();
    private List<Pet> registeredPets = new List<Pet>();

    public Pet GetPetPrefab(Guid guid) {

        // Leaves pet as null when the Guid is not registered, so callers receive null.
        registeredPetHashTable.TryGetValue(guid, out var pet);

        return pet;
    }
    public bool IsRegistered(Pet pet) {
        return registeredPetHashTable.ContainsKey(pet.GetGuid());
    }
    public Pet[] GetAllPets() {
        // Returns a copy, so callers cannot change the registry through it.
        return registeredPets.ToArray();
    }

    public void Register(IList<Pet> pets) {
        for (int i = 0; i < pets.Count; i++) {
            Register(pets[i]);
        }
    }
    public void Unregister(IList<Pet> pets) {
        for (int i = 0; i < pets.Count; i++) {
            Unregister(pets[i]);
        }
    }
    public void Register(Pet pet) {
        if (!pet) {
            return;
        }
        Guid guid = pet.GetGuid();
        // Dictionary.Add throws on a Guid that is already present, before the list is touched, so
        // a duplicate never reaches the list.
        registeredPetHashTable.Add(guid, pet);
        registeredPets.Add(pet);
    }
    public void Unregister(Pet pet) {
        if (!pet) {
            return;
        }

        Guid guid = pet.GetGuid();
        // Removing a pet that was never registered changes neither collection.
        registeredPetHashTable.Remove(guid);
        registeredPets.Remove(pet);
    }
}
