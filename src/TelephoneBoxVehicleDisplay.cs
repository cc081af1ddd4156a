/*
 * Local, non-networked preview in which one player browses their unlocked vehicles. ShowDisplay
 * stores the box and player, shows the renderers for that player, gets the unlocked list from the
 * box, focuses the player's camera, opens the telephone UI and previews index 0. NextVehicle and
 * PreviousVehicle cycle with wrap-around; each preview replaces the last under a turning pivot,
 * with physics frozen and saved customization applied. Apply forwards the preview to
 * TelephoneBox.ClientSpawnVehicle, and Cancel asks the box to let the player exit.
 */
using HawkNetworking;

using System.Collections.Generic;

using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class TelephoneBoxVehicleDisplay : MonoBehaviour
{
    private const float DisplayRotationSpeed = 10.0f;

    [SerializeField]
    private Transform vehiclePivot;
    [SerializeField]
    private CameraFocus cameraFocus;

    private PlayerVisibilityRenderer playerVisibilityRenderer;

    private PlayerController? playerController;
    private TelephoneBox? telephoneBox;

    /// <summary>
    /// Index into unlockedVehicles used by NextVehicle and PreviousVehicle, which wrap it at both
    /// ends.
    /// </summary>
    private int currentIndex;
    /// <summary>
    /// The preview instance, not a prefab; Apply passes it on, and ClientSpawnVehicle reads its
    /// GUIDComponent.
    /// </summary>
    private PlayerVehicle? currentVehicle;
    private List<PlayerVehicle>? unlockedVehicles;

    private void Awake()
    {
        playerVisibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        if (playerVisibilityRenderer)
        {
            // Hidden until ShowDisplay passes a player to Show.
            playerVisibilityRenderer.HideAll();
        }
    }

    public void ShowDisplay(TelephoneBox? telephoneBox, PlayerController? playerController)
    {
        if (!playerController)
        {
            return;
        }

        this.telephoneBox = telephoneBox;
        this.playerController = playerController;
        
        if (playerVisibilityRenderer)
        {
            playerVisibilityRenderer.Show(playerController);
        }

        if (telephoneBox)
        {
            unlockedVehicles = telephoneBox!.GetUnlockedVehicles(playerController);
        }
        
        if(playerController)
        {
            playerController!.SetOwnerCameraFocus(cameraFocus, true);

            PlayerBasedUI? playerBasedUI = playerController!.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                playerBasedUI!.GetUIGameplayCanvas()?.ShowTelephone(this);
            }
        }

        SetVehicleIndex(0);
    }

    /// <summary>
    /// Only hides the UI; TelephoneBox destroys this object right after calling it.
    /// </summary>
    public void CloseDisplay(TelephoneBox telephoneBox)
    {
        if(playerController)
        {
            PlayerBasedUI? playerBasedUI = playerController!.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                playerBasedUI!.GetUIGameplayCanvas()?.HideTelephone();
            }
        }
    }

    private void Update()
    {
        if(vehiclePivot)
        {
            // Turns 10 degrees per second about world up.
            vehiclePivot!.Rotate(Vector3.up, DisplayRotationSpeed * Time.deltaTime);
        }
    }

    /// <summary>
    /// Missing data or an out-of-range index is ignored and the current preview stays. Otherwise
    /// the old preview is destroyed before the replacement is requested.
    /// </summary>
    private void SetVehicleIndex(int index)
    {
        if(unlockedVehicles == null)
        {
            return;
        }

        if(index < 0 || index >= unlockedVehicles!.Count)
        {
            return;
        }

        if(!playerController)
        {
            return;
        }

        if (currentVehicle)
        {
            Destroy(currentVehicle!.gameObject);
        }

        PlayerVehicle? vehiclePrefab = unlockedVehicles![index];
        if (vehiclePrefab)
        {
            HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(vehiclePrefab!.gameObject, x =>
                {
                    // Rigidbodies are made kinematic so the preview does not fall off the pivot,
                    // and "(Clone)" is stripped from its name.
                    currentVehicle = x as PlayerVehicle;
                    if (currentVehicle)
                    {
                        currentVehicle!.transform.parent = vehiclePivot;
                        currentVehicle!.transform.localPosition = Vector3.zero;
                        currentVehicle!.transform.localRotation = Quaternion.identity;

                        Rigidbody[] rigidbodies = currentVehicle.GetComponentsInChildren<Rigidbody>();
                        foreach (Rigidbody rigidbody in rigidbodies)
                        {
                            rigidbody.isKinematic = true;
                        }

                        currentVehicle!.name = currentVehicle!.name.Replace("(Clone)", "");

                        // Saved customization for this vehicle is taken from the player's
                        // persistent data. Any missing link in the chain leaves the default look.
                        PlayerVehicleCustomizeBase? vehicleCustomize = currentVehicle!.GetVehicleCustomize();

                        if (vehicleCustomize)
                        {
                            SavePlayerPersistentData? playerPersistentData = playerController!.GetPlayerPersistentData();
                            if (playerPersistentData != null)
                            {
                                PlayerVehiclesData? playerVehiclesData = playerPersistentData!.VehiclesData;
                                if (playerVehiclesData != null)
                                {
                                    VehicleData? vehicleData = playerVehiclesData!.GetUnlockedData(currentVehicle);
                                    if (vehicleData != null)
                                    {
                                        VehicleCustomizeDataBase? playerVehicleCustomizeData = vehicleData!.CustomizeData;
                                        if (playerVehicleCustomizeData != null)
                                        {
                                            vehicleCustomize!.ImportVehicleCustomizeData(playerVehicleCustomizeData);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (playerVisibilityRenderer)
                    {
                        // Bake runs after setup, including when the result was not a
                        // PlayerVehicle.
                        playerVisibilityRenderer!.Bake();
                    }
                },
                Vector3.zero, Quaternion.identity);
        }
    }

    public void Apply()
    {
        if (telephoneBox)
        {
            telephoneBox!.ClientSpawnVehicle(currentVehicle, playerController!);
        }
    }

    public void Cancel()
    {
        if (telephoneBox)
        {
            ActionEnterExitInteract? actionInteract = telephoneBox!.GetActionEnterExitInteract();
            if(actionInteract)
            {
                actionInteract!.RequestExit(playerController!);
            }
        }
    }

    public void NextVehicle()
    {
        if(unlockedVehicles == null)
        {
            return;
        }

        // With 3 vehicles at index 2, Next gives 0 and Previous from 0 gives 2. With an empty list
        // they give 0 and -1, which SetVehicleIndex rejects.
        currentIndex++;
        if(currentIndex >= unlockedVehicles!.Count)
        {
            currentIndex = 0;
        }

        SetVehicleIndex(currentIndex);
    }

    public void PreviousVehicle()
    {
        if (unlockedVehicles == null)
        {
            return;
        }

        currentIndex--;
        if (currentIndex < 0)
        {
            currentIndex = unlockedVehicles!.Count - 1;
        }

        SetVehicleIndex(currentIndex);
    }

    public TelephoneBox? GetTelephoneBox()
    {
        return telephoneBox;
    }

    public PlayerController? GetPlayerController()
    {
        return playerController;
    }

    /// <summary>
    /// Assumes ShowDisplay has already filled unlockedVehicles.
    /// </summary>
    public bool HasVehicles()
    {
        return unlockedVehicles!.Count > 0;
    }
}
