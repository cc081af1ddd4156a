/*
 * Runs a full-screen map for one player. Show gets a map camera from the WobblyMap instance and
 * puts its render texture on the map image. It also disables the minimap and gameplay input. Hide
 * reverses these steps and destroys the camera. While the map is open, Update reads the player's
 * Rewired input each frame to close the map, toggle the to-do list, run a queued pan, or pan,
 * zoom, place waypoints and pick minimap icons under the cursor. Lock handles block both Show and
 * Hide, so ShowMap keeps the map open until HideMap releases that handle.
 */
using System.Collections.Generic;
using FMODUnity;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMapCanvas : UIPlayerBasedCanvas {
	[SerializeField, EventRef]
	private string placeWaypointSound = "event:/UI/UI_PlaceWaypoint";

	[SerializeField, EventRef]
	private string removeWaypointSound = "event:/UI/UI_RemoveWaypoint";

	[SerializeField]
	private RectTransform cursorTransform;

	[SerializeField]
	private RectTransform mapTransform;

	[SerializeField]
	private Sprite waypointMinimapIcon;

	[SerializeField]
	private RawImage mapImage;

	[SerializeField]
	private UIPlayerBasedMapMinimapIconInfo iconInfo;

	[SerializeField]
	private Image closeMapControlIcon;

	[SerializeField]
	private Image waypointControlIcon;

	[SerializeField]
	private GameObject waypointControlIconGameObject;

	[SerializeField, EventRef]
	private string openMapSound = "event:/UI/UI_MiniMap_Open";

	[SerializeField, EventRef]
	private string closeMapSound = "event:/UI/UI_MiniMap_Close";

	[SerializeField]
	private UIPlayerBasedToDoList toDoList;

	[SerializeField]
	private RectTransform rebuildRectInputLayout;

	/// <summary>
	/// While this list holds any entry, Show and Hide return at once. Remove takes out one
	/// occurrence, so a handle added twice needs two UnlockMap calls.
	/// </summary>
	private List<object> lockHandles = new List<object>();

	private MapCamera mapCamera;

	/// <summary>
	/// Mouse screen position from the last frame. Show resets it so the first right-button drag
	/// doesn't jump by however far the mouse moved while the map was closed.
	/// </summary>
	private Vector3 previousCursorPosition;

	/// <summary>
	/// Hides a static of the same name in the base class.
	/// </summary>
	private new static string Rewired_CancelActionName = "UICancel";
	private static string Rewired_MapActionName = "Map";

	/// <summary>
	/// If set, it is hidden when the map shows. When the map hides, it is shown again and cleared.
	/// </summary>
	private UIElement previousShowing;

	/// <summary>
	/// DragSensitivity scales right-button mouse drags and is also the second argument of every
	/// GetAxisRelative call. MoveSensitivity and ZoomSensitivity then scale the pan and zoom axes.
	/// </summary>
	private const float DragSensitivity = 50f;
	private const float MoveSensitivity = 7f;
	private const float ZoomSensitivity = 20f;

	/// <summary>
	/// Cursor local position captured in Awake. Each Show restores it, so the controller cursor
	/// starts from its laid-out spot.
	/// </summary>
	private Vector3 defaultPosition;
	private Vector3 previousSelectedWorldPos;

	/// <summary>
	/// Set by AnimateMove. While true, Update pans toward animateMoveDestination instead of reading
	/// pan and zoom input.
	/// </summary>
	private bool bAnimateMove;
	private Vector2 animateMoveDestination;

	private const float AnimateMoveSpeed = 5f;

	protected override void Awake() {
		base.Awake();

		if (cursorTransform) {
			defaultPosition = cursorTransform.localPosition;
		}
	}

	/// <summary>
	/// Show must run before LockMap, because Show refuses while any lock is held. HideMap unlocks
	/// before Hide for the same reason. If another handle is still held, Hide does nothing.
	/// </summary>
	public void ShowMap(object handle) {
		Show();
		LockMap(handle);
	}

	public void HideMap(object handle) {
		UnlockMap(handle);
		Hide();
	}

	public override void AssignPlayerController(PlayerController playerController) {
		base.AssignPlayerController(playerController);

		// Update layout when first controller has been assigned
		ControllerType controllerType = GetActiveControllerType();
		ControllerChanged(controllerType);
	}

	/// <summary>
	/// Returns early while locked, while already showing, or while a map camera still exists. It
	/// also returns without showing when no camera can be created. Otherwise it swaps the minimap
	/// for the map texture, centres the map on the player, and turns gameplay input off in favour
	/// of a visible cursor.
	/// </summary>
	public override void Show() {
		if (lockHandles.Count > 0) {
			return;
		}

		if (IsShowing()) {
			return;
		}

		if (mapCamera) {
			return;
		}

		if (playerController && playerController.IsInFreeCam()) {
			playerController.ClientFreeCameraSelectPressed();
		}

		if (WobblyMap.Instance) {
			mapCamera = WobblyMap.Instance.CreateMapCamera(playerController);
		}

		// Only the free-camera call has run at this point, so returning leaves the map hidden.
		if (!mapCamera) {
			return;
		}

		if (mapImage) {
			mapImage.texture = mapCamera.GetRenderTexture();
		}

		if (!string.IsNullOrEmpty(openMapSound)) {
			 RuntimeManager.PlayOneShot(openMapSound);
		}

		if (playerController) {
			MinimapCamera minimapCamera = playerController.GetMinimapCamera();
			if (minimapCamera) {
				minimapCamera.gameObject.SetActive(false);
			}

			Transform playerTransform = playerController.GetPlayerTransform();
			if (playerTransform) {
				Vector3 worldPos = playerTransform.transform.position;
				// The map lies on the ground plane, so world X and Z become the 2D focus and Y is
				// dropped.
				Vector2 focusPos = new Vector2(worldPos.x, worldPos.z);
				if (mapCamera) {
					mapCamera.Focus(focusPos, true);
				}
			}
		}

		if (toDoList) {
			bool bHasMissions = WorldMissionManager.Instance.GetAllMissions().Count > 0;
			toDoList.gameObject.SetActive(bHasMissions);
		}

		if (mapCamera) {
			mapCamera.SetPlayerController(playerController);
		}

		if (cursorTransform) {
			cursorTransform.localPosition = defaultPosition;
		}

		if (previousShowing) {
			previousShowing.Hide();
		}

		if (iconInfo) { 
			iconInfo.Close();
		}

		base.Show();

		if (rebuildRectInputLayout) {
			LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildRectInputLayout);
		}

		SetGameplayInputEnabled(false);
		SetCursorVisible(true);
		previousCursorPosition = Input.mousePosition;

		ControllerType controllerType = GetActiveControllerType();
		ControllerChanged(controllerType);
	}

	/// <summary>
	/// Mirrors Show. It is ignored while locked, while not showing, or when there is no map camera.
	/// Unity objects compare false once destroyed, and destruction completes at the end of the
	/// frame, so the next Show passes its mapCamera check only after that.
	/// </summary>
	public override void Hide() {
		if (lockHandles.Count > 0) {
			return;
		}

		if (!IsShowing()) {
			return;
		}

		if (!mapCamera) {
			return;
		}

		// Destroy the map instance
		Destroy(mapCamera.gameObject);

		if (toDoList) {
			toDoList.HideTodoList(true);
		}

		// Re-enable the minimap
		if (playerController) {
			MinimapCamera minimapCamera = playerController.GetMinimapCamera();
			if (minimapCamera) {
				minimapCamera.gameObject.SetActive(true);
			}
		}

		if (!string.IsNullOrEmpty(closeMapSound)) {
			RuntimeManager.PlayOneShot(closeMapSound);
		}

		base.Hide();
		SetGameplayInputEnabled(true);
		SetCursorVisible(false);

		if (previousShowing) {
			previousShowing.Show();

			previousShowing = null;
		}
	}

	protected override void OnLastActiveControllerChanged(ControllerType controllerType, Rewired.Controller controller) {
		base.OnLastActiveControllerChanged(controllerType, controller);

		ControllerChanged(controllerType);
	}

	private void ControllerChanged(ControllerType controllerType) {
		if (cursorTransform) {
			// The virtual cursor appears only for devices other than mouse and keyboard. Those two
			// use the system cursor that Show made visible.
			bool bShowCursor = controllerType != ControllerType.Mouse && controllerType != ControllerType.Keyboard;
			cursorTransform.gameObject.SetActive(bShowCursor);
		}

		if (closeMapControlIcon) {
			closeMapControlIcon.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), Rewired_MapActionName);
		}

		if (waypointControlIcon) {
			waypointControlIcon.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), "UIWaypoint");
		}
	}

	public void LockMap(object handle) {
		lockHandles.Add(handle);
	}

	public void UnlockMap(object handle) {
		lockHandles.Remove(handle);
	}

	/// <summary>
	/// Only X and Z are kept. The pan runs from Update while the map is showing and the to-do list
	/// is closed.
	/// </summary>
	public void AnimateMove(Vector3 worldPos) {
		bAnimateMove = true;

		animateMoveDestination = new Vector2(worldPos.x, worldPos.z);
	}

	private void Update() {
		if (playerController == null || cursorTransform == null || mapCamera == null) {
			return;
		}

		PlayerControllerInputManager input = playerController.GetPlayerControllerInputManager();
		if (input && input.IsUIInputEnabled()) {
			Player player = input.GetRewiredPlayer();
			if (player != null) {
				Controller controller = player.controllers.GetLastActiveController();
				if (controller != null) {
					if (toDoList) {
						if (waypointControlIconGameObject) {
							waypointControlIconGameObject.gameObject.SetActive(toDoList.gameObject.activeInHierarchy);
						}

						if (player.GetButtonDown(Rewired_CancelActionName)) {
							if (toDoList.IsTodoListShowing()) {
								toDoList.HideTodoList(false);
								return;
							}

							Hide();
						}

						ControllerType activeController = GetActiveControllerType();
						if (activeController == ControllerType.Keyboard || activeController == ControllerType.Mouse) {
							if (player.GetButtonDown(Rewired_MapActionName)) {
								Hide();
								return;
							}
						}

						if (player.GetButtonDown("TodoList") && toDoList.gameObject.activeInHierarchy) {
							toDoList.ToggleTodoList();
						}

						if (toDoList.IsTodoListShowing()) {
							return;
						}
					}

					if (bAnimateMove) {
						UpdateAnimateMove();
						return;
                    }

					UpdateMapInput(player, controller);
				}
			}
		}
	}

	/// <summary>
	/// Each frame the camera moves a fraction deltaTime × 5 of the remaining gap, so the pan slows
	/// near the target. At 60 fps the fraction is about 0.083, so a gap of 100 shrinks to about
	/// 91.7. The pan ends once the gap measured before the step is within 0.1, that is a squared
	/// length of 0.01 or less.
	/// </summary>
	private void UpdateAnimateMove() {
		Vector3 cameraPos = mapCamera.transform.position;
		Vector2 cameraPos2D = new Vector2(cameraPos.x, cameraPos.z);

		Vector2 moveDelta = animateMoveDestination - cameraPos2D;
		Vector2 nextCameraPos = Vector2.Lerp(cameraPos2D, animateMoveDestination, Time.deltaTime * AnimateMoveSpeed);

		if (moveDelta.sqrMagnitude <= 0.01f) {
			bAnimateMove = false;
		}

		mapCamera.Focus(nextCameraPos, false);

		// Hide info if any is showing
		if (iconInfo && iconInfo.IsOpen()) {
			iconInfo.Close();
		}
	}

	/// <summary>
	/// With a mouse as the last active device and a non-splitscreen player, the cursor is the real
	/// mouse position, and holding the right button drags the map. Otherwise the Horizontal and
	/// Vertical axes pan the map, and the virtual cursor's local position is used for picking.
	/// </summary>
	private void UpdateMapInput(Player player, Controller controller) {
		bool bMouseMove = false;
		bool bMouseCursor = false;

		if (player.GetButtonDown(Rewired_MapActionName)) {
			Hide();
		}
		
		Vector3 cursorScreenPos = Input.mousePosition;
		Vector2 cursorLocalPos = cursorTransform.localPosition;

		if (controller.type == ControllerType.Mouse && !playerController.IsSplitscreenPlayer()) {
			bMouseMove = Input.GetMouseButton(1);
			bMouseCursor = true;

			cursorLocalPos = cursorScreenPos;
		}

		if (bMouseMove) {
			// Previous minus current gives a delta opposite to the mouse's motion, which is then
			// scaled by deltaTime and 50.
			Vector2 mouseDelta = previousCursorPosition - cursorScreenPos;
			mapCamera.MoveDelta(mouseDelta * Time.deltaTime * DragSensitivity);
		} else {
			Vector2 moveDelta = new Vector2(player.GetAxisRelative("Horizontal", DragSensitivity), player.GetAxisRelative("Vertical", DragSensitivity));
			mapCamera.MoveDelta(moveDelta * MoveSensitivity);
		}

		mapCamera.ZoomDelta(player.GetAxisRelative("MapZoom", DragSensitivity) * ZoomSensitivity);

		previousCursorPosition = cursorScreenPos;

		// Picking happens only when the point falls inside the gameplay canvas rect and the map
		// image has a texture.
		if (GetWorldPosition(cursorLocalPos, bMouseCursor, out Vector3 worldPos, out Vector2 localPoint)) {
			// Toggles the waypoint: an existing one is removed, otherwise one is placed at the
			// world point under the cursor.
			if (player.GetButtonDown("UIWaypoint")) {
				if (playerController.GetWaypointIcon()) {
					playerController.HideWaypoint();
					RuntimeManager.PlayOneShot(removeWaypointSound);
				} else {
					playerController.ShowWaypoint(worldPos, waypointMinimapIcon);
					RuntimeManager.PlayOneShot(placeWaypointSound);
				}
			}

			if (iconInfo) {
				if (UnitySingleton<MinimapIconRenderer>.Instance.GetClosestMinimapIcon(new Vector2(worldPos.x, worldPos.z), out MinimapIcon closestIcon, out float closestDistance, ClosestMinimapCondition)) {
					// The pick radius grows with icon scale. A scale of 1 gives 1 × 30 × 5 = 150,
					// in the same units as closestDistance.
					float threshold = closestIcon.GetIconScale() * 30f * 5f;
					if (closestDistance <= threshold) {
						// Selection changes only between animations, since Open and Close both
						// ignore calls while one runs.
						if (!iconInfo.IsAnimating()) {
							Vector3 iconWorldPos = closestIcon.GetIconPosition();
							iconWorldPos.y = 0;

							// An open popup closes when the nearest icon is a different one, or
							// when it has moved at least three radii (450 at scale 1) from where
							// it was last selected. Otherwise Open is called, and it returns early
							// if the popup is already open.
							if (iconInfo.IsOpen() && (iconInfo.GetSelectedMinimapIcon() != closestIcon || Vector3.Distance(iconWorldPos, previousSelectedWorldPos) >= (threshold * 3f))) {
								iconInfo.Close();
							} else {
								iconInfo.Open(closestIcon, playerController);
							}

							previousSelectedWorldPos = iconWorldPos;
                        }
					} else {
						iconInfo.Close();
					}
				} else {
					iconInfo.Close();
				}

				// Every frame, including during animation, the popup is placed over its icon in
				// map-image local coordinates.
				MinimapIcon selectedMinimapIcon = iconInfo.GetSelectedMinimapIcon();
				if (selectedMinimapIcon) {
					Vector2 screenPos = GetLocalFromWorld(selectedMinimapIcon.GetIconPosition());
					iconInfo.transform.localPosition = screenPos;
				}
			}
		}
	}

	/// <summary>
	/// An icon can be picked only if it has info data, is visible to this player, and is in a
	/// category this player is showing.
	/// </summary>
	private bool ClosestMinimapCondition(MinimapIcon minimapIcon) {
		return minimapIcon.GetInfoData() != null && minimapIcon.IsVisible(playerController) && UnitySingleton<MinimapIconRenderer>.Instance.IsShowingCategory(playerController, minimapIcon.GetMinimapCategory());
	}

	/// <summary>
	/// Projects the point through the map camera, then subtracts half the texture size so the
	/// result is relative to the image centre. With a 1024×1024 texture, point (512, 512) becomes
	/// (0, 0). Returns zero when the player has no gameplay camera.
	/// </summary>
	private Vector3 GetLocalFromWorld(Vector3 point) {
		GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
		if (!gameplayCamera) {
			return Vector3.zero;
		}

		Vector3 screenPos = mapCamera.WorldToScreen(point);
		screenPos.x -= mapImage.texture.width * 0.5f;
		screenPos.y -= mapImage.texture.height * 0.5f;
		return screenPos;
	}

	/// <summary>
	/// Maps a screen point to a local point in the gameplay canvas rect, normalises it against the
	/// map rect, and turns it into texture pixels for the map camera. For a mouse, the 0..1 value
	/// is multiplied by the texture size, so 0.5 on a 1024 texture becomes 512. For the controller
	/// cursor, half the texture size is added instead.
	/// </summary>
	private bool GetWorldPosition(Vector3 point, bool bUseMouse, out Vector3 worldPos, out Vector2 localPoint) {
		GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
		worldPos = Vector3.zero;
		localPoint = Vector2.zero;
		if (!gameplayCamera) {
			return false;
		}

		bool bHitMapRect = RectTransformUtility.ScreenPointToLocalPointInRectangle(gameplayCamera.GetCanvasRectTransform(), point, gameplayCamera.GetCamera(), out localPoint);

		if (bHitMapRect) {
			if (mapImage && mapImage.texture) {
				// Convert to normalized UV space
				Vector2 normalizedPoint = Rect.PointToNormalized(mapTransform.rect, localPoint);
				if (bUseMouse) {
					// Convert to texture space
					normalizedPoint.x *= mapImage.texture.width;
					normalizedPoint.y *= mapImage.texture.height;
				} else {
					normalizedPoint.x += mapImage.texture.width * 0.5f;
					normalizedPoint.y += mapImage.texture.height * 0.5f;
				}

				Vector3 worldMapPos = mapCamera.ScreenToWorld(normalizedPoint);
				worldPos = worldMapPos;

				return true;
			}
		}

		return false;
	}
}
