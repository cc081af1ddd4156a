/*
 * Builds shops, booths, pets and banks from bare GameObjects and drives them the way a player
 * would, then checks money, unlocks, what the character wears and what the save data holds. The
 * helpers build each piece in the order its components need: an object stays inactive while its
 * fields are assigned and is activated only afterwards, so each component starts on a complete
 * setup. Prefabs are registered as resources and, for clothes and pets, with their managers.
 * Player hosts a player with the start's prefabs and a spawned character; the tests find, click
 * and read that player's canvases. The last group writes slot data through the save manager's own
 * files and reads it back.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Shops, money and unlocks: the clothes, dye, prop and pet shops, the wardrobe, pets and their beds, the bank, and
/// the player's save data as the save manager writes and reads it; the clothes a character wears.
/// </summary>
public class ShopTests : GameTest
{
    /// <summary>
    /// Fixed GUIDs for one hat and one top, shared by the tests. The save round trip parses the
    /// hat's with new Guid, so it has to stay a valid GUID string.
    /// </summary>
    const string HatGuid = "0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d01", TopGuid = "0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d02";

    // Prefabs are built under this inactive holder (as the start does) and registered, which takes them out of it.
    static GameObject Prefab(string name)
    {
        GameObject holder = new GameObject("Prefab holder");
        // The holder is inactive, so the returned object is inactive in the hierarchy, and no
        // component added to it starts while it sits there.
        holder.SetActive(false);
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        return go;
    }

    // A clothing prefab registered with the clothing manager, as the content manager registers the clothes list.
    static T Piece<T>(string guid) where T : ClothingPiece
    {
        GameObject go = Prefab(typeof(T).Name);
        // The GUID is set before T is added, so the piece finds its GUID component already filled
        // in.
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        T piece = go.AddComponent<T>();
        // The resource key is the type name plus the GUID, so pieces of one type with different
        // GUIDs do not collide.
        Engine.AddResource(typeof(T).Name + guid, go);
        UnitySingleton<ClothingManager>.Instance.Register(new ClothingPiece[] { piece });
        return piece;
    }

    /// <summary>The host's player with the start's prefabs (its UI, its character spawned).</summary>
    static PlayerController Player(int money, Action content = null)
    {
        Prefabs.Register();
        // content runs after the start's prefabs are registered and before the player is hosted,
        // so anything it changes is in place when the player is made.
        content?.Invoke();
        PlayerController player = HostPlayer(money);
        // The character is spawned, so Customize and the shops' previews have a body to act on.
        player.ServerSpawnPlayerCharacter(CharacterPrefab());
        // The content manager's loads take a frame each.
        Engine.Step(30);
        return player;
    }

    static string PromptTitle(PlayerController player)
    {
        // Passing true finds the prompt even while it is hidden; its title is the first Text under
        // it, and null means no prompt is showing.
        UIPlayerBasedPromptBasicPrompt prompt = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedPromptBasicPrompt>(true);
        return prompt.IsShowing() ? prompt.GetComponentInChildren<UnityEngine.UI.Text>(true).text : null;
    }

    // One seat under the interaction, as the booth's prefab holds it.
    static void Seat(ActionEnterExitInteract interact)
    {
        GameObject seat = new GameObject("Seat");
        seat.transform.SetParent(interact.transform, false);
        // One PlayerSeat, parented under the interaction, so one player can sit in it.
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", new[] { seat.AddComponent<PlayerSeat>() });
        Set(interact, "seatAllocation", seats);
    }

    static int Money(PlayerController player) => player.GetPlayerControllerEmployment().GetLocalMoney();

    // A clothes shop selling a hat (and a top), with a changing room under it.
    static ClothesShop ClothesShop(out ClothesShopChangingRoom room, ClothingHat hat, int hatPrice, ClothingTop top = null, int topPrice = 0)
    {
        ShopClothesHatCatalog hats = ScriptableObject.CreateInstance<ShopClothesHatCatalog>();
        // The tops catalog always gets one item; when no top is passed, that item's piece is null.
        Set(hats, "clothingPieces", new[] { new ShopClothingItem { clothingPiece = hat, itemPrice = hatPrice } });
        ShopClothesTopCatalog tops = ScriptableObject.CreateInstance<ShopClothesTopCatalog>();
        Set(tops, "clothingPieces", new[] { new ShopClothingItem { clothingPiece = top, itemPrice = topPrice } });
        ShopClothesCatalog catalog = ScriptableObject.CreateInstance<ShopClothesCatalog>();
        Set(catalog, "hatCatalog", hats);
        Set(catalog, "topCatalog", tops);
        GameObject go = new GameObject("ClothesShop");
        // The shop stays inactive until its catalog and the changing room with its seat are in
        // place.
        go.SetActive(false);
        ClothesShop shop = go.AddComponent<ClothesShop>();
        Set(shop, "catalog", catalog);
        GameObject roomObject = new GameObject("ChangingRoom");
        roomObject.transform.SetParent(go.transform, false);
        room = roomObject.AddComponent<ClothesShopChangingRoom>();
        Seat(room);
        go.SetActive(true);
        // One frame so the shop has started before the test uses it.
        Engine.Step(1);
        return shop;
    }

    static CharacterCustomize Customize(PlayerController player) => player.GetPlayerCharacter().GetPlayerCharacterCustomize();

    // The player's canvas of this type (from the start's UI), asserted showing.
    static T Shown<T>(PlayerController player) where T : UIElement
    {
        T canvas = player.GetPlayerBasedUI().GetComponentInChildren<T>(true);
        // Fails at once when the canvas is hidden, so later reads never run on a closed canvas.
        Assert.True(canvas.IsShowing());
        return canvas;
    }

    /// <summary>
    /// Only active TextMeshProUGUI children are searched. When no name matches, Find returns null
    /// and reading text throws.
    /// </summary>
    static string TextOf(Component root, string name) => Array.Find(root.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), x => x.name == name).text;

    // Clicks the tab's icon at index (0 is the none icon), made a frame after the tab opens, as the pointer does.
    static void ClickIcon(UIPlayerBasedShopClothesCanvas canvas, int index)
    {
        // The two-frame wait comes first, so a click just after a tab switch lands on the new
        // tab's icons.
        Engine.Step(2);
        GameObject icon = canvas.GetComponentsInChildren<UIClothingIcon>()[index].gameObject;
        UnityEngine.EventSystems.ExecuteEvents.Execute(icon, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
            UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
    }

    [Fact]
    public void ClothesShopCanvasShowsEachTabsPiecesAndSellsTheTriedOnOnesWhichThePlayerKeepsWearing()
    {
        PlayerController player = Player(100);
        ClothingHat hat = Piece<ClothingHat>(HatGuid);
        ClothingTop top = Piece<ClothingTop>(TopGuid);
        ClothesShop(out ClothesShopChangingRoom room, hat, 30, top, 20);
        room.RequestEnter(player);
        // One frame after entering for the canvas to open.
        Engine.Step(1);
        UIPlayerBasedShopClothesCanvas canvas = Shown<UIPlayerBasedShopClothesCanvas>(player);

        // The hat tab shows the none icon plus the hat: two icons.
        ClickIcon(canvas, 1);
        Assert.Equal(2, canvas.GetComponentsInChildren<UIClothingIcon>().Length);
        PressButton("Tops", canvas);
        ClickIcon(canvas, 1);
        // The price is the whole basket, the hat's 30 plus the top's 20, and not just the selected
        // top.
        Assert.Equal("$50", TextOf(canvas, "Price"));
        PressButton("Apply", canvas);

        // 100 − 50 = 50.
        Assert.Equal(50, Money(player));
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(top));
        Assert.Equal(top.GetGuid(), player.GetPlayerPersistentData().CurrentClothes.ClothingTop.clothingPrefabGUID);
        // Buying leaves the room: there is no driver and the canvas is closed.
        Assert.Null(room.GetDriverController());
        Assert.False(canvas.IsShowing());
        // The character keeps wearing the tried-on hat, matched by its GUID.
        Assert.Equal(hat.GetGuid(), Customize(player).GetClothingHat().GetGuid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ClothesShopGridsDownPressMovesOneRowOfIcons()
    {
        PlayerController player = Player(100);
        ShopClothingItem[] items = new ShopClothingItem[5];
        for (int i = 0; i < items.Length; i++)
            items[i] = new ShopClothingItem { clothingPiece = Piece<ClothingHat>(HatGuid.Remove(HatGuid.Length - 1) + (i + 5)), itemPrice = 10 };
        ClothesShop shop = ClothesShop(out ClothesShopChangingRoom room, (ClothingHat)items[0].clothingPiece, 10);
        // The shop's hat list is replaced with the five items after the shop is built. The hat
        // passed to ClothesShop is the first of them.
        Set(Get<ShopClothesHatCatalog>(Get<ShopClothesCatalog>(shop, "catalog"), "hatCatalog"), "clothingPieces", items);
        room.RequestEnter(player);
        // Three frames for the canvas and its icons to appear.
        Engine.Step(3);
        UIClothingIcon[] icons = Shown<UIPlayerBasedShopClothesCanvas>(player).GetComponentsInChildren<UIClothingIcon>();

        // The none icon and five hats, four to a row: down from the first hat lands on the fifth.
        UnityEngine.EventSystems.ExecuteEvents.Execute(icons[1].gameObject, new UnityEngine.EventSystems.AxisEventData(UnityEngine.EventSystems.EventSystem.current)
            { moveDir = UnityEngine.EventSystems.MoveDirection.Down }, UnityEngine.EventSystems.ExecuteEvents.moveHandler);
        Assert.Same(icons[5].gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void ClothesShopChargesNothingForAHatThePlayerAlreadyOwns()
    {
        PlayerController player = Player(0);
        ClothingHat hat = Piece<ClothingHat>(HatGuid);
        // The hat is owned before the shop opens.
        player.GetPlayerControllerUnlocker().UnlockClothing(hat);
        ClothesShop shop = ClothesShop(out ClothesShopChangingRoom room, hat, 30);
        room.RequestEnter(player);
        Engine.Step(1);

        shop.TryOn(player, hat);
        // An owned piece costs nothing, so buying with 0 money goes through.
        Assert.Equal(0, shop.GetOverallPrice(player));
        shop.Buy(player);
        Engine.Step(1);

        Assert.Equal(hat.GetGuid(), player.GetPlayerPersistentData().CurrentClothes.ClothingHat.clothingPrefabGUID);
        // Buying an owned hat adds no second wardrobe entry.
        Assert.Single(player.GetPlayerPersistentData().WardrobeData.WardrobeHats);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ClothesShopSellsNothingDearerThanTheMoneyAndLeavingTheRoomTakesTheTriedOnHatOff()
    {
        // 29 is one short of the hat's 30.
        PlayerController player = Player(29);
        ClothingHat hat = Piece<ClothingHat>(HatGuid);
        ClothesShop(out ClothesShopChangingRoom room, hat, 30);
        room.RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedShopClothesCanvas canvas = Shown<UIPlayerBasedShopClothesCanvas>(player);

        ClickIcon(canvas, 1);
        PressButton("Apply", canvas);
        // The money stays at 29, a prompt explains why, and the player is still seated in the
        // room.
        Assert.Equal(29, Money(player));
        Assert.Equal("Not enough money", PromptTitle(player));
        Assert.False(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        Assert.Equal(player, room.GetDriverController());

        room.RequestExit(player);
        Engine.Step(1);
        // Leaving without buying takes the preview off: the hat compares false, as an absent or
        // destroyed component does in Unity.
        Assert.False(Customize(player).GetClothingHat());
        Assert.Empty(exceptions);
    }

    // A booth the player sits in: the interaction with its seat and camera focus, then the booth's own component.
    static T Booth<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        // Inactive while the interaction, its seat and its camera focus are set up; T is added
        // last, so when it starts it finds the interaction on the same object.
        go.SetActive(false);
        ActionEnterExitInteract interact = go.AddComponent<ActionEnterExitInteract>();
        Seat(interact);
        GameObject focus = new GameObject("CameraFocus");
        focus.transform.SetParent(go.transform, false);
        focus.transform.localPosition = new Vector3(0f, 1f, 2f);
        // The focus sits 1 m up and 2 m ahead in the booth's local space.
        Set(interact, "cameraFocus", focus.AddComponent<CameraFocusFree>());
        T booth = go.AddComponent<T>();
        go.SetActive(true);
        Engine.Step(1);
        return booth;
    }

    // The player wears (and owns) this piece, as saved.
    static void Wear(PlayerController player, ClothingPiece piece)
    {
        player.GetPlayerControllerUnlocker().UnlockClothing(piece);
        // Putting the piece on the character does not change the save data; ClientUpdateClothes
        // passes the character's clothes on, and the saved clothes then show them.
        Customize(player).SetClothingPiece(piece.GetClothingSelectionType(), piece);
        player.ClientUpdateClothes(Customize(player).GetClothesData());
    }

    // The player, wearing the hat, takes the dye shop's booth, where its canvas opens on the hat: the saturation
    // slider turns the white hat red, and buy pays.
    static DyeShop DyeWornHatRed(PlayerController player)
    {
        Wear(player, Piece<ClothingHat>(HatGuid));
        DyeShop dye = Booth<DyeShop>("DyeShop");
        dye.GetActionEnterExitInteract().RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedShopDyeClothes canvas = Shown<UIPlayerBasedShopDyeClothes>(player);
        // The $20 cost is shown before anything is changed.
        Assert.Equal("$20", TextOf(canvas, "Cost"));

        // The slider's value is set directly, and the canvas follows the change.
        Array.Find(canvas.GetComponentsInChildren<UnityEngine.UI.Slider>(), x => x.name == "saturationSlider").value = 1f;
        // With 50 the purchase goes through and with 19 it does not; the two callers check each
        // outcome.
        PressButton("Buy", canvas);
        return dye;
    }

    [Fact]
    public void DyeShopRecoloursTheWornHatForItsCostAndTheWardrobeKeepsTheColour()
    {
        PlayerController player = Player(50);
        DyeShop dye = DyeWornHatRed(player);

        // 50 − 20 = 30.
        Assert.Equal(30, Money(player));
        Assert.Equal(Color.red, (Color)player.GetPlayerPersistentData().CurrentClothes.ClothingHat.clothingPrimaryColor);
        // The wardrobe's hat entry takes the same colour, so the dye is kept when the hat is
        // picked again.
        Assert.Equal(Color.red, (Color)player.GetPlayerPersistentData().WardrobeData.WardrobeHats[0].clothingPrimaryColor);
        Assert.Equal(Color.red, Customize(player).GetClothingHat().GetPrimaryColor());
        // Buying leaves the booth.
        Assert.Null(dye.GetActionEnterExitInteract().GetDriverController());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DyeShopWithTooLittleMoneyChargesNothingAndLeavingUndoesThePreview()
    {
        PlayerController player = Player(19);
        DyeShop dye = DyeWornHatRed(player);
        // 19 is one short of $20: nothing is charged and the player stays in the booth.
        Assert.Equal(19, Money(player));
        Assert.Equal(player, dye.GetActionEnterExitInteract().GetDriverController());

        // Cancel undoes the preview both on the character and in the saved clothes.
        PressButton("Cancel", Shown<UIPlayerBasedShopDyeClothes>(player));
        Assert.Equal(Color.white, Customize(player).GetClothingHat().GetPrimaryColor());
        Assert.Equal(Color.white, (Color)player.GetPlayerPersistentData().CurrentClothes.ClothingHat.clothingPrimaryColor);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WardrobeOffersOnlyUnlockedClothesAndDressesThePlayerInTheOneApplied()
    {
        PlayerController player = Player(0);
        ClothingHat hat = Piece<ClothingHat>(HatGuid);
        // The top is registered but never unlocked, so its tab stays empty.
        Piece<ClothingTop>(TopGuid);
        player.GetPlayerControllerUnlocker().UnlockClothing(hat);
        Wardrobe wardrobe = Booth<Wardrobe>("Wardrobe");

        wardrobe.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        // Two frames for the wardrobe canvas to open.
        Engine.Step(2);
        UIPlayerBasedGameplayWardrobeCanvas canvas = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayWardrobeCanvas>();
        PressButton("Tops", canvas);
        Assert.Empty(canvas.GetComponentsInChildren<UIClothingIcon>());
        PressButton("Hats", canvas);
        // The only hat icon is pressed by its own name, and the character puts the hat on at once
        // as a preview.
        PressButton(Assert.Single(canvas.GetComponentsInChildren<UIClothingIcon>()).name, canvas);
        Assert.Equal(hat.GetGuid(), Customize(player).GetClothingHat().GetGuid());
        PressButton("Apply", canvas);

        // Apply saves the hat as the current one and leaves the wardrobe.
        Assert.Equal(hat.GetGuid(), player.GetPlayerPersistentData().CurrentClothes.ClothingHat.clothingPrefabGUID);
        Assert.Null(wardrobe.GetDriverController());
        Assert.False(canvas.IsShowing());
        Assert.Empty(exceptions);
    }

    private static T Clothing<T>(string name) where T : ClothingPiece
    {
        GameObject go = new GameObject(name);
        T piece = go.AddComponent<T>();
        // GUIDComponent is never added here, so adding T brings one along; its GUID comes from
        // GenerateNewGUID.
        go.GetComponent<GUIDComponent>().GenerateNewGUID();
        // An empty array of external renderers for the piece.
        Set(piece, "externalRenderers", new Renderer[0]);
        // Unlike Piece, the object stays active, and it is registered under its own name.
        Engine.AddResource(name, go);
        return piece;
    }

    private static ClothingScriptableObject ClothesData(ClothingHat[] hats, ClothingOutfit[] outfits)
    {
        ClothingScriptableObject clothesData = ScriptableObject.CreateInstance<ClothingScriptableObject>();
        Set(clothesData, "clothingHats", hats);
        Set(clothesData, "clothingOutfits", outfits);
        // Registering the data lets pieces be found by their GUID, which the next test relies on.
        clothesData.Register();
        return clothesData;
    }

    /// <summary>An NPC as its prefab holds it: a skinned body whose root bone carries the LOD group.</summary>
    private static CharacterCustomize Character()
    {
        // The network is set offline for a character that is not part of a session.
        HawkNetworkManager.DefaultInstance.Offline();
        GameObject npc = new GameObject("NPC");
        npc.SetActive(false);
        SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(npc.transform);
        // A material with a null shader gives the body one without loading any asset.
        body.sharedMaterial = new Material((Shader)null);
        body.rootBone = new GameObject("Root").transform;
        body.rootBone.SetParent(npc.transform);
        // The root bone's LOD group lists the body as its only renderer.
        body.rootBone.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD { renderers = new Renderer[] { body } } });
        npc.AddComponent<PlayerNPCController>();
        CharacterCustomize customize = npc.AddComponent<CharacterCustomize>();
        Set(customize, "skinnedMesh", body);
        npc.SetActive(true);
        // One frame for the customize component to start.
        Engine.Step(1);
        return customize;
    }

    [Fact]
    public void SavedClothesAreFoundByGuidAndAWornOutfitDecidesWhatTheCharacterIsWearing()
    {
        ClothingHat cap = Clothing<ClothingHat>("Cap");
        ClothingOutfit suit = Clothing<ClothingOutfit>("Suit");
        // The hats data holds Cap and Crown; the costumes data holds only the suit.
        ClothingScriptableObject hats = ClothesData(new[] { cap, Clothing<ClothingHat>("Crown") }, new ClothingOutfit[0]);
        ClothingScriptableObject costumes = ClothesData(new ClothingHat[0], new[] { suit });
        CharacterCustomize customize = Character();

        // Only the GUID is given; the customize component finds the piece by it.
        customize.SetClothesData(new PlayerClothesData { ClothingHat = new ClothingPieceData { clothingPrefabGUID = cap.GetGuid() } });
        // Five frames for the piece to be put on.
        Engine.Step(5);
        // The worn hat is a separate instance, not the registered prefab, and carries the same
        // GUID.
        Assert.NotSame(cap, customize.GetClothingHat());
        Assert.Equal(cap.GetGuid(), customize.GetClothingHat().GetGuid());
        // IsWearing tells which clothing data the worn clothes come from.
        Assert.True(customize.IsWearing(hats));
        Assert.False(customize.IsWearing(costumes));

        // Once the suit is worn, IsWearing answers true for the costumes and false for the hats.
        customize.SetClothesData(ClothingSelectionType.Outfit, new ClothingPieceData { clothingPrefabGUID = suit.GetGuid() });
        Assert.False(customize.IsWearing(hats));
        Assert.True(customize.IsWearing(costumes));
    }

    [Fact]
    public void ClothingTakenOffGoesBackToThePoolAndIsWornAgainFromThere()
    {
        ClothingHat cap = Clothing<ClothingHat>("Cap");
        ClothingHat crown = Clothing<ClothingHat>("Crown");
        ClothesData(new[] { cap, crown }, new ClothingOutfit[0]);
        CharacterCustomize customize = Character();

        customize.SetClothingPiece(ClothingSelectionType.Hat, cap);
        ClothingPiece worn = customize.GetClothingHat();
        customize.SetClothingPiece(ClothingSelectionType.Hat, crown);
        // Switching to the crown deactivates the cap instance without destroying it.
        Assert.False(worn.gameObject.activeSelf);

        customize.SetClothingPiece(ClothingSelectionType.Hat, cap);
        // Wearing the cap again takes back the same instance and reactivates it.
        Assert.Same(worn, customize.GetClothingHat());
        Assert.True(worn.gameObject.activeSelf);
    }

    const string PetGuid = "0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d10";

    // A pet prefab, registered as a network prefab and with the pet manager (as the content manager's pet list is).
    static Pet PetPrefab(string guid, Sprite lockedHint = null)
    {
        GameObject go = Prefab("Pet");
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        // The Sprite converts to bool, so PetLocked is added only when a hint sprite is passed.
        if (lockedHint)
            Set(go.AddComponent<PetLocked>(), "lockedHint", lockedHint);
        Pet pet = go.AddComponent<Pet>();
        // The pet's own asset id keys both the resource and the network prefab registration.
        string assetId = pet.GetAssetIdRaw();
        Engine.AddResource(assetId, go);
        HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new AssetReference(assetId) });
        UnitySingleton<PetManager>.Instance.Register(pet);
        return pet;
    }

    static PetShop PetShop(Pet pet, int cost)
    {
        ShopPetData data = ScriptableObject.CreateInstance<ShopPetData>();
        Set(data, "petPrefab", pet);
        Set(data, "cost", cost);
        // The display prefab is built in its own inactive holder and registered as a resource.
        GameObject display = Prefab("PetShopDisplay");
        display.AddComponent<PetShopDisplay>();
        Engine.AddResource("PetShopDisplay", display);
        GameObject go = new GameObject("PetShop");
        go.SetActive(false);
        Seat(go.AddComponent<ActionEnterExitInteract>());
        PetShop shop = go.AddComponent<PetShop>();
        Set(shop, "petShopData", data);
        Set(shop, "displayPrefab", display.GetComponent<PetShopDisplay>());
        go.SetActive(true);
        Engine.Step(1);
        return shop;
    }

    [Fact]
    public void PetShopAdoptsThePetIntoTheChosenSlotAndItComesOutToFollowItsOwner()
    {
        PlayerController player = Player(1500);
        Pet prefab = PetPrefab(PetGuid);
        PetShop shop = PetShop(prefab, 1000);
        shop.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);
        // Errors logged so far are cleared, so the final check covers only the purchase and what
        // follows it.
        errors.Clear();

        // Slot 1 is chosen, with a name and a colour and no GUID set.
        shop.PurchasePet(player, new PetData { petName = "Rex", petColor = Color.red }, 1);
        Engine.Step(5);

        // 1500 − 1000 = 500.
        Assert.Equal(500, Money(player));
        PlayerControllerPet owner = player.GetPlayerControllerPet();
        Assert.Equal(prefab.GetGuid(), owner.GetPetInSlot(1).Value.guid);
        Assert.Equal("Rex", owner.GetPetInSlot(1).Value.petName);
        // The slot just bought becomes the selected one, and its pet comes out as the active pet.
        Assert.Equal(1, player.GetPlayerPersistentData().PetData.GetSelectedPetIndex());
        Pet pet = owner.GetActivePet();
        Assert.True(pet);
        Assert.Equal(player, pet.GetPetOwner());
        Assert.Equal("Rex", pet.GetPetName());
        // The name tag under the pet shows the same name.
        Assert.Equal("Rex", pet.GetComponentInChildren<CharacterNameTag>(true).GetComponentInChildren<TMPro.TMP_Text>(true).text);
        Assert.Equal(Color.red, pet.GetColour());
        Assert.Null(shop.GetComponent<ActionEnterExitInteract>().GetDriverController());

        // Moved 20 m away; four seconds later it is back within 3.5 m of its owner's feet.
        pet.transform.position = new Vector3(20f, 0f, 0f);
        Engine.Step(240);
        Assert.InRange(Vector3.Distance(pet.transform.position, player.GetPlayerCharacter().GetCenterFeetPosition()), 0f, 3.5f);
        Assert.Empty(exceptions);
        Assert.Empty(errors);
    }

    [Fact]
    public void PetBedTakesTheOwnersPetOutOfFollowingAndGivesItBack()
    {
        PlayerController player = Player(0);
        Pet prefab = PetPrefab(PetGuid);
        PlayerControllerPet owner = player.GetPlayerControllerPet();
        // The slot is filled directly with the prefab's GUID and made active; five frames let the
        // pet spawn.
        owner.SetPetSlot(0, prefab, new PetData { guid = prefab.GetGuid(), petName = "Rex" });
        owner.SetActivePet(0);
        Engine.Step(5);
        Pet pet = owner.GetActivePet();

        GameObject go = new GameObject("PetBed");
        go.SetActive(false);
        go.transform.position = new Vector3(5f, 0f, 5f);
        PetBedActionInteract bed = go.AddComponent<PetBedActionInteract>();
        // The seat transform is the bed object itself, so the pet sits at the bed's position, (5,
        // 0, 5).
        Set(bed, "petSeatTransform", go.transform);
        go.AddComponent<PetBed>();
        go.SetActive(true);
        Engine.Step(1);

        // Entering with the pet out puts it in the bed; entering again takes it out.
        bed.RequestEnter(player);
        Engine.Step(1);
        Assert.True(bed.IsPetInBed(player));
        Assert.False(pet.GetPetMovement().IsPetFollowing());
        Assert.Equal(new Vector3(5f, 0f, 5f), pet.transform.position);
        // A second later it has not moved, so it is not drawn back to its owner.
        Engine.Step(60);
        Assert.Equal(new Vector3(5f, 0f, 5f), pet.transform.position);

        bed.RequestEnter(player);
        Engine.Step(1);
        Assert.False(bed.IsPetInBed(player));
        Assert.True(pet.GetPetMovement().IsPetFollowing());
        Assert.Empty(exceptions);
    }

    // A prop shop selling one prop (a network prefab) for its cost, spawning it at its spawn point.
    static PropShop PropShop(int cost, out ShopPropItem item)
    {
        GameObject prop = Prefab("Crate");
        // The crate is a DynamicObject, so spawned copies can be found by Crates and by the
        // purchase test.
        prop.AddComponent<DynamicObject>();
        Engine.AddResource("Shop/Crate", prop);
        item = ScriptableObject.CreateInstance<ShopPropItem>();
        item.cost = cost;
        item.propTitle = "Crate";
        item.propPrefab = prop;
        ShopPropCatalog catalog = ScriptableObject.CreateInstance<ShopPropCatalog>();
        Set(catalog, "propItems", new[] { item });
        GameObject go = new GameObject("PropShop");
        go.SetActive(false);
        Seat(go.AddComponent<ActionEnterExitInteract>());
        GameObject spawn = new GameObject("SpawnPoint");
        // The spawn point is a separate object at (3, 0, 0), not parented under the shop.
        spawn.transform.position = new Vector3(3f, 0f, 0f);
        PropShop shop = go.AddComponent<PropShop>();
        Set(shop, "propCatalog", catalog);
        Set(shop, "propSpawnPoint", spawn.transform);
        go.SetActive(true);
        Engine.Step(1);
        return shop;
    }

    /// <summary>
    /// Counts every DynamicObject whose name begins with Crate, which takes in spawned copies.
    /// </summary>
    static int Crates() => Array.FindAll(UnityEngine.Object.FindObjectsOfType<DynamicObject>(), x => x.name.StartsWith("Crate")).Length;

    [Fact]
    public void PropShopCanvasBuysTheSelectedPropWhichSpawnsAtTheShopAndIsPaidFor()
    {
        PlayerController player = Player(100);
        PropShop shop = PropShop(40, out ShopPropItem item);
        shop.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedShopPropCanvas canvas = Shown<UIPlayerBasedShopPropCanvas>(player);
        // The only prop is selected when the canvas opens, so its $40 shows.
        Assert.Equal("$40", TextOf(canvas, "SelectedPrice"));

        PressButton("Purchase", canvas);

        // 100 − 40 = 60; the crate stands at the spawn point and the canvas closes.
        Assert.Equal(60, Money(player));
        DynamicObject crate = Array.Find(UnityEngine.Object.FindObjectsOfType<DynamicObject>(), x => x.name.StartsWith("Crate"));
        Assert.True(crate);
        Assert.Equal(new Vector3(3f, 0f, 0f), crate.transform.position);
        Assert.False(canvas.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PropShopCanvasWithTooLittleMoneySpawnsNothing()
    {
        PlayerController player = Player(39);
        PropShop shop = PropShop(40, out ShopPropItem item);
        shop.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);
        PressButton("Purchase", Shown<UIPlayerBasedShopPropCanvas>(player));

        Assert.Equal(39, Money(player));
        // 39 is less than 40: no money is taken, no crate spawns, and the prompt says why.
        Assert.Equal(0, Crates());
        Assert.Equal("Not enough money", PromptTitle(player));
        Assert.Empty(exceptions);
    }

    // The bank's deposit trigger and a money bag of this type and value.
    static Bank Bank(MoneyType accepted, out Collider deposit)
    {
        GameObject go = new GameObject("Bank");
        go.SetActive(false);
        GameObject trigger = new GameObject("Deposit");
        trigger.transform.SetParent(go.transform, false);
        deposit = trigger.AddComponent<BoxCollider>();
        deposit.isTrigger = true;
        ColliderTriggerEvent triggerEvent = trigger.AddComponent<ColliderTriggerEvent>();
        // New events for enter and exit, so the bank has events to listen on.
        triggerEvent.onTriggerEnter = new ColliderTriggerUnityEvent();
        triggerEvent.onTriggerExit = new ColliderTriggerUnityEvent();
        Bank bank = go.AddComponent<Bank>();
        Set(bank, "moneyDepositEvent", triggerEvent);
        // The accepted types are flags; a bag is taken only when its type is among them.
        Set(bank, "acceptedMoneyTypes", accepted);
        go.SetActive(true);
        Engine.Step(1);
        return bank;
    }

    static MoneyBag Bag(MoneyType type, int money)
    {
        GameObject go = new GameObject("MoneyBag");
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        MoneyBag bag = go.AddComponent<MoneyBag>();
        // The bag's value and type are set before activation.
        Set(bag, "money", money);
        Set(bag, "moneyType", type);
        go.SetActive(true);
        Engine.Step(1);
        return bag;
    }

    [Fact]
    public void BankPaysTheBagsFirstGrabberAndTakesTheBag()
    {
        PlayerController player = Player(10);
        Bank(MoneyType.MoneyBag | MoneyType.Treasure, out Collider deposit);
        // The reward spawns a money bag worth 250, which the test then finds as the only MoneyBag.
        UnitySingleton<RewardManager>.Instance.ServerReward(player, RewardType.MoneyBag, 250);
        Engine.Step(1);
        MoneyBag bag = UnityEngine.Object.FindObjectOfType<MoneyBag>();
        PlayerCharacter character = player.GetPlayerCharacter();
        // The grab makes the player the bag's first grabber, the one the bank pays.
        bag.GetComponent<GrabStat>().OnPlayerArmGrab(character, character.GetPlayerBody().GetLeftHand());

        Engine.BeginContact(bag.GetComponent<Collider>(), deposit);
        // Two frames for the bank to pay and remove the bag.
        Engine.Step(2);

        // 10 + 250 = 260, and the bag compares false once it is destroyed.
        Assert.Equal(260, Money(player));
        Assert.False(bag);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BankLeavesABagOfAMoneyTypeItDoesNotTake()
    {
        PlayerController player = Player(10);
        Bank(MoneyType.Treasure, out Collider deposit);
        // Fish is not among the accepted flags of a Treasure-only bank.
        MoneyBag bag = Bag(MoneyType.Fish, 250);
        PlayerCharacter character = player.GetPlayerCharacter();
        bag.GetComponent<GrabStat>().OnPlayerArmGrab(character, character.GetPlayerBody().GetLeftHand());

        Engine.BeginContact(bag.GetComponent<Collider>(), deposit);
        Engine.Step(2);

        // No payment is made, and the bag stays active.
        Assert.Equal(10, Money(player));
        Assert.True(bag && bag.gameObject.activeSelf);
        Assert.Empty(exceptions);
    }

    /// <summary>Writes the slot's files with the save manager and reads them back into a new slot (in the test's own
    /// data folder), as the game saves a world and loads it again.</summary>
    static SaveSlotInfoData SavedAndLoaded(SaveSlotInfoData slot)
    {
        // The written slot and the fresh slot both use slot 2, so the load reads the folder the
        // save wrote.
        slot.SetSaveSlot(2);
        slot.Save_Internal();
        SaveSlotInfoData loaded = new SaveSlotInfoData();
        loaded.SetSaveSlot(2);
        // Loaded with no callback; the assertions read the slot straight after.
        loaded.Load_Internal(null);
        return loaded;
    }

    [Fact]
    public void PlayersSaveComesBackFromTheSaveFilesAsItWasWritten()
    {
        Guid hat = new Guid(HatGuid), house = new Guid("0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d20"), car = new Guid("0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d30");
        Guid pet = new Guid(PetGuid), present = new Guid("0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d40");
        UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        SavePlayerPersistentData save = new SavePlayerPersistentData();
        // PostLoad runs on the fresh data before its parts are filled.
        save.PostLoad();
        ClothingPieceData red = new ClothingPieceData { clothingPrefabGUID = hat, clothingPrimaryColor = Color.red };
        save.CurrentClothes = new PlayerClothesData { ClothingHat = red };
        save.WardrobeData.WardrobeHats.Add(red);
        save.VehiclesData.Vehicles.Add(new VehicleData { VehicleID = car });
        save.HousesData.AddHouse(scene, house);
        save.MiscData.money = 4321;
        save.MiscData.UnlockPresent(present);
        save.MiscData.SetWobblyStat(WobblyPlayerStat.CandyCanes, 7);
        save.PetData.UnlockPet(pet);
        save.PetData.SetPetData(2, new PetData { guid = pet, petName = "Rex", petColor = Color.blue });
        save.PetData.SetSelectedPetIndex(2);
        SaveSlotInfoData slot = new SaveSlotInfoData();
        // Stored at index 1 rather than 0, so the round trip must keep the player's place in the
        // slot.
        slot.playerPersistentDatas[1] = save;
        // Version 1 survives loading, unlike the version 0 settings in a later test.
        slot.playerSettingsData[1] = new SavePlayerSettingsData { sensitivity = 0.3f, version = 1 };

        SaveSlotInfoData loaded = SavedAndLoaded(slot);

        SavePlayerPersistentData back = loaded.GetPlayerPersistentData(1);
        Assert.Equal(red, back.CurrentClothes.ClothingHat);
        Assert.Equal(new[] { red }, back.WardrobeData.WardrobeHats);
        Assert.Equal(car, Assert.Single(back.VehiclesData.Vehicles).VehicleID);
        Assert.True(back.HousesData.ContainsHouse(scene, house));
        Assert.Equal(4321, back.MiscData.money);
        Assert.True(back.MiscData.IsPresentUnlocked(present));
        Assert.Equal(7, back.MiscData.GetWobblyStat(WobblyPlayerStat.CandyCanes));
        Assert.True(back.PetData.IsUnlocked(pet));
        Assert.Equal(2, back.PetData.GetSelectedPetIndex());
        // The selected pet is the one in slot 2, named Rex.
        Assert.Equal("Rex", back.PetData.GetSelectedPet().Value.petName);
        Assert.Equal(0.3f, loaded.GetPlayerSettingsData(1).sensitivity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LoadingASaveDropsEntriesWithoutAGuidAndMoneyBelowZero()
    {
        UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        SavePlayerPersistentData save = new SavePlayerPersistentData();
        save.PostLoad();
        // Each entry has no GUID: an empty top, a vehicle without an id, a house and a present
        // with Guid.Empty.
        save.WardrobeData.WardrobeTops.Add(new ClothingPieceData());
        save.VehiclesData.Vehicles.Add(new VehicleData());
        save.HousesData.AddHouse(scene, Guid.Empty);
        save.MiscData.presentsUnlocked.Add(Guid.Empty);
        save.MiscData.money = -5;
        // IsValid reports the bad entries and the negative money before PostLoad runs again.
        Assert.False(save.IsValid());

        // This second PostLoad drops the entries and raises the money from −5 to 0.
        save.PostLoad();

        Assert.True(save.IsValid());
        Assert.Empty(save.WardrobeData.WardrobeTops);
        Assert.Empty(save.VehiclesData.Vehicles);
        Assert.Empty(save.HousesData.GetHouses(scene));
        Assert.Empty(save.MiscData.presentsUnlocked);
        Assert.Equal(0, save.MiscData.money);
    }

    [Fact]
    public void SettingsSavedByAnotherVersionLoadAsTheDefaults()
    {
        SaveSlotInfoData slot = new SaveSlotInfoData();
        // Changed values saved under version 0.
        slot.playerSettingsData[0] = new SavePlayerSettingsData { sensitivity = 0.3f, Fov = 90, bLookInvertY = true, version = 0 };

        SavePlayerSettingsData settings = SavedAndLoaded(slot).GetPlayerSettingsData(0);

        // The defaults come back instead: sensitivity 0.8, field of view 60, look not inverted.
        Assert.Equal(0.8f, settings.sensitivity);
        Assert.Equal(60, settings.Fov);
        Assert.False(settings.bLookInvertY);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void NewPlayerFindsTheDefaultClothesInTheWardrobe()
    {
        ClothingHat hat = null;
        PlayerController player = Player(0, () =>
        {
            hat = Piece<ClothingHat>(HatGuid);
            // The DefaultClothes asset's hats are replaced before the player is made, so the new
            // player starts out owning this hat.
            Set(Resources.Load<ClothingScriptableObject>("Game/ScriptableObject/Data/DefaultClothes.asset"), "clothingHats", new[] { hat });
        });

        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        // Exactly one hat is in the wardrobe.
        Assert.Single(player.GetPlayerPersistentData().WardrobeData.WardrobeHats);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LockedPetTakesNoSlotUntilItsRewardUnlocksItWithAnUnlockNotification()
    {
        PlayerController player = Player(0);
        // A 1×1 sprite as the locked hint makes the prefab a locked pet.
        Pet prefab = PetPrefab(PetGuid, Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero));
        PlayerControllerPet owner = player.GetPlayerControllerPet();
        PetData rex = new PetData { guid = prefab.GetGuid(), petName = "Rex" };

        owner.SetPetSlot(0, prefab, rex);
        // A locked pet is refused, so the slot keeps an empty GUID.
        Assert.Equal(Guid.Empty, owner.GetPetInSlot(0).Value.guid);

        RewardPetData reward = ScriptableObject.CreateInstance<RewardPetData>();
        Set(reward, "pet", prefab);
        Set(reward, "text", "Rex unlocked");
        // RewardLocal unlocks the pet at once; the notification shows a frame later.
        reward.RewardLocal(player);
        Assert.True(reward.IsRewardAlreadyUnlocked(player));
        Engine.Step(1);
        Assert.Equal("Rex unlocked", TextOf(Shown<UIPlayerBasedPromptUnlockNotification>(player), "Text"));
        // The same call now fills the slot.
        owner.SetPetSlot(0, prefab, rex);
        Assert.Equal(prefab.GetGuid(), owner.GetPetInSlot(0).Value.guid);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void VehicleShopCanvasSellsTheShownVehicleOnceForItsPrice()
    {
        PlayerController player = Player(500);
        GameObject car = Prefab("BumperCar");
        // The car prefab gets a fixed GUID, as its other pieces do.
        Set(car.AddComponent<GUIDComponent>(), "guidString", "0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d30");
        ShopVehicleItem item = new ShopVehicleItem { vehicle = car.AddComponent<PlayerBumperCar>(), price = 300 };
        Engine.AddResource("Shop/BumperCar", car);
        ShopVehiclesCatalog catalog = ScriptableObject.CreateInstance<ShopVehiclesCatalog>();
        Set(catalog, "vehicles", new[] { item });
        GameObject display = Prefab("VehicleShopDisplay");
        display.AddComponent<VehicleShopDisplay>();
        Engine.AddResource("Shop/VehicleShopDisplay", display);
        GameObject go = new GameObject("VehicleShop");
        go.SetActive(false);
        ActionEnterExitInteract seat = go.AddComponent<ActionEnterExitInteract>();
        Seat(seat);
        VehicleShop shop = go.AddComponent<VehicleShop>();
        Set(shop, "catalog", catalog);
        Set(shop, "displayPrefab", display.GetComponent<VehicleShopDisplay>());
        go.SetActive(true);
        Engine.Step(1);
        seat.RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedShopVehiclesCanvas canvas = Shown<UIPlayerBasedShopVehiclesCanvas>(player);
        // While the vehicle is not owned, the display shows its price.
        Assert.Equal("$300", TextOf(canvas, "Display"));

        PressButton("Buy", canvas);
        // 500 − 300 = 200; buying unlocks the vehicle and closes the canvas.
        Assert.Equal(200, Money(player));
        Assert.True(player.GetPlayerControllerUnlocker().IsVehicleUnlocked(item.vehicle));
        Assert.False(canvas.IsShowing());

        // Entering again reopens the canvas on the same vehicle.
        seat.RequestEnter(player);
        Engine.Step(1);
        Assert.Equal("Owned", TextOf(canvas, "Display"));
        // The Buy button can no longer be clicked, and the saved vehicles still hold a single
        // entry.
        Assert.False(Array.Find(canvas.GetComponentsInChildren<UnityEngine.UI.Button>(), x => x.name == "Buy Button").interactable);
        Assert.Single(player.GetPlayerPersistentData().VehiclesData.Vehicles);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ClothesShopBasketCostsEachTriedOnPieceUntilItIsPutBack()
    {
        PlayerController player = Player(100);
        ClothingHat hat = Piece<ClothingHat>(HatGuid);
        ClothingTop top = Piece<ClothingTop>(TopGuid);
        ClothesShop shop = ClothesShop(out ClothesShopChangingRoom room, hat, 30, top, 20);
        room.RequestEnter(player);
        Engine.Step(1);

        shop.TryOn(player, hat);
        shop.TryOn(player, top);
        // Hat 30 + top 20 = 50.
        Assert.Equal(50, shop.GetOverallPrice(player));
        // Putting the top back leaves only the hat's 30.
        shop.Discard(ClothingSelectionType.Top, player);
        Assert.Equal(30, shop.GetOverallPrice(player));
        shop.Buy(player);
        Engine.Step(1);

        // 100 − 30 = 70; only the hat is unlocked, and no top is worn.
        Assert.Equal(70, Money(player));
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        Assert.False(player.GetPlayerControllerUnlocker().IsClothingUnlocked(top));
        Assert.False(Customize(player).GetClothingTop());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AdoptionScreenAdoptsThePetNamedAndColouredThereIntoTheSlotPicked()
    {
        PlayerController player = Player(1500);
        Pet prefab = PetPrefab(PetGuid);
        PetShop shop = PetShop(prefab, 1000);
        shop.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedShopPetAdoption adoption = Shown<UIPlayerBasedShopPetAdoption>(player);
        TMPro.TMP_InputField name = adoption.GetComponentInChildren<TMPro.TMP_InputField>();
        // The name field starts out with a placeholder name.
        Assert.Equal("Default Name", name.text);

        name.text = "Rex";
        // Full saturation gives red, as with the dye shop's slider.
        Array.Find(adoption.GetComponentsInChildren<UnityEngine.UI.Slider>(), x => x.name == "saturationSlider").value = 1f;
        PressButton("Adopt", adoption);
        UIPetSlot[] slots = Shown<UIPlayerBasedPromptPetSlotPicker>(player).GetComponentsInChildren<UIPetSlot>();
        // Three pet slots; the third has index 2.
        Assert.Equal(3, slots.Length);
        // The slot is pressed by its own name, searching from the slot itself.
        PressButton(slots[2].name, slots[2]);

        Assert.Equal(500, Money(player));
        PetData rex = player.GetPlayerControllerPet().GetPetInSlot(2).Value;
        Assert.Equal("Rex", rex.petName);
        Assert.Equal(Color.red, (Color)rex.petColor);
        Assert.False(adoption.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AdoptedPetComesOutWithItsNameFilteredAndCutToFifteenLetters()
    {
        PlayerController player = Player(1000);
        // darn is added as a bad word in the Names source.
        Crosstales.BWF.BWFManager.Instance.AddBadWords("Names", "darn");
        Pet prefab = PetPrefab(PetGuid);
        // A free pet, so the money stays at 1000.
        PetShop shop = PetShop(prefab, 0);
        shop.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);

        shop.PurchasePet(player, new PetData { petName = "darn Rexington the Third" }, 0);
        Engine.Step(5);

        Assert.Equal(1000, Money(player));
        // The filter masks darn with four asterisks, then the name is cut to 15 characters: "****
        // Rexington the Third" becomes "**** Rexington ", with the trailing space kept.
        Assert.Equal("**** Rexington ", player.GetPlayerControllerPet().GetActivePet().GetPetName());
        Assert.Empty(exceptions);
    }

    static void Press(PlayerController player, string label)
    {
        // Takes the prompt's button whose Text equals the label; with no match Find gives null and
        // the next line throws.
        UnityEngine.UI.Button button = Array.Find(player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedPromptBasicPrompt>(true).GetComponentsInChildren<UnityEngine.UI.Button>(),
            x => x.GetComponentInChildren<UnityEngine.UI.Text>().text == label);
        // onClick is invoked directly instead of going through the pointer route.
        button.onClick.Invoke();
        Engine.Step(1);
    }

    [Fact]
    public void PetShopAsksBeforeReplacingThePetInATakenSlot()
    {
        PlayerController player = Player(2500);
        Pet prefab = PetPrefab(PetGuid);
        PetShop shop = PetShop(prefab, 1000);
        ActionEnterExitInteract seat = shop.GetComponent<ActionEnterExitInteract>();
        PlayerControllerPet owner = player.GetPlayerControllerPet();
        seat.RequestEnter(player);
        Engine.Step(1);
        // The first pet, Rex, goes into slot 0: 2500 − 1000 = 1500.
        shop.PurchasePet(player, new PetData { petName = "Rex" }, 0);
        Engine.Step(5);
        // The player enters again for the second purchase, since buying leaves the shop.
        seat.RequestEnter(player);
        Engine.Step(1);

        shop.PurchasePet(player, new PetData { petName = "Max" }, 0);
        Engine.Step(5);
        // A taken slot asks first: nothing is charged and Rex stays.
        Assert.Equal("Replace pet", PromptTitle(player));
        Assert.Equal(1500, Money(player));
        Assert.Equal("Rex", owner.GetPetInSlot(0).Value.petName);

        Press(player, "Yes");
        Engine.Step(5);
        // Yes completes the purchase: 1500 − 1000 = 500, Max is in slot 0 and out as the active
        // pet, and only one Pet exists.
        Assert.Equal(500, Money(player));
        Assert.Equal("Max", owner.GetPetInSlot(0).Value.petName);
        Assert.Equal("Max", owner.GetActivePet().GetPetName());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Pet>());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SpendingMoreThanTheBalanceLeavesNoMoneyRatherThanDebt()
    {
        PlayerControllerEmployment employment = HostPlayer(30).GetPlayerControllerEmployment();
        List<(int amount, int money)> changes = new List<(int, int)>();
        employment.onLocalMoneyChanged += (amount, money) => changes.Add((amount, money));

        // 30 − 50 would be −20; the balance stops at 0.
        employment.UpdateMoney(-50);

        Assert.Equal(0, employment.GetLocalMoney());
        // The event reports the requested change, −50, together with the resulting balance, 0.
        Assert.Equal(new[] { (-50, 0) }, changes);
    }

    [Fact]
    public void PetGoesToTheBedInItsOwnersHouseAndLeavesItWhenTheHouseIsSold()
    {
        PlayerController player = Player(1000);
        Pet prefab = PetPrefab(PetGuid);
        PlayerControllerPet owner = player.GetPlayerControllerPet();
        owner.SetPetSlot(0, prefab, new PetData { guid = prefab.GetGuid(), petName = "Rex" });
        owner.SetActivePet(0);
        GameObject go = new GameObject("House");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", "0b0e3a8c-3e6e-4d0f-9a51-1c7d2b3c4d20");
        BuyableHouse house = go.AddComponent<BuyableHouse>();
        GameObject bedObject = new GameObject("PetBed");
        bedObject.transform.SetParent(go.transform, false);
        // The bed is a child of the house, at (5, 0, 5) in the house's space.
        bedObject.transform.localPosition = new Vector3(5f, 0f, 5f);
        PetBedActionInteract bed = bedObject.AddComponent<PetBedActionInteract>();
        Set(bed, "petSeatTransform", bedObject.transform);
        bedObject.AddComponent<PetBed>();
        go.SetActive(true);
        // Five frames for the house and the bed to start before buying.
        Engine.Step(5);
        house.Buy(player);
        Pet pet = owner.GetActivePet();

        // The active pet is sent to the bed in its owner's house; a second passes for it to get
        // there.
        owner.SetActivePetInBed();
        Engine.Step(60);
        Assert.True(bed.IsPetInBed(pet));
        Assert.False(pet.GetPetMovement().IsPetFollowing());

        // Selling the house releases the pet: it leaves the bed and follows again.
        house.Sell(player);
        Engine.Step(1);
        Assert.False(bed.IsPetInBed(pet));
        Assert.True(pet.GetPetMovement().IsPetFollowing());
        Assert.Empty(exceptions);
    }
}
