/*
 * Manages a player's active pet over the network. The local owner reads the selected pet from
 * saved data and sends its prefab ID and data to the server by RPC. The server loads the prefab,
 * spawns it under the player's network owner, destroys the previous pet and broadcasts the new
 * pet's network ID so clients can bind to it. Awake hooks into PlayerController callbacks, so the
 * RPC IDs, networkObject and persistentData are only usable after those callbacks fire. Each frame
 * the owner also shows a flourish hint when facing a nearby pet, and the server can run a
 * coroutine that sends the player into a house's pet bed.
 */
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerController))]
public class PlayerControllerPet : MonoBehaviour
{
    public const int MaxPets = 3;
    public const int MaxNameCharacters = 15;

    /// <summary>
    /// RPC IDs are assigned in RegisterRPCs; until then both are zero.
    /// </summary>
    byte RPC_SERVER_SET_ACTIVE_PET;
    byte RPC_CLIENT_ON_PET_SPAWNED;

    PlayerController playerController;
    PlayerControllerInputManager playerControllerInputManager;
    PlayerControllerInputHint playerControllerInputHint;
    PlayerControllerInteractor playerControllerInteractor;

    HawkNetworkObject networkObject;

    /// <summary>
    /// Set by OnPetSpawned, both on the server after spawning and on clients after the spawn RPC,
    /// and destroyed when a new pet replaces it.
    /// </summary>
    Pet activePet;
    /// <summary>
    /// Assigned in OnPersistentDataLoaded; several methods below skip their work while it is still
    /// null.
    /// </summary>
    SavePlayerPersistentData persistentData;

    /// <summary>
    /// Handle to the running bed coroutine, so a new bed request can stop the previous one first.
    /// </summary>
    Coroutine petInHouseBedCoroutine;

    /// <summary>
    /// Resolved once in Awake from the Rewired action name below; the name string itself is also
    /// the key for adding and removing the input hint.
    /// </summary>
    int rewired_FlourishID;
    const string Rewired_FlourishID = "Character_Special_02";
    const float Flourish_InputDistance = 4.0f;

    void Awake()
    {
        playerController = GetComponent<PlayerController>();
        if (playerController)
        {
            playerController.networkStart.AddCallback(NetworkStart);
            playerController.registerRPCs.AddCallback(RegisterRPCs);
            playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
        }

        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
        if(playerControllerInputManager)
        {
            // A Rewired player may already be assigned before this subscription exists, so the
            // current one is taken immediately and later changes arrive through the event.
            if (playerControllerInputManager.GetRewiredPlayer() != null)
            {
                OnRewiredPlayerAssigned(playerControllerInputManager.GetRewiredPlayer());
            }
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }
        playerControllerInputHint = GetComponent<PlayerControllerInputHint>();
        playerControllerInteractor = GetComponent<PlayerControllerInteractor>();

        rewired_FlourishID = ReInput.mapping.GetActionId(Rewired_FlourishID);
    }
    Player player;
    void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_ON_PET_SPAWNED = networkObject.RegisterRPC(ClientOnPetSpawned);
        RPC_SERVER_SET_ACTIVE_PET = networkObject.RegisterRPC(ServerSetActivePet);
    }
    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Destroys the pet's network object along with this component, so the pet does not outlive its
    /// owner.
    /// </summary>
    private void OnDestroy()
    {
        if (activePet && activePet.networkObject != null)
        {
            activePet.networkObject.Destroy();
        }
    }

    private void Update()
    {
        // networkObject stays null until NetworkStart runs, so nothing happens before the object
        // is networked.
        if (networkObject == null)
            return;

        if(networkObject.IsOwner())
        {
            UpdatePetInput();
        }
    }
    /// <summary>
    /// Recomputes the flag from scratch every frame, so the hint is removed on the first frame any
    /// condition fails: no Rewired player, no pet, an entered action, disabled gameplay input, or a
    /// pet not allowed to flourish.
    /// </summary>
    void UpdatePetInput()
    {
        bool bFlourishButtonActive = false;
        if(player != null && activePet
            && playerControllerInteractor && playerControllerInteractor.HasEnteredAction() == false
            && playerControllerInputManager.IsGameplayInputEnabled())
        {
            PetMovement petMovement = activePet.GetPetMovement();
            if(petMovement && petMovement.IsPetAllowedToFlourish())
            {
                Transform playerCharacterTransform = playerController.GetPlayerTransform();
                if(playerCharacterTransform)
                {
                    // Pet 3 units straight ahead gives dot 1.0 and magnitude 3 < 4, so the hint
                    // shows; a pet 3 units away at 45 degrees gives dot about 0.707 < 0.8, so it
                    // does not.
                    Vector3 deltaToPet = activePet.transform.position - playerCharacterTransform.position;
                    // The dot product uses the normalised delta, so the 0.8 threshold checks only
                    // the angle. Distance is limited separately by the 4-unit limit.
                    bFlourishButtonActive = (Vector3.Dot(deltaToPet.normalized, playerCharacterTransform.forward) >= 0.8f && deltaToPet.magnitude < Flourish_InputDistance);
                }
            }
        }

        if (playerControllerInputHint)
        {
            if(bFlourishButtonActive)
            {
                // Called on every frame the flag is true, with OnInteractPet as the callback that
                // acts on the button.
                playerControllerInputHint.AddHint(this, Rewired_FlourishID, "Interact with Pet", OnInteractPet, 5, false);
            }
            else
            {
                playerControllerInputHint.RemoveHint(this, Rewired_FlourishID);
            }
        }
    }
    /// <summary>
    /// Rechecks gameplay input and requires the button to have gone down this frame before
    /// triggering the flourish on the active pet's movement.
    /// </summary>
    void OnInteractPet(InputHintData hintData, Player player)
    {
        if(playerControllerInputManager.IsGameplayInputEnabled())
        {
            if(player.GetButtonDown(rewired_FlourishID))
            {
                if(activePet)
                {
                    PetMovement petMovement = activePet.GetPetMovement();
                    if(petMovement)
                    {
                        petMovement.TriggerFlourish(true);
                    }
                }
            }
        }
    }

    void OnPersistentDataLoaded(SavePlayerPersistentData persistentData)
    {
        // Stored first because OnPetUnlockedChanged and SpawnActivePet both read the saved pet
        // data.
        this.persistentData = persistentData;

        OnPetUnlockedChanged();

        //Spawn Active Pet
        if (networkObject.IsOwner() && !activePet)
        {
            // Only the owner spawns, only if no pet exists yet, and it asks for the pet to be sent
            // to the house bed.
            SpawnActivePet(true);
        }
    }
    /// <summary>
    /// Runs only for the local player: after data load and after each successful unlock or lock, it
    /// grants the ghost-pet achievement if that pet is unlocked.
    /// </summary>
    void OnPetUnlockedChanged()
    {
        if(playerController && playerController.IsLocal())
        {
            MiscDataScriptableObject miscData = UnitySingleton<PersistentContentManager>.Instance.GetMiscData();
            if(miscData)
            {
                Pet ghostPet = miscData.GetGhostPet();
                if (ghostPet)
                {
                    if(ghostPet.IsUnlocked(playerController))
                    {
                        AchievementManager.Instance.UnlockAchievement(WobblyAchievement.UNLOCK_GHOST_PET, playerController);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Shared by the server spawn path and the client RPC path, so both sides record the pet and
    /// call Setup with this controller.
    /// </summary>
    void OnPetSpawned(Pet pet)
    {
        activePet = pet;
        if (playerController && playerController.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.BUY_FIRST_PET, playerController);
        }

        //Setup
        pet.Setup(playerController);
    }

    /// <summary>
    /// Owner only; an explicit pet that is not unlocked is refused, while a null pet passes the
    /// check and its data, possibly null, is written to the slot.
    /// </summary>
    public void SetPetSlot(int slotIndex, Pet pet, PetData? data)
    {
        if (networkObject == null)
            return;
        if (!networkObject.IsOwner())
            return;

        if (pet && pet.IsUnlocked(playerController) == false)
            return;

        if (persistentData != null)
        {
            persistentData.PetData.SetPetData(slotIndex, data);
        }
    }
    public void UnlockPet(Pet pet)
    {
        if (persistentData != null && pet)
        {
            // The follow-up achievement check and log run only when the save data's UnlockPet
            // returns true; LockPet below follows the same pattern.
            if (persistentData.PetData.UnlockPet(pet.GetGuid()))
            {
                OnPetUnlockedChanged();
                Debug.Log($"Pet Unlocked: {pet.gameObject.name}");
            }
        }
    }
    public void LockPet(Pet pet)
    {
        if (persistentData != null && pet)
        {
            if (persistentData.PetData.LockPet(pet.GetGuid()))
            {
                OnPetUnlockedChanged();
                Debug.Log($"Pet Locked: {pet.gameObject.name}");
            }
        }
    }
    public bool IsPetUnlocked(Pet pet)
    {
        if (!pet)
            return false;
        Guid petGuid = pet.GetGuid();
        // False when no pet is given or the save data has not loaded yet.
        return persistentData != null && persistentData.PetData.IsUnlocked(petGuid);
    }

    /// <summary>
    /// Exits at once if an override was requested but none was supplied; otherwise it uses the
    /// override or the last house the player bought.
    /// </summary>
    IEnumerator PetInHouseBedCoroutine(Pet petInstance, BuyableHouse overrideHouse = null, bool bUseOverrideHouse = false)
    {
        //Trying to use an override but there is no override exist
        if (!overrideHouse && bUseOverrideHouse)
            yield break;

        // Waits for loading, pauses half a second, then waits again, so the bed lookup only runs
        // when loading is finished after the pause too.
        yield return WaitUntilAllLoadingComplete();

        yield return new WaitForSeconds(0.5f);
        yield return WaitUntilAllLoadingComplete();

        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
        if (unlocker)
        {
            BuyableHouse house = null;
            if(bUseOverrideHouse)
            {
                house = overrideHouse;
            }
            else
            {
                house = unlocker.GetLastHouseBrought();
            }

            if (house)
            {
                var houseProps = house.GetHouseProps();
                // Picks the first house prop that carries a pet bed interaction, skipping null
                // entries.
                var bedProp = houseProps.Find((x) => x && x.GetComponent<PetBedActionInteract>());
                if (bedProp)
                {
                    var networkBahaviour = bedProp.GetComponent<HawkNetworkBehaviour>();
                    if (networkBahaviour)
                    {
                        //Wait until it has been networked
                        yield return new WaitUntil(() => networkBahaviour && networkBahaviour.networkObject != null);

                        // Checked again because the prop may have been destroyed during the wait
                        // above.
                        if (bedProp)
                        {
                            PetBedActionInteract actionInteract = bedProp.GetComponent<PetBedActionInteract>();
                            if (actionInteract)
                            {
                                actionInteract.RequestEnter(playerController);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server only; any earlier bed coroutine is stopped so only one request runs at a time.
    /// </summary>
    public void SetActivePetInBed(BuyableHouse overrideHouse = null, bool bUseOverrideHouse = false)
    {
        if (networkObject == null)
            return;
        if (!networkObject.IsServer())
        {
            Debug.LogError("Only the server can put the pet in the bed");
            return;
        }

        if (petInHouseBedCoroutine != null)
            StopCoroutine(petInHouseBedCoroutine);
        petInHouseBedCoroutine = StartCoroutine(PetInHouseBedCoroutine(activePet, overrideHouse, bUseOverrideHouse));
    }

    /// <summary>
    /// Resolves the prefab's network asset reference and loads it asynchronously; the release of
    /// that asset is appended to the spawn callback, so it is released after the pet spawns. If no
    /// reference is found, nothing happens.
    /// </summary>
    void ServerSetActivePet(Guid petPrefabGuid, PetData? petData, Action<Pet> onPetSpawned, bool bTryPutInHouseBed = false)
    {
        var addressableReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(petPrefabGuid);
        if(addressableReference != null)
        {
            AddressablesManager.LoadAssetAsync_Fix(addressableReference, (x) =>
            {
                Pet pet = (x as GameObject).GetComponent<Pet>();
                onPetSpawned += (pet) =>
                {
                    AddressablesManager.ReleaseAssetAsync_Fix(addressableReference);
                };
                ServerSetActivePet(pet, petData, onPetSpawned, bTryPutInHouseBed);
            });
        }
    }
    /// <summary>
    /// Server only; the pet spawns at the player's character position, or with a null position when
    /// there is no character transform. A null prefab spawns nothing and leaves the current pet in
    /// place.
    /// </summary>
    void ServerSetActivePet(Pet petPrefab, PetData? petData, Action<Pet> onPetSpawned, bool bTryPutInHouseBed = false)
    {
        if (networkObject == null)
            return;
        if (!networkObject.IsServer())
            return;

        Vector3? spawnPos = null;
        if(playerController)
        {
            var playerCharacterTransform = playerController.GetPlayerTransform();
            if(playerCharacterTransform)
            {
                spawnPos = playerCharacterTransform.position;
            }
        }

        if(petPrefab)
        {
            // The spawned pet is owned by this player's network owner, not by the server.
            NetworkPrefab.SpawnNetworkPrefab(petPrefab.gameObject, (x) =>
            {
                //Destroy the old pet
                if (activePet)
                {
                    // The old pet is only destroyed inside the spawn callback, after the new pet
                    // exists.
                    activePet.networkObject.Destroy();
                }

                Pet pet = x as Pet;
                if (pet)
                {
                    if (petData != null)
                    {
                        pet.SetPetData(petData.Value);
                    }

                    // OnPetSpawned must run before the bed step, because SetActivePetInBed passes
                    // the new activePet to the coroutine.
                    OnPetSpawned(pet);
                    onPetSpawned?.Invoke(pet);

                    //Tell everyone someone has spawned
                    networkObject.SendRPC(RPC_CLIENT_ON_PET_SPAWNED, true, RPCRecievers.All, pet.networkObject.GetNetworkID());

                    if (bTryPutInHouseBed)
                    {
                        SetActivePetInBed();
                    }
                }
            }, spawnPos, null, networkObject.GetOwner(), false, true, false, true);
        }
    }

    /// <summary>
    /// The server already ran OnPetSpawned while spawning, so it ignores this; clients wait until
    /// the object with the sent ID exists locally before binding it.
    /// </summary>
    void ClientOnPetSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        uint petNetworkID = reader.ReadUInt32();
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Pet>(petNetworkID, OnPetSpawned));
    }
    /// <summary>
    /// Accepted only on the server and only from this object's owner. The read order (has-pet flag,
    /// bed flag, GUID, sized bytes) must match the payload written in SetPet.
    /// </summary>
    void ServerSetActivePet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;
        if (info.sender != networkObject.GetOwner())
            return;

        bool bHasPet = reader.ReadBoolean();
        bool bTryPutInBed = reader.ReadBoolean();
        if(bHasPet)
        {
            Guid prefabGuid = reader.ReadGUID();
            PetData petData = reader.ReadBytesAndSize().Deserialize<PetData>(); ;

            // Defers resolving the prefab until the persistent content manager reports it has
            // loaded.
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
            {
                ServerSetActivePet(prefabGuid, petData, null, bTryPutInBed);
            });
        }
        else
        {
            // The cast selects the prefab overload, which returns without spawning because the
            // prefab is null.
            ServerSetActivePet((Pet)null, null, null);
        }
    }

    /// <summary>
    /// Local player only; looks up the selected slot's prefab by its GUID and requests the spawn
    /// from the server.
    /// </summary>
    public void SpawnActivePet(bool bTryPutInHouseBed = false)
    {
        if (playerController && playerController.IsLocal())
        {
            PetData? petData = persistentData.PetData.GetSelectedPet();
            if(petData != null)
            {
                var petPrefab = UnitySingleton<PetManager>.Instance.GetPetPrefab(petData.Value.guid);
                if(petPrefab)
                {
                    SetPet(petPrefab, petData.Value, bTryPutInHouseBed);
                }
            }
        }
    }
    /// <summary>
    /// Saves the new selected slot first, then respawns from it without the bed step.
    /// </summary>
    public void SetActivePet(int petSlotIndex)
    {
        if (networkObject == null)
            return;

        if (playerController != null && playerController.IsLocal() && persistentData != null)
        {
            persistentData.PetData.SetSelectedPetIndex(petSlotIndex);
            SpawnActivePet();
        }
    }
    /// <summary>
    /// Returns null for non-local players or when the save data or its pet data is missing.
    /// </summary>
    public PetData? GetPetInSlot(int petSlotIndex)
    {
        PetData? petData = null;
        if (playerController && playerController.IsLocal())
        {
            var persistentData = playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                if (persistentData.PetData != null)
                {
                    petData = persistentData.PetData.GetPet(petSlotIndex);
                }
            }
        }

        return petData;
    }
    /// <summary>
    /// Sends the request to the server; the argument order here is the layout ServerSetActivePet
    /// reads back.
    /// </summary>
    void SetPet(Pet petPrefab, PetData data, bool bTryPutInHouseBed = false)
    {
        if (networkObject == null)
            return;

        if (playerController != null && playerController.IsLocal())
        {
            if (petPrefab != null)
            {
                networkObject.SendRPC(RPC_SERVER_SET_ACTIVE_PET, RPCRecievers.Server, true, bTryPutInHouseBed, petPrefab.GetAssetId(), data.SerializeNonAlloc());
                return;
            }

            networkObject.SendRPC(RPC_SERVER_SET_ACTIVE_PET, RPCRecievers.Server, false, false);
            return;
        }
    }

    public Pet GetActivePet()
    {
        return activePet;
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the wait ends when there is no WorldManager, or when
    /// all scene loading has finished and the extra scenes are loaded.
    /// </summary>
    internal static IEnumerator WaitUntilAllLoadingComplete()
    {
        yield return new WaitUntil(() =>
        {
            WorldManager worldManager = UnitySingleton<WorldManager>.Instance;
            return HawkSceneManager.HasFinishedAllSceneAsyncLoading() && worldManager && worldManager.HasLoadedExtraScenes() || !worldManager;
        });
    }
}
