/*
 * Holds the option rows that a page builds. The generic base keeps a pending value and the value
 * given at initialization. Every change goes through SetCurrentOption, which raises onDirty and
 * then onChanged. Apply hands the pending value to onApply, and discard restores the initial value
 * and reports it. The selection row cycles an index through a label list with its arrow buttons or
 * left/right navigation, wrapping at both ends. The slider row mirrors a Unity Slider and nudges
 * it by move input scaled by frame time.
 */
using System;
using UnityEngine;
// UI
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Base class for Options menu
/// </summary>
public abstract class UIOptionsMenuSetting<T> : UIOptionsMenuSettingBase
{
    /// <summary>
    /// currentOption is the pending value; defaultOption is the value passed to Initalize and is
    /// what discarding restores.
    /// </summary>
    T currentOption;
    T defaultOption;

    protected System.Action< T> onApply;
    protected System.Action<T> onDiscard;
    protected System.Action<T> onChanged;

    public void AddOnChangedDelegate(Action<T> callback)
    {
        onChanged += callback;
    }

    public void RemoveOnChangedDelegate(Action<T> callback)
    {
        onChanged -= callback;
    }

    /// <summary>
    /// Sets both stored values without raising any change event, so setup never marks the page
    /// dirty. Calling it again replaces onApply and onDiscard, but listeners added through
    /// AddOnChangedDelegate stay.
    /// </summary>
    protected void Initalize(T currentOption, System.Action<T> onApply, System.Action<T> onDiscard = null)
    {
        this.currentOption = currentOption;
        defaultOption = currentOption;
        this.onApply = onApply;
        this.onDiscard = onDiscard;
    }

    public override void ApplyOption()
    {
        onApply?.Invoke(currentOption);
    }

    /// <summary>
    /// The reset goes through SetCurrentOption, so onDirty and onChanged fire with the initial
    /// value before onDiscard runs.
    /// </summary>
    public override void DiscardOption()
    {
        SetCurrentOption(defaultOption);
        onDiscard?.Invoke(defaultOption);
    }

    /// <summary>
    /// Replays the change events for the current value without changing it, so listeners such as a
    /// dependent row's visibility can resync.
    /// </summary>
    public override void TriggerChanged()
    {
        OnCurrentOptionChanged(currentOption);
    }

    /// <summary>
    /// onDirty fires before onChanged; overrides call this first and then update their own display.
    /// </summary>
    protected virtual void OnCurrentOptionChanged(T currentOption)
    {
        onDirty?.Invoke();
        onChanged?.Invoke(currentOption);
    }

    public override void Hide()
    {
        gameObject.SetActive(false);
    }

    public override void Show()
    {
        gameObject.SetActive(true);
    }

    public override void OnUIMove(AxisEventData axisEvent)
    {
    }

    protected void SetCurrentOption(T currentOption)
    {
        this.currentOption = currentOption;
        OnCurrentOptionChanged(currentOption);
    }

    public T GetCurrentOption()
    {
        return currentOption;
    }

    public T GetDefaultOption()
    {
        return defaultOption;
    }

}

/// <summary>
/// Setting with Left / Right arrow buttons
/// </summary>
public class UIOptionsMenuSettingSelection : UIOptionsMenuSetting<int>
{
    [SerializeField] TMP_Text titleText;
    [SerializeField] TMP_Text settingText;
    [SerializeField] Button leftArrowButton;
    [SerializeField] Button rightArrowButton;
    [SerializeField] GameObject tab;
    [SerializeField] Color selectedTextColor = Color.white;
    [SerializeField] Color deselectedTextColor = Color.white;
    /// <summary>
    /// Labels for each index; currentOption is a position in this array. It stays null until
    /// Initalize receives a non-empty list.
    /// </summary>
    string[] selections;

    protected override void Awake()
    {
        base.Awake();

        if (leftArrowButton)
        {
            leftArrowButton.onClick.AddListener(() => { OnSelectedIndexMoved(-1); });
        }

        if (rightArrowButton)
        {
            rightArrowButton.onClick.AddListener(() => { OnSelectedIndexMoved(1); });
        }
    }

    /// <summary>
    /// With a null or empty list this returns before anything is stored, leaving the row without
    /// callbacks or labels. Otherwise the index is clamped, so -1 becomes 0, and 5 with 3 labels
    /// becomes 2.
    /// </summary>
    public void Initalize(string title, string[] selections, int selectedIndex, System.Action<int> onApply, System.Action<int> onDiscard = null, bool bTab = false)
    {
        if (selections == null || selections.Length == 0)
        {
            return;
        }
        selectedIndex = Mathf.Clamp(selectedIndex, 0, selections.Length - 1);
        this.selections = selections;
        Initalize(selectedIndex, onApply, onDiscard);


        if (titleText)
        {
            titleText.SetText(title);
        }

        if (tab)
        {
            tab.gameObject.SetActive(bTab);
        }

        if (settingText)
        {
            settingText.SetText(selections[selectedIndex]);
        }
    }

    void SetTextColor(Color color, TMP_Text text)
    {
        if (text)
        {
            text.color = color;
        }
    }

    /// <summary>
    /// Left and right navigation is sent as a submit to the matching arrow button, so it runs the
    /// same onClick path as a click; other directions are ignored.
    /// </summary>
    public override void OnUIMove(AxisEventData eventData)
    {
        base.OnUIMove(eventData);

        switch (eventData.moveDir)
        {
            case MoveDirection.Left:
                if (leftArrowButton)
                {
                    ExecuteEvents.Execute(leftArrowButton.gameObject, eventData, ExecuteEvents.submitHandler);
                }
                break;
            case MoveDirection.Right:
                if (rightArrowButton)
                {
                    ExecuteEvents.Execute(rightArrowButton.gameObject, eventData, ExecuteEvents.submitHandler);
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Wraps around: with 3 labels, index 2 plus 1 becomes 0 and index 0 minus 1 becomes 2. Any
    /// other dir leaves the index unchanged but still raises the change events.
    /// </summary>
    private void OnSelectedIndexMoved(int dir)
    {
        if (selections == null || selections.Length == 0)
        {
            return;
        }
        var option = GetCurrentOption();
        if (dir == 1)
        {
            option++;
            if (option >= selections.Length)
            {
                option = 0;
            }
        }
        else if (dir == -1)
        {
            option--;
            if (option < 0)
            {
                option = selections.Length - 1;
            }
        }

        this.SetCurrentOption(option);
    }

    /// <summary>
    /// The label is refreshed after the base events, so onChanged listeners run before the text
    /// updates.
    /// </summary>
    protected override void OnCurrentOptionChanged(int currentOption)
    {
        base.OnCurrentOptionChanged(currentOption);

        if (settingText && selections != null && selections.Length > 0)
        {
            settingText.SetText(selections[currentOption]);
        }
    }

    /// <summary>
    /// Both texts and both arrows follow the row's selection state, so the whole row highlights
    /// together.
    /// </summary>
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        SetTextColor(selectedTextColor, titleText);
        SetTextColor(selectedTextColor, settingText);

        leftArrowButton?.OnSelect(eventData);
        rightArrowButton?.OnSelect(eventData);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        SetTextColor(deselectedTextColor, titleText);
        SetTextColor(deselectedTextColor, settingText);

        leftArrowButton?.OnDeselect(eventData);
        rightArrowButton?.OnDeselect(eventData);
    }

    /// <summary>
    /// Arrow rows report no hold direction; the slider row reports its axis instead.
    /// </summary>
    public override UIMoveDirectionHold GetHoldingButtonDirection()
    {
        return UIMoveDirectionHold.None;
    }
}

/// <summary>
/// Option setting with slider
/// </summary>
public class UIOptionsMenuSettingSlider : UIOptionsMenuSetting<float>
{
    [SerializeField] TMP_Text titleText;
    [SerializeField] Slider slider;
    [SerializeField] GameObject tab;
    [SerializeField] Color selectedTextColor = Color.white;
    [SerializeField] Color deselectedTextColor = Color.white;


    /// <summary>
    /// Every slider change, whether dragged or from OnUIMove, reaches SetCurrentOption through
    /// OnSliderValueChanged.
    /// </summary>
    protected override void Awake()
    {
        if (slider)
        {
            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }
    }

    /// <summary>
    /// The range is set before the value, so the Slider can clamp initialValue into
    /// rangeMin..rangeMax.
    /// </summary>
    public void Initalize(string title, float initialValue, Action<float> onApply, Action<float> onDiscard = null, float rangeMin = 0.0f, float rangeMax = 1.0f, bool bTab = false)
    {
        Initalize(initialValue, onApply, onDiscard);


        if (slider)
        {
            slider.minValue = rangeMin;
            slider.maxValue = rangeMax;
            slider.value = initialValue;
        }

        if (tab)
        {
            tab.SetActive(bTab);
        }

        if (titleText)
        {
            titleText.SetText( title);
        }
    }

    void OnSliderValueChanged(float value)
    {
        SetCurrentOption(value);
    }

    public override void OnUIMove(AxisEventData eventData)
    {
        base.OnUIMove(eventData);

        if (slider)
        {
            var value = slider.value;

            // The step scale is half the sum of the absolute bounds. For 0.4–1 it is 0.7, so a
            // full push held for one second moves the value by about 0.7; for -1–1 it is 1.
            var range = (Mathf.Abs(slider.minValue) + Mathf.Abs(slider.maxValue)) * 0.5f;
            switch (slider.direction)
            {
                case Slider.Direction.LeftToRight:
                case Slider.Direction.RightToLeft:
                    // Horizontal sliders read the x axis and vertical ones the y axis. Assigning
                    // slider.value clamps the result to the range and reports changes through
                    // OnSliderValueChanged.
                    value += eventData.moveVector.x * Time.deltaTime  * range;
                    break;
                case Slider.Direction.BottomToTop:
                case Slider.Direction.TopToBottom:
                    value += eventData.moveVector.y * Time.deltaTime * range;
                    break;
                default:
                    break;
            }
           
            slider.value = value;
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        if (titleText)
        {
            titleText.color = selectedTextColor;
        }

        if (slider)
        {
            slider.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (titleText)
        {
            titleText.color = deselectedTextColor;
        }

        if (slider)
        {
            slider.OnDeselect(eventData);
        }
    }

    /// <summary>
    /// The reported hold axis follows the slider's orientation.
    /// </summary>
    public override UIMoveDirectionHold GetHoldingButtonDirection()
    {
        switch (slider.direction)
        {
            case Slider.Direction.LeftToRight:
            case Slider.Direction.RightToLeft:
                return UIMoveDirectionHold.Horizontal;
            case Slider.Direction.BottomToTop:
            case Slider.Direction.TopToBottom:
                return UIMoveDirectionHold.Vertical;
            default:
                return UIMoveDirectionHold.None;
        }
    }
}
