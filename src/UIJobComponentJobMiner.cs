/*
 * Plays a queue of ore results one at a time through a fixed pool of child display widgets.
 * EnqueueDisplay adds data, and Update starts the next item only when no display is still
 * animating in and a pooled display is free. When a display's in-animation reports done, the next
 * item may start, that display is told to hide after five seconds, and the stored callback
 * receives the item's data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobMiner : UIPlayerBasedElement
{
	public delegate void OnMinerJobUIAnimationFin(MineJobDataSuccessOre mineJobDataSuccessOre, PlayerController playerController);
	private OnMinerJobUIAnimationFin onMinerJobUIAnimationFin;

	private Queue<UIJobMinerOreDisplay> avaliableDisplays = new Queue<UIJobMinerOreDisplay>();
	private UIJobMinerOreDisplay[] allDisplays;
	private Queue<MineJobDataSuccessOre> pendingData = new Queue<MineJobDataSuccessOre>();

	private bool bAwaitingDisplayIn;

	protected override void Awake()
	{
		base.Awake();

		allDisplays = GetComponentsInChildren<UIJobMinerOreDisplay>(true);
		foreach (UIJobMinerOreDisplay display in allDisplays)
		{
			UIJobMinerOreDisplay localDisplay = display;
			// This handler is the only code in this class that returns a display to the free
			// queue.
			display.onForceHide += () =>
			{
				if(localDisplay)
				{
					avaliableDisplays.Enqueue(localDisplay);
				}
			};

			display.ForceHide();
			display.onDisplayIn += OnDisplayIn;
		}
	}

	private void Update()
	{
		if(!bAwaitingDisplayIn)
		{
			DisplayNextData();
		}
	}

	public void EnqueueDisplay(MineJobDataSuccessOre successOre)
	{
		pendingData.Enqueue(successOre);
	}

	public void ShowJobMiner(OnMinerJobUIAnimationFin onMinerJobUIAnimationFin)
	{
		this.onMinerJobUIAnimationFin = onMinerJobUIAnimationFin;
		Show();
	}

	public void HideJobMiner()
	{
		onMinerJobUIAnimationFin = null;
		Hide();
	}

	private void DisplayNextData()
	{
		if (bAwaitingDisplayIn || pendingData.Count == 0 || avaliableDisplays.Count == 0)
		{
			return;
		}

		UIJobMinerOreDisplay display = avaliableDisplays.Dequeue();
		if(display)
		{
			MineJobDataSuccessOre value = pendingData.Dequeue();

			display.transform.SetAsLastSibling();
			display.Show(value);
			bAwaitingDisplayIn = true;
		}
	}

	private void OnDisplayIn(UIJobMinerOreDisplay display)
	{
		bAwaitingDisplayIn = false;
		display.Hide(5f);

		onMinerJobUIAnimationFin?.Invoke(display.GetMineJobDataSuccessOre(), playerController);
	}

	public void ClearPending()
	{
		pendingData.Clear();
		// Emptying the free queue first means it is refilled only by onForceHide handlers that
		// fire after this point.
		avaliableDisplays.Clear();
		if (allDisplays != null)
		{
			foreach (UIJobMinerOreDisplay display in allDisplays)
			{
				if (display)
				{
					display.ForceHide();
				}
			}
		}
		bAwaitingDisplayIn = false;
	}
}
