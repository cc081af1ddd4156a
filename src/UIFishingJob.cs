/*
 * Shows the fishing job's per-player prompts: a catch glyph, a catching slider with a second
 * glyph, two Animator flags, and the current area's icon and title. Glyph sprites are resolved
 * from a stored action name when a glyph is shown. They are resolved again whenever the base class
 * reports a change of last active controller, so they match the device in use. Hiding the slider
 * also hides its glyph and clears the wriggle flag, so no such state carries into the next catch.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIFishingJob : UIPlayerBasedCanvas
{
	[SerializeField] private Image readyToCatchGlythImage;
	[SerializeField] private Slider catchingSlider;
	[SerializeField] private Image readyToRealInGlythImage;
	[SerializeField] private Animator catchingFishAnimator;
	[SerializeField] private Animator catchingFishSliderAnimator;

	[SerializeField] private Image areaImage;
	[SerializeField] private TextMeshProUGUI areaTitleText;

	private string readyToCatch_ActionName;
	private string readyToRealIn_ActionName;

	protected override void Awake()
	{
		base.Awake();

		if(readyToCatchGlythImage)
		{
			readyToCatchGlythImage.enabled = false;
		}

		if(catchingSlider)
		{
			catchingSlider.gameObject.SetActive(false);
		}

		if(catchingFishAnimator)
		{
			// Keeps each animator's state and parameters when the slider object is deactivated and
			// reactivated, instead of resetting them to defaults.
			catchingFishAnimator.keepAnimatorControllerStateOnDisable = true;
		}

		if(catchingFishSliderAnimator)
		{
			catchingFishSliderAnimator.keepAnimatorControllerStateOnDisable = true;
		}
	}

	public void ShowCatchingSlider()
	{
		if(catchingSlider)
		{
			catchingSlider.gameObject.SetActive(true);
		}
	}

	public void HideCatchingSlider()
	{
		if (catchingSlider)
		{
			catchingSlider.gameObject.SetActive(false);
		}

		HideReadyToRealInGlyth();
		SetIsWriggling(false);
	}

	public void SetCatchingSliderValue(float value)
	{
		if(catchingSlider)
		{
			// The value is inverted before display, so a value of 0.25 fills the slider to 0.75.
			catchingSlider.value = 1f - value;
		}
	}

	public void ShowReadyToCatchGlyth(string actionName)
	{
		if(!readyToCatchGlythImage)
		{
			return;
		}
		readyToCatchGlythImage.enabled = true;
		// The image is enabled before the refresh because UpdateReadyToCatchGlyth skips a disabled
		// image.
		readyToCatch_ActionName = actionName;
		UpdateReadyToCatchGlyth();
	}

	public void HideReadyToCatchGlyth()
	{
		if (readyToCatchGlythImage)
		{
			readyToCatchGlythImage.enabled = false;
		}
	}

	public void SetIsWronglyRealingIn(bool bIsWronglyRealingIn)
	{
		if (catchingFishSliderAnimator)
		{
			catchingFishSliderAnimator.SetBool("bRealingInWrong", bIsWronglyRealingIn);
		}
	}

	public void SetIsWriggling(bool bIsWriggling)
	{
		if(catchingFishAnimator)
		{
			catchingFishAnimator.SetBool("bWriggle", bIsWriggling);
		}
	}


	public void ShowReadyToRealInGlyth(string actionName)
	{
		if (!readyToRealInGlythImage)
		{
			return;
		}
		readyToRealIn_ActionName = actionName;
		readyToRealInGlythImage.enabled = true;
		UpdateReadyToRealInGlyth();
	}

	public void HideReadyToRealInGlyth()
	{
		if (!readyToRealInGlythImage)
		{
			return;
		}
		readyToRealInGlythImage.enabled = false;
	}

	public void SetArea(FishAreaScriptableObject fishArea)
	{
		if(areaImage)
		{
			// fishArea is dereferenced without a check, so it must not be null while either field
			// is assigned.
			areaImage.sprite = fishArea.GetAreaIcon();
		}

		if(areaTitleText)
		{
			areaTitleText.text = fishArea.GetTitleText();
		}
	}

	protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);

		UpdateReadyToCatchGlyth();
		UpdateReadyToRealInGlyth();
	}

	private void UpdateReadyToCatchGlyth()
	{
		// Only an enabled glyph is refreshed; a hidden one gets its sprite the next time it is
		// shown.
		if (readyToCatchGlythImage.enabled)
		{
			readyToCatchGlythImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), readyToCatch_ActionName);
		}
	}

	private void UpdateReadyToRealInGlyth()
	{
		if(readyToRealInGlythImage.enabled)
		{
			readyToRealInGlythImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), readyToRealIn_ActionName);
		}
	}
}
