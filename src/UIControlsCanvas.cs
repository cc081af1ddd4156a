/*
 * Shows a controls reference screen matching the input device a player last used. Each
 * ControllerUIEntryData lazily instantiates its Addressables prefab under the canvas and releases
 * it on Hide, and ControllerUIEntry pairs that data with a name. UIControlsCanvas hides the
 * caller's current element while open and pauses input; on Hide it resumes input and shows that
 * element again.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[Serializable]
public class ControllerUIEntry
{
    [SerializeField]
    private string name;

    [SerializeField]
    private ControllerUIEntryData entryData;

    public bool IsUsingControls(Rewired.Controller controller)
    {
        return entryData.IsUsingControls(controller);
    }

    public bool IsUsingControls(System.Guid hardwareTypeGuid)
    {
        return entryData.IsUsingControls(hardwareTypeGuid);
    }

    public void Show(Transform parent)
    {
        entryData.Show(parent);
    }

    public void Hide()
    {
        entryData.Hide();
    }

    public ControllerUIEntryData GetEntryData()
    {
        return entryData;
    }
}

[Serializable]
public class ControllerUIEntryData
{
    /// <summary>
    /// Hardware maps whose GUIDs this entry covers; null entries are skipped when matching.
    /// </summary>
    [SerializeField]
    private HardwareJoystickMap[] joystick;

    [SerializeField]
    private AssetReference controlsUIPrefab;

    /// <summary>
    /// Live instance of the prefab, or null when hidden or still loading.
    /// </summary>
    private GameObject controlsUIInstance;
    /// <summary>
    /// bShowing records the latest Show or Hide request; bSpawningIn is true while an instantiation
    /// is pending, so repeated Show calls start at most one.
    /// </summary>
    private bool bShowing;
    private bool bSpawningIn;

    public bool IsUsingControls(Controller controller)
    {
        // A null controller never matches.
        return controller != null && IsUsingControls(controller.hardwareTypeGuid);
    }

    public bool IsUsingControls(Guid hardwareTypeGuid)
    {
        if (joystick == null)
            return false;

        //Check all joysticks if this entry contains the Controller's hardware guid
        if (Array.Find(joystick, x => x && x.Guid == hardwareTypeGuid) != null)
        {
            return true;
        }

        return false;
    }

    public void Show(Transform parent)
    {
        bShowing = true;

        // Does nothing when the prefab is already live, already loading, or the asset reference
        // has no valid key.
        if (!controlsUIInstance && bSpawningIn == false && controlsUIPrefab.RuntimeKeyIsValid())
        {
            bSpawningIn = true;
            Addressables.InstantiateAsync(controlsUIPrefab, parent, false).Completed += (x) =>
            {
                bSpawningIn = false;

                if (x.Status == AsyncOperationStatus.Succeeded && x.Result)
                {
                    controlsUIInstance = x.Result;
                    controlsUIInstance.SetActive(true);

                    // If Hide ran while loading, the fresh instance is released straight away,
                    // since Hide had nothing to destroy at the time.
                    if (bShowing == false)
                    {
                        DestroyControlsInstance();
                    }
                }
            };
        }
    }

    public void Hide()
    {
        bShowing = false;

        DestroyControlsInstance();
    }

    private void DestroyControlsInstance()
    {
        if (controlsUIInstance)
        {
            // Release goes through Addressables because the object came from InstantiateAsync.
            controlsUIInstance.SetActive(false);
            Addressables.ReleaseInstance(controlsUIInstance);
            controlsUIInstance = null;
        }
    }
}

public class UIControlsCanvasInstance : UnitySingleton<UIControlsCanvas>
{

}

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Instance, true, "Prefabs/UI/Controls-Canvas", false, true)]
public class UIControlsCanvas : UICanvas
{
    [SerializeField]
    private ControllerUIEntry[] controls;

    [SerializeField]
    private ControllerUIEntryData keyboardControls;

    [SerializeField]
    private ControllerUIEntryData defaultGamepadControls;

    [SerializeField]
    private ControllerUIEntryData nativePlayStation4Controls;

    [SerializeField]
    private ControllerUIEntryData nativePlayStation5Controls;

    /// <summary>
    /// Element hidden when this canvas opened; Hide shows it again.
    /// </summary>
    private UIElement previousElement;

    protected override void Awake()
    {
        base.Awake();

        HideAllControls();

        // Canvas starts hidden with no controls instantiated.
        ForceHide();
    }

    private void HideAllControls()
    {
        keyboardControls.Hide();
        defaultGamepadControls.Hide();
        nativePlayStation4Controls.Hide();
        nativePlayStation5Controls.Hide();

        if (controls != null)
        {
            foreach (var control in controls)
            {
                control.Hide();
            }
        }
    }

    public void Show(UIElement previousElement, PlayerController playerController)
    {
        this.previousElement = previousElement;

        // Any previous device's controls are released before the new choice is shown.
        HideAllControls();
        ShowControls(playerController);

        if (previousElement)
        {
            previousElement.Hide();
        }

        Show();
    }

    private void ShowControls(PlayerController playerController)
    {
        // Needs a non-null playerController; a missing input manager, Rewired player or last
        // active controller leaves the canvas with no controls shown.
        PlayerControllerInputManager controllerInputManager = playerController.GetPlayerControllerInputManager();

        if (controllerInputManager)
        {
            Rewired.Player rewiredPlayer = controllerInputManager.GetRewiredPlayer();
            if (rewiredPlayer != null)
            {
                Controller lastActiveController = rewiredPlayer.controllers.GetLastActiveController();
                if (lastActiveController != null)
                {
                    // Keyboard or mouse picks keyboardControls. A joystick picks the first entry
                    // in controls matching its hardware GUID, then the entry matching the
                    // platform's default joystick map, then defaultGamepadControls. Any other type
                    // picks defaultGamepadControls.
                    switch (lastActiveController.type)
                    {
                        case ControllerType.Keyboard:
                        case ControllerType.Mouse:
                            keyboardControls.Show(transform);
                            break;
                        case ControllerType.Joystick:
                            {
                                ControllerUIEntryData uiEntry = GetControllerUIEntry(lastActiveController.hardwareTypeGuid);
                                if (uiEntry == null)
                                {
                                    HardwareJoystickMap defaultPlatformJoystickHardwareMap = InputGlyphs.GetDefaultPlatformJoystickHardwareMap();
                                    if (defaultPlatformJoystickHardwareMap)
                                    {
                                        uiEntry = GetControllerUIEntry(defaultPlatformJoystickHardwareMap.Guid);
                                    }
                                }

                                if (uiEntry != null)
                                {
                                    uiEntry.Show(transform);
                                }
                                else
                                {
                                    defaultGamepadControls.Show(transform);
                                }
                            }
                            break;
                        default:
                            defaultGamepadControls.Show(transform);
                            break;
                    }
                }
            }
        }
    }

    private ControllerUIEntryData GetControllerUIEntry(Guid hardwareGUID)
    {
        // Array order decides ties: the first entry listing the GUID wins.
        foreach (ControllerUIEntry control in controls)
        {
            if (control != null && control.IsUsingControls(hardwareGUID))
            {
                return control.GetEntryData();
            }
        }

        return null;
    }

    #region Base

    public override void Show()
    {
        base.Show();

        // Pairs with ResumeInput in Hide.
        PauseInput();
    }

    public void Hide(UIElement previousElement)
    {
        Hide();
    }

    public override void Hide()
    {
        base.Hide();

        ResumeInput();

        // The reference is cleared after reshowing, so a later Hide does not reopen the same
        // element.
        if (previousElement)
        {
            previousElement.Show();
            previousElement = null;
        }
    }

    #endregion
}
