/// <summary>
/// Builds the per-player settings page. CreateOptionsPage_Internal picks a settings slot and passes
/// that player's settings to OnSettingsDataLoaded: the controller's selected save slot if the
/// Rewired player has a controller, otherwise the last selected slot. OnSettingsDataLoaded stops on
/// a null player, options data or settings data. Otherwise it registers options whose setters write
/// straight into the shared SaveOptionsData or the slot's SavePlayerSettingsData. The P1 gamepad
/// toggle appears only off console, and only for local player 0 or a player without a controller.
/// The FOV option gets an extra on-changed delegate that applies each new value to the player's
/// gameplay camera live, looking the camera up again on every change.
/// </summary>
public class UIOptionsSettingsPage : UIOptionsPage
{
    protected override void CreateOptionsPage_Internal(Rewired.Player player)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerController(player);
        if (playerController)
        {
            OnSettingsDataLoaded(player, SaveGameManager.Instance.GetPlayerSettingsData(playerController.GetPlayerSaveSelectedSlot()));
        }
        else
        {
            OnSettingsDataLoaded(player, SaveGameManager.Instance.GetPlayerSettingsData(SaveGameManager.Instance.GetLastSelectedPlayerSlot()));
        }
    }

    private void OnSettingsDataLoaded(Rewired.Player player, SavePlayerSettingsData settingsData)
    {
        if (player == null)
        {
            return;
        }

        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        if (optionsData == null || settingsData == null)
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerController(player);

        if (!playerController || playerController.GetLocalPlayerid() == 0)
        {
            if (!UnityEngine.Application.isConsolePlatform)
            {
                CreateOptionBool(
                    "Enable P1 Gamepad",
                    optionsData.bUsePlayerOneGamepad,
                    (bool x) => { if (optionsData != null) { optionsData.bUsePlayerOneGamepad = x; } }, false
                );
            }
        }

        float currentSensitivity = settingsData.sensitivity;
        CreateOption(
            "Sensitivity",
            currentSensitivity,
            (float x) => { if (settingsData != null) { settingsData.sensitivity = x; } },
            0.1f, 2.0f
        );

        CreateOptionBool(
            "Look Invert Y",
            settingsData.bLookInvertY,
            (bool x) => { if (settingsData != null) { settingsData.bLookInvertY = x; } }, false
        );

        // The final delegate re-applies the currently saved value. With a saved
        // Fov of 60 and a slider moved to 80, this delegate sets the camera back to 60.
        var fovOption = CreateOption(
            "Fov",
            settingsData.Fov,
            (float x) => { if (settingsData != null) { settingsData.Fov = x; } },
            30f, 90f,
            (float x) =>
            {
                PlayerController localPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerController(player);
                if (localPlayerController)
                {
                    GameplayCamera gameplayCamera = localPlayerController.GetGameplayCamera();
                    if (gameplayCamera)
                    {
                        gameplayCamera.SetFOV(settingsData.Fov, true, true);
                    }
                }
            }
        );

        if (fovOption)
        {
            fovOption.AddOnChangedDelegate((float x) =>
            {
                PlayerController localPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerController(player);
                if (localPlayerController)
                {
                    GameplayCamera gameplayCamera = localPlayerController.GetGameplayCamera();
                    if (gameplayCamera)
                    {
                        gameplayCamera.SetFOV(x, true, true);
                    }
                }
            });
        }

        CreateOptionBool(
            "Easy Grab Enabled",
            settingsData.bUseEasyGrab,
            (bool x) => { if (settingsData != null) { settingsData.bUseEasyGrab = x; } }, false
        );
    }
}
