/*
 * Runs a clothes shop's try-on sessions, one per local player, keyed by player controller. A
 * changing room calls StartShopping when a local player becomes its driver. That builds a preview
 * camera rendering into a portrait texture, starts a coroutine that orbits the camera around the
 * seat, and opens the clothes canvas. TryOn records the chosen catalog entry per slot and dresses
 * the character, and Discard reverts a slot or the whole outfit to the saved clothes. Buy charges
 * GetOverallPrice, which counts only chosen items not yet unlocked, then ApplyAndAddToWardrobe
 * unlocks and commits the worn clothes and ends the session through StopShopping.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class ClothesShop : StaticObject
{
    /// <summary>
    /// Source of the hat, top, bottom and outfit lists; TryOn, GetCatalog and the HasXForSale
    /// checks give up or report nothing without it.
    /// </summary>
    [SerializeField]
    private ShopClothesCatalog catalog;

    /// <summary>
    /// One try-on session per player. StartShopping adds with Dictionary.Add, which throws on a
    /// duplicate key, so StopShopping must remove a controller before that controller can start
    /// again.
    /// </summary>
    private Dictionary<PlayerController, CharacterClothingTryOn> controllerTryingOn = new Dictionary<PlayerController, CharacterClothingTryOn>();

    /// <summary>
    /// Preview texture size: 720 by 1280 pixels, a portrait frame, with a 24-bit depth buffer.
    /// </summary>
    private const int RenderTexture_Width = 720;
    private const int RenderTexture_Height = 1280;
    private const int RenderTexture_Depth = 24;

    /// <summary>
    /// Releases the render texture of every session still open when the shop is destroyed, since
    /// those never reached StopShopping.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (controllerTryingOn.Count > 0)
        {
            foreach (KeyValuePair<PlayerController, CharacterClothingTryOn> keyValuePairs in controllerTryingOn)
            {
                if (keyValuePairs.Value.playerRenderTexture)
                {
                    keyValuePairs.Value.playerRenderTexture.Release();
                }
            }
        }
    }

    /// <summary>
    /// Only local players get a session; remote ones are ignored here and in StopShopping.
    /// </summary>
    public void StartShopping(PlayerController playerController, ClothesShopChangingRoom changingRoom)
    {
        if (playerController == null || playerController.IsLocal() == false)
        {
            return;
        }

        CharacterClothingTryOn tryOn = new CharacterClothingTryOn();
        tryOn.changingRoom = changingRoom;
        // The coroutine runs on this shop even if no camera gets made below; it then only eases
        // the rotation value each frame.
        tryOn.cameraRotationCoroutine = StartCoroutine(RotateCoroutine(tryOn));

        CameraFocus cameraFocus = changingRoom.GetCameraFocus();
        if (cameraFocus)
        {
            cameraFocus.SetUsingCharacterCutoff(false);

            // Make a new render texture
            tryOn.playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);

            // Create camera
            GameObject cameraGameObject = new GameObject("CameraObject");
            // The camera starts at the focus point; RotateCoroutine moves it to the orbit position
            // from the next frame on.
            cameraGameObject.transform.parent = cameraFocus.transform;
            cameraGameObject.transform.localPosition = Vector3.zero;
            cameraGameObject.transform.localRotation = Quaternion.identity;
            WobblyOnlyShowCharacterCamera cameraComponent = cameraGameObject.AddComponent<WobblyOnlyShowCharacterCamera>();
            tryOn.camera = cameraComponent;

            // Set camera properties
            Camera camera = cameraComponent.GetCamera();
            if (camera)
            {
                // Rendering into the texture instead of the screen lets the shop canvas fetch the
                // image through GetPlayerRenderTexture.
                camera.targetTexture = tryOn.playerRenderTexture;
                camera.clearFlags = CameraClearFlags.SolidColor;
            }

            // Set player as profile shot
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                cameraComponent.Assign(playerCharacter.GetPlayerCharacterCustomize());
            }
        }

        // The session is stored even without a camera focus, so TryOn, pricing and rotation still
        // work, with a null texture.
        controllerTryingOn.Add(playerController, tryOn);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayShopCanvas shopCanvas = gameplayCanvas.GetShopCanvas();
                if (shopCanvas)
                {
                    shopCanvas.ShowClothesCanvas(this);
                }
            }
        }
    }

    /// <summary>
    /// A changing room that is already handling this player's exit passes itself as changingRoom.
    /// Left null, the shop looks up the room the player drives and asks it to let them out.
    /// </summary>
    public void StopShopping(PlayerController playerController, ClothesShopChangingRoom changingRoom = null)
    {
        if (playerController == null || playerController.IsLocal() == false)
        {
            return;
        }

        // Camera object, texture and coroutine are torn down before the entry is removed. Remove
        // on a missing key just returns false, so a player with no session still gets the canvas
        // hidden and the room exit.
        CharacterClothingTryOn tryOn;
        if (controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            if (tryOn.camera)
            {
                Destroy(tryOn.camera.gameObject);
            }
            if (tryOn.playerRenderTexture)
            {
                tryOn.playerRenderTexture.Release();
            }
            if (tryOn.cameraRotationCoroutine != null)
            {
                StopCoroutine(tryOn.cameraRotationCoroutine);
            }
        }
        controllerTryingOn.Remove(playerController);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if(playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayShopCanvas shopCanvas = gameplayCanvas.GetShopCanvas();
                if (shopCanvas)
                {
                    shopCanvas.HideClothesCanvas(this);
                }
            }
        }

        if (changingRoom == null)
        {
            ClothesShopChangingRoom[] changingRooms = GetComponentsInChildren<ClothesShopChangingRoom>();
            // Finds the child changing room whose driver is this player; Array.Find returns null
            // when none matches, and then no exit is requested.
            ClothesShopChangingRoom foundChangingRoom = System.Array.Find(changingRooms, x => x.GetDriverController() == playerController);
            if (foundChangingRoom)
            {
                foundChangingRoom.RequestExit(playerController);
            }
        }
    }

    /// <summary>
    /// Null when the player has no session, or when the shop had no camera focus at the start of
    /// the session.
    /// </summary>
    public Texture GetPlayerRenderTexture(PlayerController playerController)
    {
        CharacterClothingTryOn tryOn;
        if(controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            return tryOn.playerRenderTexture;
        }
        return null;
    }

    /// <summary>
    /// Charges the combined price of the chosen, not yet unlocked items and commits the outfit, or
    /// shows a prompt when money runs short.
    /// </summary>
    public void Buy(PlayerController playerController)
    {
        if(!playerController)
        {
            return;
        }

        PlayerControllerEmployment controllerEmployment = playerController.GetPlayerControllerEmployment();
        if(controllerEmployment)
        {
            int currentMoney = controllerEmployment.GetLocalMoney();
            // The price is taken before ApplyAndAddToWardrobe unlocks the pieces. Computed
            // afterwards, every piece would count as unlocked and cost 0.
            int price = GetOverallPrice(playerController);
            // Example: money 30 and price 45 gives -15, so the prompt shows; money 30 and price 30
            // gives 0 and the purchase goes through. A price of 0 passes even with negative money.
            if ((currentMoney - price >= 0) || price == 0)
            {
                controllerEmployment.UpdateMoney(-price);
                ApplyAndAddToWardrobe(playerController);
            }
            else
            {
                PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", 
                    new PromptButtonAction("Ok", null));
            }
        }
    }

    /// <summary>
    /// Unlocks whatever is in the four slots now, including pieces the player already had, and
    /// hands the clothes data to the controller. It then ends the session without a room, so
    /// StopShopping asks the room to let the player out.
    /// </summary>
    public void ApplyAndAddToWardrobe(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                    if(playerControllerUnlocker)
                    {
                        // Add to wardrobe
                        playerControllerUnlocker.UnlockClothing(characterCustomize.GetClothingHat());
                        playerControllerUnlocker.UnlockClothing(characterCustomize.GetClothingTop());
                        playerControllerUnlocker.UnlockClothing(characterCustomize.GetClothingBottom());
                        playerControllerUnlocker.UnlockClothing(characterCustomize.GetClothingOutfit());
                    }

                    playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
                }
            }

            StopShopping(playerController);
        }
    }

    /// <summary>
    /// Reverts one slot to the saved clothes and clears its chosen index to -1, so GetOverallPrice
    /// stops charging for it. It needs an open session; otherwise nothing changes.
    /// </summary>
    public void Discard(ClothingSelectionType selectionType, PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            CharacterClothingTryOn tryOn;
            if (playerCharacter && controllerTryingOn.TryGetValue(playerController, out tryOn))
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
                    if (persistentData != null)
                    {
                        // Reset this clothing piece back to original
                        switch (selectionType)
                        {
                            case ClothingSelectionType.Hat:
                                tryOn.hatIndex = -1;
                                characterCustomize.SetClothesData(selectionType, persistentData.CurrentClothes.ClothingHat);
                                break;
                            case ClothingSelectionType.Top:
                                tryOn.topIndex = -1;
                                characterCustomize.SetClothesData(selectionType, persistentData.CurrentClothes.ClothingTop);
                                break;
                            case ClothingSelectionType.Bottom:
                                tryOn.bottomIndex = -1;
                                characterCustomize.SetClothesData(selectionType, persistentData.CurrentClothes.ClothingBottom);
                                break;
                            case ClothingSelectionType.Outfit:
                                tryOn.outfitIndex = -1;
                                characterCustomize.SetClothesData(selectionType, persistentData.CurrentClothes.ClothingOutfit);
                                break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reverts the whole outfit to the saved clothes and ends the session. Indices are not reset
    /// here, but StopShopping removes the session and they go with it.
    /// </summary>
    public void Discard(PlayerController playerController, ClothesShopChangingRoom changingRoom = null)
    {
        if (!playerController)
        {
            return;
        }
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
                    if (persistentData != null)
                    {
                        // Reset entire outfit back to original
                        characterCustomize.SetClothesData(persistentData.CurrentClothes);
                    }
                }
            }
        }

        // Passing the room on keeps StopShopping from asking that room to let the player out
        // again.
        StopShopping(playerController, changingRoom);
    }

    /// <summary>
    /// Previews a piece on the character and remembers its catalog index for pricing. Pieces not
    /// found in the matching type catalog are neither shown nor priced.
    /// </summary>
    public void TryOn(PlayerController playerController, ClothingPiece clothingPiece)
    {
        if (!playerController || !clothingPiece)
        {
            return;
        }

        if(!catalog)
        {
            return;
        }

        CharacterClothingTryOn tryOn;
        if (controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    ShopClothesTypeCatalog typeCatalog = GetCatalog(clothingPiece.GetClothingSelectionType());
                    if(playerController.GetPlayerPersistentData() == null)
                    {
                        return;
                    }
                    if (typeCatalog == null)
                    {
                        return;
                    }

                    int catalogIndex;
                    // IsInCatalog yields the index that GetOverallPrice later uses to read back
                    // the item and its price.
                    if (typeCatalog.IsInCatalog(clothingPiece, out catalogIndex))
                    {
                        switch (clothingPiece.GetClothingSelectionType())
                        {
                            case ClothingSelectionType.Hat:
                                tryOn.hatIndex = catalogIndex;
                                break;
                            case ClothingSelectionType.Top:
                                tryOn.topIndex = catalogIndex;
                                break;
                            case ClothingSelectionType.Bottom:
                                tryOn.bottomIndex = catalogIndex;
                                break;
                            case ClothingSelectionType.Outfit:
                                tryOn.outfitIndex = catalogIndex;
                                break;
                        }

                        characterCustomize.SetClothingPiece(clothingPiece.GetClothingSelectionType(), clothingPiece);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each frame, places the camera on a circle around the driver seat and aims it at the driver's
    /// head, then eases rotationValue toward targetRotationValue.
    /// </summary>
    private IEnumerator RotateCoroutine(CharacterClothingTryOn tryOn)
    {
        while(true)
        {
            // Yielding first matters because StartShopping assigns tryOn.camera only after
            // starting the coroutine; a first step run at once would find no camera.
            yield return null;

            WobblyOnlyShowCharacterCamera cameraComponent = tryOn.camera;
            if (cameraComponent)
            {
                PlayerSeat driverSeat = tryOn.changingRoom.GetDriversSeat();
                if (driverSeat)
                {
                    // The changing room's seat-to-focus offset is turned rotationValue degrees
                    // about world up. Example: offset (0, 1, 2) with rotationValue 90 gives (2, 1,
                    // 0), a quarter turn around the seat.
                    cameraComponent.transform.position = driverSeat.transform.position + Quaternion.AngleAxis(tryOn.rotationValue, Vector3.up) * tryOn.changingRoom.GetCameraOffset();

                    PlayerController playerController = tryOn.changingRoom.GetDriverController();
                    if (playerController)
                    {
                        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                        if (playerCharacter)
                        {
                            PlayerBody playerBody = playerCharacter.GetPlayerBody();
                            if (playerBody)
                            {
                                cameraComponent.transform.LookAt(playerBody.GetHead().transform);
                            }
                        }
                    }
                }
            }
            // LerpAngle takes the shorter way around, so going from 350 to 10 turns 20 degrees
            // through 0. With factor deltaTime * 5 at 60 frames per second, about 8% of the
            // remaining gap closes each frame. The new value is first used for the next frame's
            // position.
            tryOn.rotationValue = Mathf.LerpAngle(tryOn.rotationValue, tryOn.targetRotationValue, Time.deltaTime * 5);
        }
    }

    /// <summary>
    /// Returns null when no catalog is set or when the type is none of the four handled.
    /// </summary>
    public ShopClothesTypeCatalog GetCatalog(ClothingSelectionType selectionType)
    {
        if(catalog)
        {
            switch(selectionType)
            {
                case ClothingSelectionType.Hat:
                    return catalog.GetHatCatalog();
                case ClothingSelectionType.Top:
                    return catalog.GetTopCatalog();
                case ClothingSelectionType.Bottom:
                    return catalog.GetBottomCatalog();
                case ClothingSelectionType.Outfit:
                return catalog.GetOutfitCatalog();
            }
        }
        return null;
    }

    /// <summary>
    /// Sums the chosen item prices per slot; an index of -1 means nothing is chosen there. Example:
    /// hat index 2 priced 15 plus top index 0 already unlocked gives 15 + 0 = 15. Returns 0 without
    /// a session or an unlocker.
    /// </summary>
    public int GetOverallPrice(PlayerController playerController)
    {
        if (!playerController)
        {
            return 0;
        }

        int price = 0;

        PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
        CharacterClothingTryOn tryOn;
        if (unlocker && controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            if (tryOn.hatIndex >= 0)
            {
                price += GetItemPrice(unlocker, catalog.GetHatCatalog()[tryOn.hatIndex]);
            }
            if (tryOn.topIndex >= 0)
            {
                price += GetItemPrice(unlocker, catalog.GetTopCatalog()[tryOn.topIndex]);
            }
            if (tryOn.bottomIndex >= 0)
            {
                price += GetItemPrice(unlocker, catalog.GetBottomCatalog()[tryOn.bottomIndex]);
            }
            if (tryOn.outfitIndex >= 0)
            {
                price += GetItemPrice(unlocker, catalog.GetOutfitCatalog()[tryOn.outfitIndex]);
            }
        }

        return price;
    }

    /// <summary>
    /// Items the player has already unlocked cost nothing, so trying on owned pieces adds nothing
    /// to the bill.
    /// </summary>
    private int GetItemPrice(PlayerControllerUnlocker unlocker, ShopClothingItem item)
    {
        if (!unlocker || item == null)
        {
            return 0;
        }

        if (unlocker.IsClothingUnlocked(item.clothingPiece))
        {
            return 0;
        }

        return item.itemPrice;
    }

    /// <summary>
    /// Ignored when the player has no session; otherwise the coroutine eases the camera toward this
    /// angle.
    /// </summary>
    public void SetTargetRotationValue(PlayerController playerController, float targetRotationValue)
    {
        CharacterClothingTryOn tryOn;
        if (controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            tryOn.targetRotationValue = targetRotationValue;
        }
    }

    /// <summary>
    /// Returns 0 when the player has no session.
    /// </summary>
    public float GetTargetRotationValue(PlayerController playerController)
    {
        CharacterClothingTryOn tryOn;
        if (controllerTryingOn.TryGetValue(playerController, out tryOn))
        {
            return tryOn.targetRotationValue;
        }
        return 0f;
    }

    /// <summary>
    /// Each of these checks reports false when no catalog is assigned.
    /// </summary>
    public bool HasHatsForSale()
    {
        return catalog != null && catalog.HasHats();
    }

    public bool HasTopsForSale()
    {
        return catalog != null && catalog.HasTops();
    }

    public bool HasBottomsForSale()
    {
        return catalog != null && catalog.HasBottoms();
    }

    public bool HasOutfitsForSale()
    {
        return catalog != null && catalog.HasOutfits();
    }
}
