/*
 * Drives Unity UI navigation from Rewired players: each LateUpdate, UpdateInput reads gamepad
 * actions for every assigned player, moves the current Selectable along its navigation links and
 * sends move, submit, cancel and bumper events; UpdateUnselection then restores the last selection
 * if the current one was lost. Action ids are looked up once in Awake and reused every frame.
 * SetSelected is the only place that assigns the current selection; it applies the player-count
 * rules and sends deselect and select events. IUIMove components on the selection can ask, through
 * the hold flags set in OnMove, for held-button repeat on the next frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.AddressableAssets;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using System;
using System.Linq;

/// <summary>
/// Provides <see cref="Player"/> input to the UI in the scene.
/// </summary>
[DisallowMultipleComponent]
public class PlayerEventSystem : MonoBehaviour
{
	/// <summary>
	/// Cap on passes through the navigation loop; because the test is iteration &lt;= Iteration,
	/// the loop body can run at most 11 times per player per frame.
	/// </summary>
	const int Iteration = 10;

	private int rewired_LBAction_ID;

	private int rewired_RBAction_ID;

	private int rewired_UIHorizontal_ID;

	private int rewired_UIVertical_ID;

	private int rewired_UIRightHorizontal_ID;

	private int rewired_UIRightVertical_ID;

	private int rewired_UISubmit_ID;

	private int rewired_UICancel_ID;

	/// <summary>
	/// UpdateUnselection copies the current selection here each LateUpdate and falls back to it
	/// when the current selection becomes null.
	/// </summary>
	private Selectable previousSelectedObject = null;

	private Selectable currentSelectedObject = null;

	private IList<Rewired.Player> players = null;

	private System.Action onLBPressed = null;

	private System.Action onRBPressed = null;

	private List<IUIMove> uiMoveCache = new List<IUIMove>();

	private List<IUIRightMove> uiMoveRightCache = new List<IUIRightMove>();

	private AxisEventData axisEvent = new AxisEventData(EventSystem.current);

	private AxisEventData axisRightEvent = new AxisEventData(EventSystem.current);

	private BaseEventData eventData = new BaseEventData(EventSystem.current);

	/// <summary>
	/// Bit flags OR-ed together in OnMove; when an axis flag is set, the next frame reads the held
	/// state of that direction instead of only the press frame, so the selection keeps moving while
	/// the button is held.
	/// </summary>
	private UIMoveDirectionHold moveDirectionHold = UIMoveDirectionHold.None;

	/// <summary>
	/// Right-stick counterpart: the right axes are only read when an IUIRightMove set the matching
	/// flag on the previous pass, otherwise rx and ry stay 0.
	/// </summary>
	private UIMoveDirectionHold moveDirectionRightHold = UIMoveDirectionHold.None;

	protected virtual void Awake()
	{
		rewired_LBAction_ID = ReInput.mapping.GetActionId("UILB");
		rewired_RBAction_ID = ReInput.mapping.GetActionId("UIRB");
		rewired_UIHorizontal_ID = ReInput.mapping.GetActionId("UIHorizontal");
		rewired_UIVertical_ID = ReInput.mapping.GetActionId("UIVertical");
		rewired_UIRightHorizontal_ID = ReInput.mapping.GetActionId("UIRightHorizontal");
		rewired_UIRightVertical_ID = ReInput.mapping.GetActionId("UIRightVertical");
		rewired_UISubmit_ID = ReInput.mapping.GetActionId("UISubmit");
		rewired_UICancel_ID = ReInput.mapping.GetActionId("UICancel");
	}

	protected virtual void Start()
	{
	}

	public void SetPlayers(params Rewired.Player[] players)
	{
		this.players = players;
	}

	public void SetPlayers(IList<Rewired.Player> players)
	{
		this.players = players;
	}

	public void UnassignAllPlayers()
	{
		SetPlayers(null);
	}

	protected virtual void LateUpdate()
	{
		UpdateInput();
		UpdateUnselection();
	}

	private void UpdateInput()
	{
		// Nothing happens until players are assigned and something is selected, and only
		// SetSelected establishes a selection.
		if (players == null || currentSelectedObject == null) return;
		if (!currentSelectedObject.gameObject.activeInHierarchy) return;

		// With exactly one player, that player's input manager can switch off all UI input; a
		// missing controller or manager leaves input enabled.
		if (players.Count == 1)
		{
			// Check player controller's json param field "uiInputEnabled" to allow/disallow
			// controllers to select elements in the event system. This only applies to 1P coops.
			PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerController(players[0]);
			if (playerController)
			{
				PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
				if (playerControllerInputManager && !playerControllerInputManager.IsUIInputEnabled())
				{
					return;
				}
			}
		}

		for (int i = 0; i < players.Count; i++)
		{
			Rewired.Player player = players[i];
			if (player == null) continue;

			// Can only use movement input from gamepads.
			Rewired.Controller controller = player.controllers.GetLastActiveController();
			if (controller == null)
				continue;

			// A mouse or keyboard as the last active controller skips this player, so only other
			// controller types move the selection.
			if (controller.type == Rewired.ControllerType.Mouse || controller.type == Rewired.ControllerType.Keyboard)
			{
				continue;
			}

			int x = 0, y = 0;
			float rx = 0f, ry = 0f;

			if ((moveDirectionHold & UIMoveDirectionHold.Horizontal) != UIMoveDirectionHold.None)
			{
				// Each ToInt32 turns a bool into 1 or 0, so x is -1, 0 or 1; for example, positive
				// held and negative not gives 1 - 0 = 1, and both held cancel to 0.
				x = System.Convert.ToInt32(player.GetButton(rewired_UIHorizontal_ID)) -
					System.Convert.ToInt32(player.GetNegativeButton(rewired_UIHorizontal_ID));
			}
			else
			{
				// Without a hold flag, only the frame a direction is pressed produces a move, so
				// one tap moves one step.
				x = System.Convert.ToInt32(player.GetButtonDown(rewired_UIHorizontal_ID)) -
					System.Convert.ToInt32(player.GetNegativeButtonDown(rewired_UIHorizontal_ID));
			}
			if ((moveDirectionHold & UIMoveDirectionHold.Vertical) != UIMoveDirectionHold.None)
			{
				y = System.Convert.ToInt32(player.GetButton(rewired_UIVertical_ID)) -
					System.Convert.ToInt32(player.GetNegativeButton(rewired_UIVertical_ID));
			}
			else
			{
				y = System.Convert.ToInt32(player.GetButtonDown(rewired_UIVertical_ID)) -
					System.Convert.ToInt32(player.GetNegativeButtonDown(rewired_UIVertical_ID));
			}

			if ((moveDirectionRightHold & UIMoveDirectionHold.Horizontal) != UIMoveDirectionHold.None)
			{
				rx = player.GetAxis(rewired_UIRightHorizontal_ID);
			}
			if ((moveDirectionRightHold & UIMoveDirectionHold.Vertical) != UIMoveDirectionHold.None)
			{
				ry = player.GetAxis(rewired_UIRightVertical_ID);
			}

			// The flags are cleared right after they are read, and OnMove below sets them again
			// only if the selection still requests holding.
			moveDirectionHold = UIMoveDirectionHold.None;
			moveDirectionRightHold = UIMoveDirectionHold.None;

			bool bSubmit = player.GetButtonDown(rewired_UISubmit_ID);
			bool bCancel = player.GetButtonDown(rewired_UICancel_ID);

			// Move to new selected object once axes are pressed.
			axisEvent.moveVector = new Vector2(x, y);
			// moveDir stays None when no direction is pressed; OnMove then skips scrolling but
			// still calls the move handlers.
			axisEvent.moveDir = MoveDirection.None;

			// JOYSTICK RIGHT
			axisRightEvent.moveVector = new Vector2(rx, ry);

			int iteration = 0;
			bool bHidden = false;
			Selectable selectable = currentSelectedObject;
			// If a move lands on an inactive or non-interactable selectable, the next pass moves
			// again in the same direction starting from that one. The loop ends on a usable
			// target, on a dead end (null) or at the iteration cap.
			do
			{
				// Right.
				if (axisEvent.moveVector.x > 0)
				{
					selectable = selectable.FindSelectableOnRight();
					axisEvent.moveDir = MoveDirection.Right;
				}
				// Left.
				else if (axisEvent.moveVector.x < 0)
				{
					selectable = selectable.FindSelectableOnLeft();
					axisEvent.moveDir = MoveDirection.Left;
				}
				// Up.
				else if (axisEvent.moveVector.y > 0)
				{
					selectable = selectable.FindSelectableOnUp();
					axisEvent.moveDir = MoveDirection.Up;
				}
				// Down.
				else if (axisEvent.moveVector.y < 0)
				{
					selectable = selectable.FindSelectableOnDown();
					axisEvent.moveDir = MoveDirection.Down;
				}

				// With no direction pressed, selectable is still the current selection, so this
				// block is skipped and only OnMove runs.
				if (selectable && selectable != currentSelectedObject)
				{
					// If it is explicit navigation, only change selection if it is the same Canvas.
					if ((selectable.navigation.mode & Navigation.Mode.Explicit) != 0)
					{
						Canvas canvasPrevious = null;
						if (currentSelectedObject)
						{
							canvasPrevious = currentSelectedObject.GetComponentElseParent<Canvas>();
						}

						Canvas canvasNew = selectable.GetComponentElseParent<Canvas>();

						if (!canvasPrevious || canvasPrevious == canvasNew)
						{
							SetSelected(selectable.gameObject);
						}
					}
					else
					{
						SetSelected(selectable.gameObject);
					}

					// Inactive in the hierarchy or not interactable counts as hidden, and that
					// decides whether the loop passes over this selectable.
					bHidden = !selectable.gameObject.activeInHierarchy;
					bHidden = bHidden || !selectable.interactable;
				}

				// OnMove runs on every pass, including frames with no movement, so handlers can
				// renew their hold flags each frame.
				if (currentSelectedObject)
				{
					OnMove(currentSelectedObject, axisEvent, axisRightEvent);
				}

				++iteration;
			}
			while (bHidden && selectable && iteration <= Iteration);

			if (currentSelectedObject)
			{
				// Submit.
				if (bSubmit)
				{
					// GetComponentsInParent also collects the selection's active ancestors, so
					// each submit or cancel handler up the hierarchy receives the event.
					ISubmitHandler[] submitHandlers = currentSelectedObject.GetComponentsInParent<ISubmitHandler>();
					foreach (ISubmitHandler submitHandler in submitHandlers)
					{
						submitHandler.OnSubmit(eventData);
					}
				}
				// Cancel.
				if (bCancel)
				{
					ICancelHandler[] cancelHandlers = currentSelectedObject.GetComponentsInParent<ICancelHandler>();
					foreach (ICancelHandler cancelHandler in cancelHandlers)
					{
						cancelHandler.OnCancel(eventData);
					}
				}
			}

			// Action.
			bool bLB = player.GetButtonDown(rewired_LBAction_ID);
			bool bRB = player.GetButtonDown(rewired_RBAction_ID);

			if (bLB)
			{
				onLBPressed?.Invoke();
			}
			if (bRB)
			{
				onRBPressed?.Invoke();
			}
		}
	}

	private void OnMove(Selectable selectable, AxisEventData axisEvent, AxisEventData axisRightEvent)
	{
		if (!selectable || axisEvent == null) return;

		uiMoveCache.Clear();
		uiMoveRightCache.Clear();

		selectable.GetComponentsInParent(false, uiMoveCache);
		selectable.GetComponentsInParent(false, uiMoveRightCache);

		if (axisEvent.moveDir != MoveDirection.None)
		{
			// UpdateInput clears moveDirectionRightHold before its navigation loop, so on the
			// first pass this test is always true; only a later pass can skip centering the
			// selection in its vertical ScrollRect.
			if (uiMoveRightCache.Count == 0 || moveDirectionRightHold == UIMoveDirectionHold.None)
			{
				ScrollRect scrollRect = selectable.GetComponentInParent<ScrollRect>();
				if (scrollRect && scrollRect.content && scrollRect.vertical)
				{
					scrollRect.ScrollToCenter(selectable.GetComponent<RectTransform>());
				}
			}
		}

		// The flags from all handlers are OR-ed, so any one handler asking for a direction enables
		// holding for it.
		for (int i = 0; i < uiMoveCache.Count; ++i)
		{
			moveDirectionHold |= uiMoveCache[i].GetHoldingButtonDirection();
			uiMoveCache[i].OnUIMove(axisEvent);
		}

		for (int i = 0; i < uiMoveRightCache.Count; ++i)
		{
			moveDirectionRightHold |= uiMoveRightCache[i].GetHoldingRightButtonDirection();
			uiMoveRightCache[i].OnUIRightMove(axisRightEvent);
		}
	}

	/// <summary>
	/// The current selection becomes null when it is destroyed or when SetSelected lands on an
	/// object without a Selectable; the previous one is then selected again, and if SetSelected
	/// refuses it the attempt repeats every frame.
	/// </summary>
	private void UpdateUnselection()
	{
		// If we currently have something selected then save it
		if (currentSelectedObject)
		{
			previousSelectedObject = currentSelectedObject;
		}
		// Otherwise, consider the case of bumping against a scroll rect.
		else if (previousSelectedObject)
		{
			SetSelected(previousSelectedObject.gameObject);
		}
	}

	public void SetSelected(GameObject gameObject)
	{
		try
		{
			if (players == null) return;
			if (!gameObject || !gameObject.activeInHierarchy) return;

			CanvasGroup canvasGroup = gameObject.GetComponentElseParent<CanvasGroup>();
			if (canvasGroup && !canvasGroup.interactable)
				return;

			// Check whether we're in single player, either through 1P game or lobby.
			bool bSinglePlayer = (players.Count == 1);
			if (gameObject)
			{
				// In multiplayer, can only select UI that supports multiple players.
				if (!bSinglePlayer)
				{
					// In multiplayer, objects with an IUIPlayerBased on themselves or a parent are
					// refused; in single player, only such objects are accepted.
					if (gameObject.GetComponentElseParent<IUIPlayerBased>() != null)
					{
						return;
					}
				}
				// In singelplayer, can only select UI that doesn't support multiplayer.
				else
				{
					if (gameObject.GetComponentElseParent<IUIPlayerBased>() == null)
					{
						return;
					}
				}
			}

			// Broadcast deselection events on the selection hierarchy.
			if (previousSelectedObject && !previousSelectedObject.IsDestroyed())
			{
				// UpdateUnselection keeps previousSelectedObject equal to the selection at the end
				// of each frame, so the deselect usually reaches the element being left.
				var deselectHandlers = previousSelectedObject.GetComponentsInParent<IDeselectHandler>();
				foreach (var deselectHandler in deselectHandlers)
				{
					deselectHandler.OnDeselect(eventData);
				}
			}

			previousSelectedObject = currentSelectedObject;

			if (!gameObject)
			{
				return;
			}
			// This is null if the object has no Selectable; UpdateUnselection then restores the
			// previous selection on the next LateUpdate.
			currentSelectedObject = gameObject.GetComponent<Selectable>();

			// Broadcast select events on the new selection hierarchy.
			if (currentSelectedObject && !currentSelectedObject.IsDestroyed())
			{
				var selectHandlers = currentSelectedObject.GetComponentsInParent<ISelectHandler>();
				foreach (var selectHandler in selectHandlers)
				{
					selectHandler.OnSelect(eventData);
				}
			}
		}
		catch (System.Exception e)
		{
			// Any exception, including one thrown by a select or deselect handler, is logged and
			// swallowed, and the selection stays as far as it got.
			Debug.LogError(e.ToString());
		}
	}

	public GameObject GetSelected()
	{
		// The Unity null check also returns null when the selected component was destroyed.
		return currentSelectedObject ? currentSelectedObject.gameObject : null;
	}

	public void AddLBPressedCallback(System.Action onLBPressed)
	{
		// Multicast delegate: adding the same callback twice makes it fire twice per press, and
		// each Remove call takes off one copy.
		this.onLBPressed += onLBPressed;
	}

	public void AddRBPressedCallback(System.Action onRBPressed)
	{
		this.onRBPressed += onRBPressed;
	}

	public void RemoveLBPressedCallback(System.Action onLBPressed)
	{
		this.onLBPressed -= onLBPressed;
	}

	public void RemoveRBPressedCallback(System.Action onRBPressed)
	{
		this.onRBPressed -= onRBPressed;
	}
}
