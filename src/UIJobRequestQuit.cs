using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Yes/no quit dialog. It hides before invoking a callback, so a callback may open another dialog
/// safely.
/// </summary>
public class UIJobRequestQuit : UIPlayerBasedElement
{
	[SerializeField] private Button yesButton		= null;
	[SerializeField] private Button noButton		= null;

	private Action<PlayerController> onYesClicked	= null;
	private Action<PlayerController> onNoClicked	= null;

	protected override void Awake()
	{
		base.Awake();

		if(yesButton)
			yesButton.onClick.AddListener(OnYesButtonClicked);

		if(noButton)
			noButton.onClick.AddListener(OnNoButtonClicked);
	}

	public void Show(Action<PlayerController> onYesClicked, Action<PlayerController> onNoClicked)
	{
		this.onYesClicked = onYesClicked;
		this.onNoClicked = onNoClicked;

		Show();
	}

	/// <summary>
	/// The cursor and input toggles do not check state, so calling Show twice still needs only one
	/// Hide to undo them.
	/// </summary>
	public override void Show()
	{
		base.Show();
		SetCursorVisible(true);
		SetGameplayInputEnabled(false);
	}

	public override void Hide()
	{
		base.Hide();
		SetCursorVisible(false);
		SetGameplayInputEnabled(true);
	}

	private void OnYesButtonClicked()
	{
		Hide();
		onYesClicked?.Invoke(GetPlayerController());
	}

	private void OnNoButtonClicked()
	{
		Hide();
		onNoClicked?.Invoke(GetPlayerController());
	}
}
