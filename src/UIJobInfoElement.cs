using FMODUnity;
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One job offer sheet with accept and decline buttons. The chosen callback runs only once the hide
/// finishes: straight away without an Animator, or via ExecuteClickedAction otherwise.
/// </summary>
[DisallowMultipleComponent]
public class UIJobInfoElement : UIPlayerBasedElement
{
	[Header("UI Elements")]
	[SerializeField] private Image			jobBackground			= null;
	[SerializeField] private Button			acceptJobButton			= null;
	[SerializeField] private Button			declineJobButton		= null;

	[Header("Sound")]
	[SerializeField][EventRef] private string showAnimSound = "event:/UI/UI_JobPaper_SlideIn";
	[SerializeField][EventRef] private string hideAnimSound = "event:/UI/UI_JobPaper_SlideOut";

	[Header("Button Stuff")]
	[SerializeField] private Sprite		clickedAcceptJobButtonSprite	= null;
	[SerializeField] private Sprite		clickedDeclineJobButtonSprite	= null;

	private Sprite defaultAcceptJobButtonSprite		= null;
	private Sprite defaultDeclineJobButtonSprite	= null;

	private Action<PlayerController> acceptJobAction	= null;
	private Action<PlayerController> declineJobAction	= null;
	private Action<PlayerController> clickedAction		= null;

	private Animator animator				= null;

	private bool	bLocalShow				= false;
	private bool	bDisableDeclineButton	= false;
	private bool	bDisableAcceptButton	= false;

	protected JobDispensorBehaviour jobDispensor = null;

	protected override void Awake()
	{
		base.Awake();

		// The Animator keeps its state while disabled, so re-enabling does not replay from the
		// default state.
		animator = GetComponent<Animator>();
		if(animator)
			animator.keepAnimatorControllerStateOnDisable = true;

		if(acceptJobButton)
		{
			acceptJobButton.onClick.AddListener(OnAcceptButtonPressed);
			// The inspector sprites are captured here so they can be restored after a click swaps
			// in the clicked sprite.
			defaultAcceptJobButtonSprite = acceptJobButton.image.sprite;
		}

		if(declineJobButton)
		{
			declineJobButton.onClick.AddListener(OnDeclineButtonPressed);
			defaultDeclineJobButtonSprite = declineJobButton.image.sprite;
		}
	}

	public virtual void Show(JobDispensorBehaviour jobDispensor, Action<PlayerController> acceptJobAction, Action<PlayerController> declineJobAction)
	{
		try
		{
			this.jobDispensor = jobDispensor;
			// bLocalShow blocks a second Show while a hide animation is still running. The
			// callbacks passed then are dropped, not stored.
			if(!IsShowing() && !bLocalShow)
			{
				Show();

				if(animator)
				{
					animator.SetTrigger("tShow");
					if (!string.IsNullOrEmpty(showAnimSound))//play this here just in case its not instantly visible on load
						RuntimeManager.PlayOneShot(showAnimSound);
				}

				SetButtonSpriteDefault();
				SetButtonsInteractable(true);
				if(acceptJobButton)
					GetPlayerEventSystem()?.SetSelected(acceptJobButton.gameObject);

				PlayerController playerController = GetPlayerController();
				if(playerController)
				{
					PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
					if(playerControllerInputManager)
					{
						// Gameplay input and cursor are claimed with this element as owner. OnHide
						// releases them with the same owner.
						playerControllerInputManager.DisableGameplayInput(this, true);
						playerControllerInputManager.ShowCursor(this);
					}
				}

				this.acceptJobAction = acceptJobAction;
				this.declineJobAction = declineJobAction;
			}
		}
		catch(Exception ex)
		{
			Debug.LogError(ex);
		}
	}

	/// <summary>
	/// Disabling the object always releases input and cursor, even if Hide never completed.
	/// </summary>
	protected override void OnDisable()
	{
		base.OnDisable();

		OnHide();
	}

	private void OnHide()
	{
		PlayerController playerController = GetPlayerController();
		if(playerController)
		{
			PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
			if(playerControllerInputManager)
			{
				playerControllerInputManager.EnableGameplayInput(this);
				playerControllerInputManager.HideCursor(this);
			}
		}

		bLocalShow = false;
	}

	public override void Show()
	{
		base.Show();
		bLocalShow = true;
	}

	public override void ForceHide()
	{
		base.ForceHide();

		// Update(0) applies the current animator state at once, so a forced hide does not show a
		// stale frame on the next enable.
		if(animator)
			animator.Update(0);

		OnHide();
	}

	/// <summary>
	/// Hides only a sheet this element showed itself. With an Animator, the callback and input
	/// release are deferred to the end of the animation.
	/// </summary>
	public override void Hide()
	{
		if(!IsShowing() || !bLocalShow)
			return;

		if(animator)
		{
			animator.SetTrigger("tHide");
			if (!string.IsNullOrEmpty(hideAnimSound))
				RuntimeManager.PlayOneShot(hideAnimSound);
		}
		else
		{
			ExecuteClickedAction();
			base.Hide();
			OnHide();
		}

		bLocalShow = false;
	}

	private void SetButtonSpriteDefault()
	{
		if(acceptJobButton)
			acceptJobButton.image.sprite = defaultAcceptJobButtonSprite;

		if(declineJobButton)
			declineJobButton.image.sprite = defaultDeclineJobButtonSprite;
	}

	private void SetButtonsInteractable(bool bInteractable)
	{
		if(acceptJobButton)
			acceptJobButton.enabled = bInteractable;

		if(declineJobButton)
			declineJobButton.enabled = bInteractable;
	}

	protected virtual void OnAcceptButtonPressed()
	{
		if(bDisableAcceptButton)
			return;

		// Buttons are turned off before Hide so a second click during the slide-out cannot swap
		// the chosen action.
		SetButtonsInteractable(false);

		if(acceptJobButton)
			acceptJobButton.image.sprite = clickedAcceptJobButtonSprite;

		clickedAction = acceptJobAction;
		Hide();
	}

	protected virtual void OnDeclineButtonPressed()
	{
		if(bDisableDeclineButton)
			return;

		SetButtonsInteractable(false);

		if(declineJobButton)
			declineJobButton.image.sprite = clickedDeclineJobButtonSprite;

		clickedAction = declineJobAction;
		Hide();
	}

	/// <summary>
	/// The action is cleared after it runs, so repeated animation events or hides invoke it at most
	/// once.
	/// </summary>
	public void ExecuteClickedAction()
	{
		clickedAction?.Invoke(GetPlayerController());
		clickedAction = null;
	}

	public void SetJobBackground(Sprite sprite)
	{
		if(jobBackground)
			jobBackground.sprite = sprite;
	}

	public Sprite GetJobBackground()
	{
		return jobBackground ? jobBackground.sprite : null;
	}

	public void SetDisableDeclineButton(bool bDisableDeclineButton)
	{
		this.bDisableDeclineButton = bDisableDeclineButton;
	}

	public void SetDisableAcceptButton(bool bDisableAcceptButton)
	{
		this.bDisableAcceptButton = bDisableAcceptButton;
	}
}
