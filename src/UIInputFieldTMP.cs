/*
 * Wraps a child TMP_InputField in a Selectable so navigation can focus it. On submit it opens the
 * on-screen keyboard from the UIPromptsCanvas singleton instead of typing in place. While the
 * keyboard is open the enclosing UICanvas is made non-interactable. OnKeyboardCompleted restores
 * the canvas, writes the text back and starts a one-second window in which submit is ignored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIInputFieldTMP : Selectable, ISubmitHandler
{
    private TMP_InputField inputField;
    private float keyboardClosedTime = 0;
    private bool bKeyboardActive;

    protected override void Awake()
    {
        base.Awake();
        inputField = GetComponentInChildren<TMP_InputField>();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Hides the keyboard if this field is disabled while its keyboard is showing.
        if (UnitySingleton<UIPromptsCanvas>.InstanceExists && bKeyboardActive)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.HideKeyboard();
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if (inputField)
        {
            inputField.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (inputField)
        {
            inputField.OnDeselect(eventData);
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // For example, if the keyboard closed at t=10, a submit at 10.5 does nothing and a submit
        // at 11 opens it again.
        if (Time.time - keyboardClosedTime >= 1.0f)
        {
            bKeyboardActive = true;
            // The field's character limit and current text are passed in to set up the keyboard.
            UnitySingleton<UIPromptsCanvas>.Instance.ShowKeyboard(OnKeyboardCompleted, inputField.characterLimit, inputField.text);
            UICanvas canvas = gameObject.GetComponentElseParent<UICanvas>();
            if (canvas)
            {
                canvas.SetInteractable(false);
            }
        }
    }

    void OnKeyboardCompleted(string text)
    {
        UICanvas canvas = gameObject.GetComponentElseParent<UICanvas>();
        if (canvas)
        {
            canvas.SetInteractable(true);
        }
        keyboardClosedTime = Time.time;
        bKeyboardActive = false;
        if (inputField)
        {
            inputField.text = text;
        }
    }
}
