/*
 * Shows a label next to the glyph for one input action. Show stores the action name and sets the
 * label. The glyph is looked up again whenever the last active controller changes, so the icon
 * follows the device the player is using.
 */
using TMPro;
using UnityEngine;

public struct ControlTextData {
	public string displayText;
	public string actionName;

	public ControlTextData(string displayText, string actionName) {
		this.displayText = displayText;
		this.actionName = actionName;
	}
}

public class UIMissionControlsText : UIPlayerBasedElement {
	[SerializeField]
	private UnityEngine.UI.Text inputText;

	[SerializeField]
	private UnityEngine.UI.Image inputImage;

	private string inputActionName;

	public void Show(string displayText, string inputActionName) {
		this.inputActionName = inputActionName;

		Show();

		if (inputText) {
			inputText.text = displayText;
		}

		UpdateGlypth();
	}

    protected override void OnLastActiveControllerChanged(Rewired.Controller controller) {
        base.OnLastActiveControllerChanged(controller);

        UpdateGlypth();
    }

    /// <summary>
    /// Does nothing until Show has supplied an action name, so a controller change before the first
    /// Show leaves the image as it was.
    /// </summary>
    private void UpdateGlypth() {
        if (inputImage && inputActionName != null) {
            inputImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), inputActionName);
        }
    }
}
