/*
 * One animated widget that shows an ore result's money value and the matching ore sprite. Show
 * fires the "tIn" trigger, and an animation event calls Animation_OnDisplayIn, which raises
 * onDisplayIn. Hide fires "tOut" once, guarded by bIsHiding until the next Show.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIJobMinerOreDisplay : UIElement
{
	[SerializeField]
	[FMODUnity.EventRef]
	private string addMineSound = "event:/UI/UI_Add_To_MineTotal";

	[SerializeField] private TextMeshProUGUI valueText;
	[SerializeField] private Image gemImage;
	[SerializeField] private MineOreSprite[] mineOreSprites;

	private bool bIsHiding;
	private Animator animator;
	private MineJobDataSuccessOre successData;
	
	public Action<UIJobMinerOreDisplay> onDisplayIn;

	protected override void Awake()
	{
		base.Awake();
		animator = GetComponent<Animator>();
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		if(animator)
		{
			// Setting tIn while the state is kept means the trigger is already pending when the
			// object is next enabled.
			animator.keepAnimatorControllerStateOnDisable = true;
			animator.SetTrigger("tIn");
		}
	}

	public void Show(MineJobDataSuccessOre successData)
	{
		this.successData = successData;

		if(valueText)
		{
			// The text is still written when money is zero or less, but its object is hidden.
			valueText.gameObject.SetActive(successData.money > 0);
			valueText.text = successData.money.ToString();
		}

		if(mineOreSprites != null)
		{
			// Takes the first entry whose oreType matches the result's ore type.
			Sprite sprite = Array.Find(mineOreSprites, x => x.oreType == successData.mineOreType).sprite;
			if(gemImage)
			{
				gemImage.sprite = sprite;
			}
		}

		Show();
	}

	public void PlaySound()
	{
		FMODUnity.RuntimeManager.PlayOneShot(addMineSound);
	}

	public override void Show()
	{
		base.Show();

		bIsHiding = false;

		if(animator)
		{
			animator.keepAnimatorControllerStateOnDisable = true;
			animator.SetTrigger("tIn");
		}
	}

	public override void Hide()
	{
		if(bIsHiding)
		{
			//If we are already hiding, then no need to do anything else here.
			return;
		}
		bIsHiding = true;

		if(animator)
		{
			animator.SetTrigger("tOut");
		}
	}

	public void Animation_OnDisplayIn()
	{
		onDisplayIn?.Invoke(this);
	}

	public MineJobDataSuccessOre GetMineJobDataSuccessOre()
	{
		return successData;
	}
}
