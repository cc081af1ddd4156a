using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Clothing shop screen with category tabs, try-on icons, a running price, and model rotation by
/// mouse drag or gamepad stick.
/// </summary>
public class UIPlayerBasedShopClothesCanvas : UIPlayerBasedCanvas
{
	/// <summary>
	/// Degrees of target rotation per unit of look input, after the mouse scaling in Update.
	/// </summary>
	private const float RotatePlayer = 5f;

	[SerializeField] private UIClothingIcon uiClothingIconPrefab;
	[SerializeField] private GameObject uiEmptyClothingIconPrefab;
	[SerializeField] private GridLayoutGroup gridLayout;
	[SerializeField] private Transform content;
	[SerializeField] private RawImage playerImage;
	[SerializeField] private int minIconSlots = 12;
	[SerializeField] private Button applyButton;
	[SerializeField] private Button backButton;
	[SerializeField] private Button lbButton;
	[SerializeField] private Button rbButton;
	[SerializeField] private Button[] tabButtons;
	[SerializeField] private TextMeshProUGUI clothesPriceText;
	[SerializeField] private ClothingPiece nonePiece;

	private List<GameObject> clothingIconInstances = new List<GameObject>();
	private ClothingSelectionType selectionType;
	private ClothesShop clothesShop;

	/// <summary>
	/// Reused on every frame the mouse is held so the raycast allocates no new event data or result
	/// list.
	/// </summary>
	private PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
	private List<RaycastResult> results = new List<RaycastResult>();

	protected override void Awake()
	{
		base.Awake();

		if (lbButton)
		{
			lbButton.onClick.AddListener(() =>
			{
				UIButtonSound sound = lbButton.GetComponent<UIButtonSound>();
				if (sound)
				{
					sound.PlaySubmit();
				}

				PreviousSelection();
			});
		}

		if (rbButton)
		{
			rbButton.onClick.AddListener(() =>
			{
				UIButtonSound sound = rbButton.GetComponent<UIButtonSound>();
				if (sound)
				{
					sound.PlaySubmit();
				}

				NextSelection();
			});
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Paired with the unsubscribe in OnDisable so a disabled canvas is never rebuilt by a
		// settings change.
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnApplySettings()
	{
		Refresh();
	}

	/// <summary>
	/// Calling this while already open does nothing, so the first shop passed stays in use until
	/// Hide.
	/// </summary>
	public void Show(ClothesShop clothesShop)
	{
		// Skip if already showing this menu
		if (IsShowing())
		{
			return;
		}

		this.clothesShop = clothesShop;

		Show();
		SetCursorVisible(true);
		SetGameplayInputEnabled(false);

		UIPlayerBasedGameplayCanvas gameplayUI = playerBasedUI.GetUIGameplayCanvas();
		if (gameplayUI)
		{
			UIPlayerBasedGameplayGenericCanvas genericMenu = gameplayUI.GetGenericCanvas();
			if (genericMenu)
			{
				genericMenu.ShowMoney(this);
			}
		}

		if (playerController)
		{
			playerController.SetMinimapVisible(false);
		}
	}

	/// <summary>
	/// Always reopens on the hat tab, which rebuilds the icons for it.
	/// </summary>
	public override void Show()
	{
		base.Show();

		SetSelection(ClothingSelectionType.Hat);

		AddLBPressedCallback(OnLBPressed);
		AddRBPressedCallback(OnRBPressed);

		// Syncs the LB and RB buttons with the current device at open time, since the change
		// callback only fires when the device switches.
		OnActiveControllerTypeChanged(GetActiveControllerType());

		if (playerImage && clothesShop)
		{
			playerImage.texture = clothesShop.GetPlayerRenderTexture(playerController);
		}

		if (clothesShop)
		{
			UpdatePriceText(clothesShop.GetOverallPrice(playerController));
		}
	}

	private void Refresh()
	{
		SetSelection(selectionType);
	}

	/// <summary>
	/// The shop argument is not used; any open call closes the screen.
	/// </summary>
	public void Hide(ClothesShop clothesShop)
	{
		// Skip if already not showing this menu
		if (!IsShowing())
		{
			return;
		}

		// Callbacks are removed before hiding so a shoulder press can't switch tabs on a closed
		// screen.
		RemoveLBPressedCallback(OnLBPressed);
		RemoveRBPressedCallback(OnRBPressed);

		base.Hide();
		SetCursorVisible(false);
		SetGameplayInputEnabled(true);

		UIPlayerBasedGameplayCanvas gameplayUI = playerBasedUI.GetUIGameplayCanvas();
		if (gameplayUI)
		{
			UIPlayerBasedGameplayGenericCanvas genericMenu = gameplayUI.GetGenericCanvas();
			if (genericMenu)
			{
				genericMenu.HideMoney(this);
			}
		}

		if (playerController)
		{
			playerController.SetMinimapVisible(true);
		}
	}

	public void Buy()
	{
		if (clothesShop)
		{
			clothesShop.Buy(GetPlayerController());
		}
	}

	public void Back()
	{
		if (clothesShop)
		{
			clothesShop.StopShopping(GetPlayerController(), null);
		}
	}

	private void UpdatePriceText(int price)
	{
		if (clothesPriceText)
		{
			// A total of zero shows "Free" rather than "$0".
			if (price == 0)
			{
				clothesPriceText.text = "Free";
			}
			else
			{
				clothesPriceText.text = "$" + price;
			}
		}
	}

	protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);

		OnActiveControllerTypeChanged(controllerType);
	}

	private void OnActiveControllerTypeChanged(ControllerType controllerType)
	{
		if (controllerType == ControllerType.Joystick)
		{
			if (lbButton)
			{
				lbButton.gameObject.SetActive(true);
			}

			if (rbButton)
			{
				rbButton.gameObject.SetActive(true);
			}
		}
		else
		{
			if (lbButton)
			{
				lbButton.gameObject.SetActive(false);
			}

			if (rbButton)
			{
				rbButton.gameObject.SetActive(false);
			}
		}
	}

	private void OnRBPressed()
	{
		if (rbButton)
		{
			rbButton.OnSubmit(null);
		}
	}

	private void OnLBPressed()
	{
		if (lbButton)
		{
			lbButton.OnSubmit(null);
		}
	}

	private void Update()
	{
		Player playerInput = GetRewiredPlayer();
		if (playerInput != null)
		{
			float xInput;
			// With mouse or keyboard, the model only rotates while the left button is held over
			// the player image; otherwise the frame is skipped.
			if (GetActiveControllerType() != ControllerType.Joystick)
			{
				bool pressedOnPlayerModel = false;

				// for handling mouse
				// if we're pressing the mouse button
				if (Input.GetMouseButton(0))
				{
					if (playerImage)
					{
						// prepare pointer event
						eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
						results.Clear();

						// do the raycast in the scene graphics
						EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

						// look through all results, and see if the player image got hit with one of the raycasts
						for (int i = 0; i < results.Count; i++)
						{
							if (results[i].gameObject == playerImage.gameObject)
							{
								pressedOnPlayerModel = true;
								break;
							}
						}
					}
				}

				if (!pressedOnPlayerModel)
				{
					return;
				}

				// multiply this a lot since the axis relative works a lot differently compared to controllers
				xInput = playerInput.GetAxisRelative("LookDeltaX", 50) * 10;
			}
			else
			{
				xInput = playerInput.GetAxisRelative("LookDeltaX", 50);
			}

			if (clothesShop)
			{
				clothesShop.SetTargetRotationValue(playerController, clothesShop.GetTargetRotationValue(playerController) + xInput * RotatePlayer);
			}
		}
	}

	public void ShowHats()
	{
		SetSelection(ClothingSelectionType.Hat);
	}

	public void ShowTops()
	{
		SetSelection(ClothingSelectionType.Top);
	}

	public void ShowBottoms()
	{
		SetSelection(ClothingSelectionType.Bottom);
	}

	public void ShowOutfits()
	{
		SetSelection(ClothingSelectionType.Outfit);
	}

	/// <summary>
	/// Tab index is the enum value minus one, so Hat is expected to be 1 and tabButtons ordered to
	/// match the enum.
	/// </summary>
	public void SetSelection(ClothingSelectionType selectionType)
	{
		this.selectionType = selectionType;

		if (clothesShop)
		{
			DestroyAllIcons();

			ShopClothesTypeCatalog data = clothesShop.GetCatalog(selectionType);
			// Icons are built a frame later, after the icons destroyed above are really gone, so
			// the grid never lays out old and new together.
			StartCoroutine(CreateButtonIconsAfterDelay());

			IEnumerator CreateButtonIconsAfterDelay()
			{
				yield return null;
				CreateButtonIcons(data);
			}
		}

		// Every other tab gets its disabled sprite and only the chosen one is highlighted.
		int index = ((byte)selectionType) - 1;

		for (int i = 0; i < tabButtons.Length; i++)
		{
			Button tabButton = tabButtons[i];
			if (tabButton)
			{
				Image image = tabButton.GetComponent<Image>();
				if (image)
				{
					image.sprite = index == i ? tabButton.spriteState.highlightedSprite : tabButton.spriteState.disabledSprite;
				}
			}
		}

		SetFirstSelected();
	}

	/// <summary>
	/// Cycles forward and wraps to Hat once the value reaches enum count minus one, so the last
	/// enum member is never reached.
	/// </summary>
	public void NextSelection()
	{
		int selectionValue = (byte)selectionType;
		selectionValue++;

		if (selectionValue >= Enum.GetValues(typeof(ClothingSelectionType)).Length - 1)
		{
			selectionValue = (byte)ClothingSelectionType.Hat;
		}

		selectionType = (ClothingSelectionType)(byte)selectionValue;

		SetSelection(selectionType);
	}

	/// <summary>
	/// Cycles back, wrapping from Hat to enum count minus two, the highest value NextSelection
	/// reaches.
	/// </summary>
	public void PreviousSelection()
	{
		int selectionValue = (byte)selectionType;
		selectionValue--;

		if (selectionValue <= 0)
		{
			selectionValue = (Enum.GetValues(typeof(ClothingSelectionType)).Length - 2);
		}

		selectionType = (ClothingSelectionType)(byte)selectionValue;

		SetSelection(selectionType);
	}

	/// <summary>
	/// Both prefabs are needed; without either, no icons are made at all.
	/// </summary>
	private void CreateButtonIcons(ShopClothesTypeCatalog clothingPieces)
	{
		if (uiClothingIconPrefab == null || uiEmptyClothingIconPrefab == null)
		{
			return;
		}

		// first add the none icon which should always be the first button
		if (nonePiece)
		{
			UIClothingIcon uiClothingIcon = Instantiate(uiClothingIconPrefab, content, false);
			if (uiClothingIcon)
			{
				uiClothingIcon.Assign(nonePiece);
				// The none icon discards the current tab's try-on instead of trying on a piece.
				uiClothingIcon.onClothingButtonClicked += new Action<ClothingPiece>((ClothingPiece x) =>
				{
					if (clothesShop)
					{
						clothesShop.Discard(selectionType, GetPlayerController());
						UpdatePriceText(clothesShop.GetOverallPrice(playerController));
					}
				});

				clothingIconInstances.Add(uiClothingIcon.gameObject);
			}
		}

		// then add all clothes after
		if (clothingPieces != null)
		{
			for (int i = 0; i < clothingPieces.GetCatalogLength(); i++)
			{
				// Null catalog entries are skipped, so icon positions can differ from catalog
				// indexes.
				if (clothingPieces[i] == null)
				{
					continue;
				}

				ClothingPiece clothingPiece = clothingPieces[i].clothingPiece;

				UIClothingIcon uiClothingIcon = Instantiate(uiClothingIconPrefab, content, false);
				if (uiClothingIcon)
				{
					uiClothingIcon.Assign(clothingPiece);
					uiClothingIcon.onClothingButtonClicked += new Action<ClothingPiece>(OnClothingButtonClicked);

					clothingIconInstances.Add(uiClothingIcon.gameObject);
				}
			}
		}

		// Navigation is wired before the empty filler slots are added, so gamepad moves never land
		// on a blank slot.
		HandleControllerSupport(clothingIconInstances);

		// lastly, we should position all empty spaces at the very end, so that when we go from one category to the next
		// that the icons will still be in the same position - in other words, we don't want the items to move position 
		// between categories
		while (clothingIconInstances.Count < minIconSlots)
		{
			GameObject emptyClothingIcon = Instantiate(uiEmptyClothingIconPrefab, content, false);
			if (emptyClothingIcon)
			{
				clothingIconInstances.Add(emptyClothingIcon);
			}
		}
	}

	/// <summary>
	/// Builds explicit gamepad navigation for the icon grid from its column count, falling back to
	/// the apply and back buttons at the edges.
	/// </summary>
	private void HandleControllerSupport(List<GameObject> buttons)
	{
		// returns the button on a specific index, don't take into account empty buttons
		Button GetButtonAtIndex(int index)
		{
			if (index < 0 || index >= buttons.Count)
			{
				return null;
			}

			GameObject buttonObject = buttons[index];
			if (buttonObject)
			{
				return buttonObject.GetComponentInChildren<Button>();
			}
			else
			{
				return null;
			}
		}

		// get the max amount of columns the grid has to go by
		int maxColumnSize = gridLayout.GetColumRowCount().x;

		for (int i = 0; i < buttons.Count; i++)
		{
			GameObject buttonObject = buttons[i];
			if (buttonObject)
			{
				Button button = buttonObject.GetComponentInChildren<Button>();
				if (button)
				{
					Selectable leftButton = null;
					Selectable rightButton = null;
					Selectable upButton = null;
					Selectable downButton = null;

					int moduloIndex = i % maxColumnSize;
					if (moduloIndex == 0)
					{
						// if we're on the very left hand side of the grid

						// so, it makes sense for pressing left to get back to the settings / apply buttons
						leftButton = GetButtonAtIndex(i + maxColumnSize > buttons.Count ? buttons.Count : i + maxColumnSize);
						if (leftButton == null)
						{
							leftButton = applyButton;
						}

						// right should either be to the next button in the index
						// unless we're on the last button
						// then we just go back to settings / apply buttons
						rightButton = GetButtonAtIndex(i + 1);
						if (rightButton == null)
						{
							rightButton = backButton;
						}
					}
					else if (moduloIndex == maxColumnSize - 1)
					{
						// if we're on the very right hand side of the grid

						// pressing left is always to the previous button in the index
						leftButton = GetButtonAtIndex(i - 1);
						if (leftButton == null)
						{
							leftButton = applyButton;
						}

						// pressing right is always the settings / apply buttons
						// this makes it so that it's hard to get stuck scrolling through things horizontally
						rightButton = backButton;
					}
					else
					{
						// if we're in the middle somewhere

						// go to the previous button to the left
						leftButton = GetButtonAtIndex(i - 1);
						if (leftButton == null)
						{
							leftButton = applyButton;
						}

						// go to the next button to the right
						rightButton = GetButtonAtIndex(i + 1);
						if (rightButton == null)
						{
							rightButton = backButton;
						}
					}

					// if we're going up, and there's no more buttons left
					// then go to the settings / apply buttons
					upButton = GetButtonAtIndex(i - maxColumnSize);
					if (upButton == null)
					{
						upButton = backButton;
					}

					// if we're going down, we have to accomadate for everything
					// check to see if there's still a button ahead
					downButton = GetButtonAtIndex(i + maxColumnSize);
					if (downButton == null)
					{
						// if we're on the last row, but we're inside a column to the left
						for (int j = 1; j <= moduloIndex; j++)
						{
							// we height this to the left repeatedly as we iterate
							downButton = GetButtonAtIndex(i + maxColumnSize - j);
						}
					}

					if (downButton == null)
					{
						// if we still don't find a down button, just do the back button
						downButton = backButton;
					}

					Navigation newQuestNav = button.navigation;
					newQuestNav.mode = Navigation.Mode.Explicit;
					newQuestNav.selectOnLeft = leftButton;
					newQuestNav.selectOnRight = rightButton;
					newQuestNav.selectOnUp = upButton;
					newQuestNav.selectOnDown = downButton;
					button.navigation = newQuestNav;
				}
			}
		}

		if (applyButton)
		{
			Navigation applyNav = applyButton.navigation;
			applyNav.mode = Navigation.Mode.Explicit;
			applyNav.selectOnLeft = backButton;
			applyNav.selectOnRight = GetButtonAtIndex(0);
			if (applyNav.selectOnRight == null)
			{
				applyNav.selectOnRight = backButton;
			}
			// Up from apply or back wraps to the last icon and down to the first.
			applyNav.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
			applyNav.selectOnDown = GetButtonAtIndex(0);
			applyButton.navigation = applyNav;
		}

		if (backButton)
		{
			Navigation backNav = backButton.navigation;
			backNav.mode = Navigation.Mode.Explicit;
			backNav.selectOnRight = applyButton;
			backNav.selectOnLeft = GetButtonAtIndex(0);
			if (backNav.selectOnLeft == null)
			{
				// With no icons, left from back falls back to itself.
				backNav.selectOnLeft = backButton;
			}
			backNav.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
			backNav.selectOnDown = GetButtonAtIndex(0);
			backButton.navigation = backNav;
		}
	}

	private void OnClothingButtonClicked(ClothingPiece clothingPiece)
	{
		if (clothesShop)
		{
			clothesShop.TryOn(playerController, clothingPiece);
			UpdatePriceText(clothesShop.GetOverallPrice(playerController));
		}
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, which is why icon creation waits a frame.
	/// </summary>
	private void DestroyAllIcons()
	{
		for (int i = 0; i < clothingIconInstances.Count; i++)
		{
			GameObject iconObject = clothingIconInstances[i];
			if (iconObject)
			{
				Destroy(iconObject);
			}
		}

		clothingIconInstances.Clear();
	}
}
