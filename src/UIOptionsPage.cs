/*
 * Base for one options tab page. A subclass fills CreateOptionsPage_Internal using the Create
 * helpers, which instantiate prefab rows under layoutRoot and record them in uiOptions.
 * CreateOptionsPage then forwards each recorded row's onDirty to the page's onDirty, so rows must
 * be created during that call. ShowPage and HidePage switch the rows and the tab button's look.
 * Apply pushes every row's value and then saves and applies all settings; Discard resets each row.
 */
using Rewired;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public abstract class UIOptionsPage : UIElement
{
    public System.Action onDirty;
    [Header("Prefabs")]
    [SerializeField] UIOptionsMenuSettingSelection selectionPrefab;
    [SerializeField] UIOptionsMenuSettingSlider sliderPrefab;
    [Header("Init")]
    [SerializeField] RectTransform layoutRoot;
    [SerializeField] Button tabButton;
    [SerializeField] Sprite tabButton_Show;
    [SerializeField] Sprite tabButton_Hidden;

    /// <summary>
    /// Rows built by the helpers; the page destroys them in DestroyOptionsMenu.
    /// </summary>
    List<UIOptionsMenuSettingBase> uiOptions = new List<UIOptionsMenuSettingBase>();

    /// <summary>
    /// Set by ShowPage and HidePage; it limits controller-change focus to the visible page.
    /// </summary>
    bool bPageActive = false;

    protected abstract void CreateOptionsPage_Internal(Player player);

    protected override void OnEnable()
    {
        base.OnEnable();
        if (tabButton)
        {
            tabButton.gameObject.SetActive(true);
        }
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        if (tabButton)
        {
            tabButton.gameObject.SetActive(false);
        }
    }


    protected UIOptionsMenuSettingSelection CreateOptionBool(string title, bool bCurrentValue, Action<bool> onApplySelected, bool bTab = false)
    {
        string[] selections = { "OFF", "ON" };
        // false becomes 0 (OFF) and true becomes 1 (ON); converting back treats any nonzero index
        // as true.
        var selectedIndex = System.Convert.ToInt32(bCurrentValue);
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            onApplySelected?.Invoke(System.Convert.ToBoolean(x));
        }, bTab);
    }

    protected UIOptionsMenuSettingSelection CreateOption(string title, string[] selections, int selectedIndex, System.Action<int> onApplySelected, bool bTab = false)
    {
        // Without a prefab or layout root, no row is made or tracked and null is returned.
        if (!selectionPrefab || !layoutRoot)
        {
            return null;
        }

        var selectionSetting = Instantiate(selectionPrefab, layoutRoot, false);
        if (selectionSetting)
        {
            selectionSetting.Initalize(title, selections, selectedIndex, onApplySelected, null, bTab);
            uiOptions.Add(selectionSetting);
        }

        return selectionSetting;
    }

    protected UIOptionsMenuSettingSlider CreateOption(string title, float initialValue, Action<float> onApplySelected = null, float rangeMin = 0.0f, float rangeMax = 1.0f, Action<float> onDiscardSelected = null, bool bTab = false)
    {
        if (!sliderPrefab || !layoutRoot)
        {
            return null;
        }

        var sliderSetting = Instantiate(sliderPrefab, layoutRoot, false);
        if (sliderSetting)
        {
            sliderSetting.Initalize(title, initialValue, onApplySelected, onDiscardSelected, rangeMin, rangeMax, bTab);
            uiOptions.Add(sliderSetting);
        }

        return sliderSetting;
    }

    protected UIOptionsMenuSettingSelection CreateEnumOption<T>(string title, T current, Action<T> onApplySelected) where T : Enum
    {
        var selections = Enum.GetNames(typeof(T));
        // FindIndex gives -1 when no name matches, and the row clamps that to 0. GetValues uses
        // the same value order as GetNames, so the chosen index maps back to the right member.
        var selectedIndex = Array.FindIndex(selections, x => x == current.ToString());
        return CreateOption(title, selections, selectedIndex, (int x) =>
        {
            var enumSelections = Enum.GetValues(typeof(T));
            onApplySelected?.Invoke((T)enumSelections.GetValue(x));
        });
    }


    public void SetOnTabClicked(System.Action<UIOptionsPage> onTabClicked)
    {
        if (tabButton)
        {
            // Existing listeners are cleared first, so repeated calls replace the handler instead
            // of stacking.
            tabButton.onClick.RemoveAllListeners();
            tabButton.onClick.AddListener(() =>
            {
                onTabClicked?.Invoke(this);
            });
        }
    }



    /// <summary>
    /// Unity destroys the objects at the end of the frame, but the list is cleared at once so new
    /// rows can be tracked straight away.
    /// </summary>
    protected virtual void DestroyOptionsMenu()
    {
        for (int i = 0; i < uiOptions.Count; i++)
        {
            Destroy(uiOptions[i].gameObject);
        }
        uiOptions.Clear();
    }

    public void ClearOptionsPage()
    {
        DestroyOptionsMenu();
    }

    /// <summary>
    /// Rows are subscribed after they are built. Calling this again without clearing subscribes
    /// rows already in the list a second time, so ClearAndCreateOptionsPage is the way to rebuild.
    /// </summary>
    public void CreateOptionsPage(Rewired.Player player)
    {
        CreateOptionsPage_Internal(player);
        foreach (var option in uiOptions)
        {
            if (option)
            {
                option.onDirty += OnDirty;
            }
        }
    }

    void OnDirty()
    {
        onDirty?.Invoke();
    }

    public void ClearAndCreateOptionsPage(Rewired.Player player)
    {
        ClearOptionsPage();
        CreateOptionsPage(player);
    }


    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        // When the player switches to a gamepad while this page is showing, the first row gets
        // focus so navigation has a starting point.
        if (bPageActive && uiOptions.Count > 0 && GetActiveControllerType() == Rewired.ControllerType.Joystick)
        {
            UnitySingleton<ConstantEventSystem>.Instance.SetSelected(uiOptions[0].gameObject);
        }
    }

    public void ShowPage()
    {
        // Without the event system, showing does nothing and the page stays marked hidden.
        if (!UnitySingleton<ConstantEventSystem>.Instance)
        {
            return;
        }

        if (tabButton)
        {
            // The active page's tab button is not clickable and shows the shown sprite.
            tabButton.interactable = false;
            var image = tabButton.image;
            if (image)
            {
                image.sprite = tabButton_Show;
            }
        }

        SetShowOptions(true);
        bPageActive = true;


        if (uiOptions.Count > 0 && GetActiveControllerType() == Rewired.ControllerType.Joystick)
        {
            UnitySingleton<ConstantEventSystem>.Instance.SetSelected(uiOptions[0].gameObject);
        }

        if (layoutRoot) // try to force layout resort so rows aren't off
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);
        }
    }

    public void HidePage()
    {
        if (tabButton)
        {
            tabButton.interactable = true;
            var image = tabButton.image;
            if (image)
            {
                image.sprite = tabButton_Hidden;
            }
        }

        SetShowOptions(false);
        bPageActive = false;
    }

    private void SetShowOptions(bool bShow)
    {
        // Walks backwards so later rows, such as the SMAA row, are shown before earlier rows
        // replay their changes. An earlier row can then hide a later one without that row's own
        // Show undoing it.
        for (int i = uiOptions.Count - 1; i >= 0; i--)
        {
            var option = uiOptions[i];
            if (option)
            {
                option.SetShow(bShow);
                if (bShow)
                {
                    option.TriggerChanged();
                }
            }
        }
    }

    /// <summary>
    /// Each row's onApply writes into the save data first; only then are all settings saved and
    /// applied, so the saved state includes the new values.
    /// </summary>
    public virtual void Apply()
    {
        foreach (var option in uiOptions)
        {
            option.ApplyOption();
        }
        SaveGameManager.Instance.SaveAll();
        SaveGameManager.Instance.ApplyAllSettings();
    }

    /// <summary>
    /// Only the rows are reset, and nothing is saved. Each reset raises onDirty through the row.
    /// </summary>
    public virtual void Discard()
    {
        foreach (var option in uiOptions)
        {
            option.DiscardOption();
        }
    }

    public RectTransform GetLayoutRoot()
    {
        return layoutRoot;
    }
}
