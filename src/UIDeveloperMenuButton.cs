/*
 * Recolours a Button's label while the Button is selected. Awake caches the Button and the label's
 * starting colour. The EventSystem's select and deselect callbacks then switch the label between
 * selectedTextColor and that cached colour.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class UIDeveloperMenuButton : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [SerializeField]
    private Text text = null;
    [SerializeField]
    private Color selectedTextColor = Color.white;

    private Button button = null;
    private Color defaultTextColor = Color.white;

    void Awake()
    {
        button = GetComponent<Button>();

        if (text)
        {
            // If no Text is assigned, the cached colour keeps its white default, but both handlers
            // then return early.
            defaultTextColor = text.color;
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (!button || !text)
        {
            return;
        }

        text.color = selectedTextColor;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (!button || !text)
        {
            return;
        }

        text.color = defaultTextColor;
    }
}
