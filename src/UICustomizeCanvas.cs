/*
 * Clothing customization screen. Each UIClothingSelectionElement turns its left and right button
 * clicks into events tagged with its ClothingSelectionType. UICustomizeCanvas gathers those
 * elements and wires the apply and cancel buttons to its own actions; on Show it hands every
 * element the caller's left and right handlers and moves UI selection to a chosen object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIClothingSelectionElement : UIElement
{
    public System.Action<ClothingSelectionType> onLeftButtonClicked;

    public System.Action<ClothingSelectionType> onRightButtonClicked;

    #region UI

    [SerializeField]
    private ClothingSelectionType clothingSelectionType;

    [SerializeField]
    private Text titleText;

    [SerializeField]
    private Image iconImage;

    [SerializeField]
    private Button leftButton;

    [SerializeField]
    private Button rightButton;

    #endregion

    #region Unity Events

    protected override void Awake()
    {
        base.Awake();

        if (titleText)
        {
            // Title text is the enum member's name as written.
            titleText.text = clothingSelectionType.ToString();
        }

        if (leftButton)
        {
            leftButton.onClick.AddListener(OnLeftButtonClicked);
        }

        if (rightButton)
        {
            rightButton.onClick.AddListener(OnRightButtonClicked);
        }
    }

    #endregion

    private void OnLeftButtonClicked()
    {
        // Passes the element's own type so a single shared handler can tell which clothing slot
        // was clicked.
        onLeftButtonClicked?.Invoke(clothingSelectionType);
    }

    private void OnRightButtonClicked()
    {
        onRightButtonClicked?.Invoke(clothingSelectionType);
    }
}

public class UICustomizeCanvasInstance : UnitySingleton<UICustomizeCanvas>
{

}

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.Persistent, UnitySingletonAttribute.Type.Instance }, true, "Prefabs/UI/Customize-Canvas", false, true)]
public class UICustomizeCanvas : UICanvas
{
    public System.Action onApplyButtonClicked;

    public System.Action onCancelButtonClicked;

    #region UI

    [SerializeField]
    private GameObject selectedGameObject;

    [SerializeField]
    private Button applyButton;

    [SerializeField]
    private Button cancelButton;

    #endregion

    #region Values

    private UIClothingSelectionElement[] uIClothingSelections;

    #endregion

    protected override void Awake()
    {
        base.Awake();

        // Collected once at Awake; GetComponentsInChildren without includeInactive skips elements
        // on inactive objects, and elements added later are never wired.
        uIClothingSelections = GetComponentsInChildren<UIClothingSelectionElement>();

        if (applyButton)
        {
            // The lambda reads onApplyButtonClicked at click time, so subscribers set after Awake
            // still receive clicks.
            applyButton.onClick.AddListener(() =>
            {
                onApplyButtonClicked?.Invoke();
            });
        }

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(() =>
            {
                onCancelButtonClicked?.Invoke();
            });
        }
    }

    public void Show(System.Action<ClothingSelectionType> leftButtonClicked, System.Action<ClothingSelectionType> rightButtonClicked)
    {
        base.Show();

        // Selection is set through the shared ConstantEventSystem each time, so focus starts on
        // selectedGameObject whenever the screen opens.
        UnitySingleton<ConstantEventSystem>.Instance.SetSelected(selectedGameObject);

        // Handlers are assigned, not added, so each Show replaces those from the previous call on
        // every element.
        AssignAction(leftButtonClicked, rightButtonClicked);
    }

    public override void Hide()
    {
        base.Hide();
    }

    #region Clothings

    private void AssignAction(System.Action<ClothingSelectionType> leftButtonClicked, System.Action<ClothingSelectionType> rightButtonClicked)
    {
        if (uIClothingSelections == null)
            return;

        foreach (UIClothingSelectionElement uIClothingSelection in uIClothingSelections)
        {
            if (uIClothingSelection)
            {
                uIClothingSelection.onLeftButtonClicked = leftButtonClicked;
                uIClothingSelection.onRightButtonClicked = rightButtonClicked;
            }
        }
    }

    #endregion
}
