/*
 * Shows an animated info popup for one selected minimap icon. Open fills the sprite, title and
 * description from the icon's info data and starts a coroutine that scales the popup in along
 * openCurve. Close scales it out along closeCurve. Both are ignored while a coroutine runs, and
 * bOpen changes only when the animation finishes. The scale is also sent to the selected icon as a
 * per-player offset, which is reset when closing completes or when the object is disabled.
 */
using FMODUnity;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMapMinimapIconInfo : UIElement {
	[SerializeField]
	private Transform renderTransform;

	[SerializeField]
	private AnimationCurve openCurve;

	[SerializeField]
	private AnimationCurve closeCurve;

	[SerializeField]
	private Image iconImage;

	[SerializeField]
	private TextMeshProUGUI titleText;

	[SerializeField]
	private TextMeshProUGUI descriptionText;

	[SerializeField]
	private float openSeconds = 0.5f;

	[SerializeField]
	private float closeSeconds = 0.5f;

	[SerializeField, EventRef]
	private string openSound = "event:/UI/UI_Map_Text_PopUp";

	[SerializeField, EventRef]
	private string closeSound = "event:/UI/UI_Map_Text_PopDown";

	private MinimapIcon currentlySelectedIcon;
	private Coroutine coroutine;
	private bool bOpen;

	private PlayerController playerController;

	protected override void Awake() {
		base.Awake();
		if (renderTransform) {
			renderTransform.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Disabling stops running coroutines, so the reference is cleared here. Otherwise IsAnimating
	/// would stay true and block every later Open and Close. bOpen keeps its value.
	/// </summary>
	protected override void OnDisable() {
		base.OnDisable();

		coroutine = null;
		if (currentlySelectedIcon && playerController) {
			currentlySelectedIcon.ResetPlayerIconScaleOffset(playerController);
        }
		currentlySelectedIcon = null;
	}

	public void Open(MinimapIcon minimapIcon, PlayerController playerController) {
		if (IsAnimating()) {
			return;
		}

		// Handles one icon at a time. A popup that is already open, or an icon still held, blocks
		// the call.
		if (bOpen || !gameObject.activeInHierarchy || currentlySelectedIcon) {
			return;
		}

		MinimapIconMapInfo infoData = minimapIcon.GetInfoData();
		if (infoData == null) {
			return;
		}

		if (iconImage) {
			// Uses the info data's override sprite when present, otherwise the icon's own sprite.
			iconImage.sprite = !infoData.GetOverrideIcon() ? minimapIcon.GetIconSprite() : infoData.GetOverrideIcon();
		}

		if (titleText) {
			titleText.text = infoData.GetTitle();
		}

		if (descriptionText) {
			descriptionText.text = infoData.GetDescription();
		}

		this.playerController = playerController;
		currentlySelectedIcon = minimapIcon;
		coroutine = StartCoroutine(IconInfoAnimating(true, openSeconds));
	}

	public void Close() {
		if (IsAnimating()) {
			return;
		}

		if (!bOpen || !gameObject.activeInHierarchy) {
			return;
		}

		coroutine = StartCoroutine(IconInfoAnimating(false, closeSeconds));
	}

	/// <summary>
	/// Samples the curve at 0 before the first frame. Each frame after that, it evaluates the curve
	/// at elapsed time divided by seconds until that fraction exceeds 1. With 0.5 seconds, a frame
	/// at 0.55 s samples the curve at 1.1, so the curve's wrap mode decides the final scale.
	/// </summary>
	private IEnumerator IconInfoAnimating(bool bOpen, float seconds) {
		if (!renderTransform) {
			yield break;
		}

		AnimationCurve activeCurve;

		if (bOpen) {
			if (!string.IsNullOrEmpty(openSound)) {
				RuntimeManager.PlayOneShot(openSound);
			}

			activeCurve = openCurve;
			float evaluateOpen = activeCurve.Evaluate(0.0f);
			SetScale(evaluateOpen);
			renderTransform.gameObject.SetActive(true);
		} else {
			if (!string.IsNullOrEmpty(closeSound)) {
				RuntimeManager.PlayOneShot(closeSound);
			}

			activeCurve = closeCurve;
			float evaluateClose = activeCurve.Evaluate(0.0f);
			SetScale(evaluateClose);
		}

		float time = Time.time;
		float alpha = 0.0f;
		
		while (alpha <= 1.0f) {
			yield return null;

			alpha = (Time.time - time) / seconds;
			float evaluate = activeCurve.Evaluate(alpha);

			SetScale(evaluate);
		}

		// Final stage
		if (!bOpen) {
			// The popup is hidden and the icon released only after closing finishes, which is why
			// Open refuses while currentlySelectedIcon is set.
			renderTransform.gameObject.SetActive(false);
			if (currentlySelectedIcon) {
				if (playerController) {
					currentlySelectedIcon.ResetPlayerIconScaleOffset(playerController);
				}
				currentlySelectedIcon = null;
			}
		}

		// Set at the end, so IsOpen reports the old state for the whole animation.
		this.bOpen = bOpen;
		coroutine = null;
	}

	public bool IsAnimating() {
		return coroutine != null;
	}

	public bool IsOpen() {
		return bOpen;
	}

	private void SetScale(float scale) {
		transform.localScale = scale * Vector3.one;
		if (currentlySelectedIcon && playerController) {
            // Sends scale plus one, so a popup scale of 0 gives an offset of 1 and a scale of 1
            // gives 2.
            currentlySelectedIcon.SetPlayerIconScaleOffset(playerController.GetLocalPlayerid(), scale + 1);
        }
	}

	public MinimapIcon GetSelectedMinimapIcon() {
		return currentlySelectedIcon;
	}
}
