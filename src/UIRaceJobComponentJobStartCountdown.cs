/*
 * Shows one of four countdown images for a race start and plays the matching FMOD one-shot sound.
 * SetCountdown hides all four images, then enables the one for 3, 2, 1 or 0, where 0 shows the go
 * image. Any larger value leaves every image hidden and plays no sound. Calling it twice with the
 * same value plays the sound again.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIRaceJobComponentJobStartCountdown : UIPlayerBasedElement
{
	[SerializeField] private Image goImage;
	[SerializeField] private Image threeImage;
	[SerializeField] private Image twoImage;
	[SerializeField] private Image oneImage;

	[SerializeField]
	[FMODUnity.EventRef]
	private string threeCountSound = "event:/UI/UI_Racing_StartCount_3";
	
	[SerializeField]
	[FMODUnity.EventRef]
	private string twoCountSound = "event:/UI/UI_Racing_StartCount_2";
	
	[SerializeField]
	[FMODUnity.EventRef]
	private string oneCountSound = "event:/UI/UI_Racing_StartCount_1";
	
	[SerializeField]
	[FMODUnity.EventRef]
	private string goCountSound = "event:/UI/UI_Racing_StartCount_Go";

	protected override void Awake()
	{
		base.Awake();

		HideAllImages();
	}
	
	private void HideAllImages()
	{
		// If any one image is unassigned, nothing is hidden here and SetCountdown does nothing, so
		// all four images must be assigned for the countdown to work.
		if(!goImage || !threeImage || !twoImage || !oneImage)
		{
			return;
		}
		goImage.enabled = false;
		threeImage.enabled = false;
		twoImage.enabled = false;
		oneImage.enabled = false;
	}
	
	public void SetCountdown(ulong secondsRemaining)
	{
		if(!goImage || !threeImage || !twoImage || !oneImage)
		{
			return;
		}
		HideAllImages();

		switch(secondsRemaining)
		{
			case 0:
				goImage.enabled = true;

				FMODUnity.RuntimeManager.PlayOneShot(goCountSound);
				break;

			case 1:
				oneImage.enabled = true;
				FMODUnity.RuntimeManager.PlayOneShot(oneCountSound);
				break;
				
			case 2:
				twoImage.enabled = true;
				FMODUnity.RuntimeManager.PlayOneShot(twoCountSound);
				break;
			
			case 3:
				threeImage.enabled = true;
				FMODUnity.RuntimeManager.PlayOneShot(threeCountSound);
				break;

			default:
			
				break;
		}
	}
}
