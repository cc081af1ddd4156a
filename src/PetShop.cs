using System;
using System.Collections.Generic;
using UnityEngine;

// A shop for buying pets, sitting in the shop will show the pet in a render texture
// The pet can then be purchased and put into any of the 3 slots.
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class PetShop : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// A missing data asset makes GetPetCost return 0, so the shop then counts as free; PurchasePet
    /// still refuses to run without it.
    /// </summary>
    [SerializeField]
    private ShopPetData petShopData;

    [SerializeField]
    private PetShopDisplay displayPrefab;

    // List of currently instaitated shop displays for local players
    private Dictionary<PlayerController, PetShopDisplay> displays = new Dictionary<PlayerController, PetShopDisplay>();

    private ActionEnterExitInteract actionInteract;

    protected override void Awake()
    {
        base.Awake();

        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.onDriverChanged += OnDriverChanged;
        }
    }
    protected override void OnValidate()
    {
        base.OnValidate();

        // Always keep kinematic, this is for camera and interactions, shouldnt be moved via physics
        Rigidbody body = GetComponent<Rigidbody>();
        if (body)
        {
            body.isKinematic = true;
        }
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Displays are spawned as root objects, not children of the shop. They are stopped and
        // destroyed here so their pet instance and render texture do not outlive the shop.
        foreach(var display in displays)
        {
            if (display.Value) 
            {
                display.Value.StopPetDisplay(display.Key);
                Destroy(display.Value.gameObject);
            }
        }

        displays.Clear();
    }

    // When the driver changes, stop shopping for the previous driver and start shopping for the current one
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // The previous driver is torn down before the new one starts, so no display lingers for a
        // player who has left. If both are the same player, the display is recreated.
        if (previousDriver)
        {
            StopShopping(previousDriver);
        }

        if (currentDriver)
        {
            StartShopping(currentDriver);
        }
    }

    // For purchasing a pet, load its prefab and give it to the player (server assigned)
    // This is called from the UI, this should start a confirmation first if slot has pet
    public void PurchasePet(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        if (!petShopData)
            return;

        if (playerController && playerController.IsLocal() && petShopData)
        {
            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
            {
                PlayerControllerPet playerPet = playerController.GetPlayerControllerPet();
                if (playerPet)
                {
                    int moneyAmount = employment.GetLocalMoney();
                    // Affordability uses the locally known balance, and a free pet skips the
                    // check. With 100 money, a cost of 100 is allowed and a cost of 101 is not.
                    if (IsFree() || moneyAmount - GetPetCost() >= 0)
                    {
                        PetData? existingPet = playerPet.GetPetInSlot(petSlotIndex);
                        // An occupied slot needs a Yes from the player before it is overwritten.
                        // No does nothing and leaves the player in the shop.
                        if (existingPet.HasValue && existingPet.Value.guid != Guid.Empty)
                        {
                            // If there is an existing pet here ask for confirmation
                            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                            if (playerBasedUI && playerBasedUI.GetUIPromptCanvas())
                            {
                                playerBasedUI.GetUIPromptCanvas().ShowPrompt("Replace pet", "This slot already has a pet, using this slot will replace the current pet in this slot, do you wish to continue?",
                                    new PromptButtonAction("Yes", ()=> 
                                        {
                                            PurchasePet_Internal(playerController, petData, petSlotIndex);
                                        }),
                                    new PromptButtonAction("No", null)
                                );
                            }
                            // This returns even when no prompt canvas exists, so an occupied slot
                            // is never replaced without confirmation.
                            return;
                        }

                        // No pet here, just purchase
                        PurchasePet_Internal(playerController, petData, petSlotIndex);
                        return;
                    }
                }
            }
        }
    }

    // Actual purchase logic behind the scenes after UI confirmation
    private void PurchasePet_Internal(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        // Every path ends with a request to leave the shop, even when no prefab, employment or pet
        // component was found.
        Pet petPrefab = petShopData.GetPetPrefab();
        if (petPrefab)
        {
            // So the server knows which pet prefab to spawn
            petData.guid = petPrefab.GetGuid();

            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
            {
                PlayerControllerPet playerPet = playerController.GetPlayerControllerPet();
                if (playerPet)
                {
                    // Only deduct from currency if this pet is paid
                    if (!IsFree())
                    {
                        // The cost is negated so UpdateMoney subtracts it; a cost of 50 is applied
                        // as -50.
                        employment.UpdateMoney(-GetPetCost());
                    }

                    // Assign pet to player, server handles the rest such as spawning and updating the network object for all clients
                    playerPet.SetPetSlot(petSlotIndex, petPrefab, petData);
                    // The bought pet becomes the active one straight away.
                    playerPet.SetActivePet(petSlotIndex);
                }
            }
        }

        // Request to stop shopping after purchase
        RequestStopShopping(playerController);
    }   

    // Instantiate a local pet shop display prefab to display the pet prefab for this shop
    void StartShopping(PlayerController playerController)
    {
        // Displays exist only for local players. A remote driver gets nothing rendered on this
        // machine.
        if (playerController == null || !playerController.IsLocal())
            return;

        if (!displayPrefab || !petShopData)
            return;

        // Already shopping
        if (displays.ContainsKey(playerController))
            return;

        // Every display spawns at the same point high above the origin. Each still shows only its
        // own pet because of the layer switching in PetShopDisplay.
        PetShopDisplay instance = Instantiate(displayPrefab, new Vector3(0.0f, 10000.0f, 0.0f), Quaternion.identity);
        if (instance)
        {
            instance.StartPetDisplay(playerController, this, petShopData.GetPetPrefab());

            // Keep track of local player to displays
            displays.Add(playerController, instance);
        }
    }

    // Destroy the local pet shop display prefab used for this shop
    void StopShopping(PlayerController playerController)
    {
        if (playerController == null || !playerController.IsLocal())
            return;

        PetShopDisplay instance;
        if (displays.TryGetValue(playerController, out instance))
        {
            if (instance)
            {
                instance.StopPetDisplay(playerController);
                Destroy(instance.gameObject);
            }

            displays.Remove(playerController);
        }
    }

    public void RequestStopShopping(PlayerController playerController)
    {
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public int GetPetCost()
    {
        return petShopData != null ? petShopData.GetCost() : 0;
    }

    public string GetPetDescription()
    {
        return petShopData != null ? petShopData.GetDescription() : "Unknown";
    }

    public bool IsFree()
    {
        return GetPetCost() == 0;
    }

    public bool CanAfford(PlayerController playerController)
    {
        if (IsFree())
            return true;

        // Check if player can afford the pet
        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        // Without an employment component, only a free pet is affordable.
        if (employment != null)
        {
            int moneyAmount = employment.GetLocalMoney();
            if (moneyAmount - GetPetCost() >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
