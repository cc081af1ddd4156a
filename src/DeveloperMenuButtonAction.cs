/*
 * Pairs a label with a PlayerController callback and binds both to a UI Button. Assign adds a
 * click listener that passes the given controller to the callback, and writes the label into the
 * button's first Text.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuButtonAction
{
    private string text = string.Empty;
    private System.Action<PlayerController> action;

    public DeveloperMenuButtonAction(string text, System.Action<PlayerController> action)
    {
        this.text = text;
        this.action = action;
    }

    public void Assign(Button button, PlayerController playerController)
    {
        if (button)
        {
            // The lambda keeps the controller passed to this call. Each Assign adds one more
            // listener, so assigning twice runs the action twice per click.
            button.onClick.AddListener(() =>
            {
                action?.Invoke(playerController);
            });

            Text text = button.GetComponentInChildren<Text>();
            if (text)
            {
                text.text = this.text;
            }
        }
    }
}
