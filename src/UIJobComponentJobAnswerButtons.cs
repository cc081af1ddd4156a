/*
 * Shows a four-choice answer panel for one player and reports the chosen button through a stored
 * callback. While the panel is visible it hides and locks that player's minimap, turns off
 * gameplay input and shows the cursor; Hide reverses each of these.
 */
using System;
using UnityEngine;

public class UIJobComponentJobAnswerButtons : UIPlayerBasedElement
{
	private Action<PlayerController, JobAnswerButtonType> onButtonClicked;

	public void Show(Action<PlayerController, JobAnswerButtonType> onButtonClicked)
	{
		this.onButtonClicked = onButtonClicked;
		Show();
	}

	public override void Show()
	{
		base.Show();

		if(playerController)
		{
			playerController.SetMinimapVisible(false);
			playerController.LockMinimap(this);
		}

		SetGameplayInputEnabled(false);
		SetCursorVisible(true);
	}

	public override void Hide()
	{
		base.Hide();

		if(playerController)
		{
			playerController.UnlockMinimap(this);
			playerController.SetMinimapVisible(true);
		}

		SetGameplayInputEnabled(true);
		SetCursorVisible(false);
	}

	public void OnAButtonClicked()
	{
		// The callback runs before Hide, so it still sees the panel open and gameplay input
		// disabled.
		onButtonClicked?.Invoke(playerController, JobAnswerButtonType.A);
		Hide();
	}

	public void OnBButtonClicked()
	{
		onButtonClicked?.Invoke(playerController, JobAnswerButtonType.B);
		Hide();
	}

	public void OnCButtonClicked()
	{
		onButtonClicked?.Invoke(playerController, JobAnswerButtonType.C);
		Hide();
	}

	public void OnDButtonClicked()
	{
		onButtonClicked?.Invoke(playerController, JobAnswerButtonType.D);
		Hide();
	}
}
