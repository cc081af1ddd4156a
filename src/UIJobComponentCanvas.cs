/*
 * Holds a job's per-player HUD pieces and forwards show, hide and data calls to each piece,
 * skipping any piece that is not assigned. On Awake every assigned piece is force-hidden, so a job
 * must call the matching Show method before anything appears. Stopwatch time arrives in
 * milliseconds and is formatted here. The objective and timer pieces are instead handed out for
 * callers to drive directly.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIJobComponentJobTimer jobTimer;
	[SerializeField] private UIJobComponentJobStopwatch jobStopwatch;
	[SerializeField] private UIJobComponentJobIconObjective jobObjective;
	[SerializeField] private UIJobComponentJobArrow jobArrow;
	[SerializeField] private UIJobComponentJobMiner jobMiner;
	[SerializeField] private UIJobComponentJobAnswerButtons jobAnswerButtons;

	protected override void Awake()
	{
		base.Awake();

		jobTimer?.ForceHide();
		jobStopwatch?.ForceHide();
		jobObjective?.ForceHide();
		jobArrow?.ForceHide();
		jobMiner?.ForceHide();
		jobAnswerButtons?.ForceHide();
	}

	public void SetJobStopwatch(ulong timerInMiliseconds)
	{
		if(jobStopwatch)
		{
			// Example: 125432 ms gives 125 s, which is 2 minutes, 5 seconds and 432 ms, shown as
			// "02:05:432". There is no hour field and minutes are not capped, so long times widen
			// the first field.
			ulong timeInSeconds = timerInMiliseconds / 1000;

			string timerString;
			ulong miliseconds = timerInMiliseconds % 1000;
			ulong mins = timeInSeconds / 60;
			ulong seconds = timeInSeconds % 60;

			timerString = mins.ToString("D2") + ":" + seconds.ToString("D2") + ":" + miliseconds.ToString("D3");
			jobStopwatch.SetTimerText(timerString);
		}
	}

	public void ShowJobStopwatch()
	{
		if(jobStopwatch)
		{
			jobStopwatch.Show();
		}
	}

	public void HideJobStopwatch()
	{
		if (jobStopwatch)
		{
			jobStopwatch.Hide();
		}
	}

	public void ShowArrow()
	{
		if(jobArrow)
		{
			jobArrow.Show();
		}
	}

	public void HideArrow()
	{
		if(jobArrow)
		{
			jobArrow.Hide();
		}
	}

	public void ShowJobMiner(UIJobComponentJobMiner.OnMinerJobUIAnimationFin onMinerJobUIAnimationFin)
	{
		if (jobMiner)
		{
			jobMiner.ShowJobMiner(onMinerJobUIAnimationFin);
		}
	}

	public void HideJobMiner()
	{
		if (jobMiner)
		{
			jobMiner.HideJobMiner();
		}
	}

	public void EnqueueJobMiner(MineJobDataSuccessOre mineJobDataSuccessOre)
	{
		if(jobMiner)
		{
			jobMiner.EnqueueDisplay(mineJobDataSuccessOre);
		}
	}

	public void ClearJobMiner()
	{
		if(jobMiner)
		{
			jobMiner.ClearPending();
		}
	}

	/// <summary>
	/// The callback receives the clicking player and the chosen button, and the panel hides itself
	/// after one click.
	/// </summary>
	public void ShowAwnserButtons(Action<PlayerController, JobAnswerButtonType> onButtonClicked)
	{
		if(jobAnswerButtons)
		{
			jobAnswerButtons.Show(onButtonClicked);
		}
	}

	public void HideAwnserButtons()
	{
		if (jobAnswerButtons)
		{
			jobAnswerButtons.Hide();
		}
	}

	public UIJobComponentJobIconObjective GetJobIconObjective()
	{
		return jobObjective;
	}

	public UIJobComponentJobTimer GetJobTimer()
	{
		return jobTimer;
	}
}
