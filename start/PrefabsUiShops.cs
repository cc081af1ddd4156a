// The start's part: the player's shop canvases (under the gameplay canvas) and prompt canvas, each with the child
// elements its serialized fields point at; the rows and icons they fill in are prefabs of their own. Buttons the
// game wires in code get no listener here, the others a persistent one (as the inspector gives them).
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;

public static partial class Prefabs
{
    /// <summary>The shop canvas of the gameplay canvas: one canvas per kind of shop.</summary>
    static UIPlayerBasedGameplayShopCanvas ShopCanvas(Transform parent)
    {
        UIPlayerBasedGameplayShopCanvas canvas = ChildCanvas<UIPlayerBasedGameplayShopCanvas>(parent, "Shop-Canvas");
        Transform root = canvas.transform;
        return canvas.Set("clothesShopCanvas", ClothesShopCanvas(root)).Set("vehiclesShopCanvas", VehiclesShopCanvas(root))
            .Set("dyeCanvas", DyeCanvas(root)).Set("vehicleCustomizeCanvas", VehicleCustomizeCanvas(root))
            .Set("petAdoptionCanvas", PetAdoptionCanvas(root)).Set("propShopCanvas", PropShopCanvas(root));
    }

    /// <summary>The clothes shop: the grid the game fills with an icon per piece of the tab (the first one, for no
    /// piece, puts the tab's piece back) and blanks up to its slot count, the try-on picture, the basket's price, the
    /// tabs, apply and back, and the shoulder buttons the game wires itself.</summary>
    static UIPlayerBasedShopClothesCanvas ClothesShopCanvas(Transform parent)
    {
        UIPlayerBasedShopClothesCanvas canvas = ChildCanvas<UIPlayerBasedShopClothesCanvas>(parent, "ClothesShop-Canvas");
        Transform root = canvas.transform;
        GridLayoutGroup grid = IconGrid(root);
        Button[] tabs = { PrefabButton(root, "Hats", canvas.ShowHats), PrefabButton(root, "Tops", canvas.ShowTops),
            PrefabButton(root, "Bottoms", canvas.ShowBottoms), PrefabButton(root, "Outfits", canvas.ShowOutfits) };
        return canvas.Set("uiClothingIconPrefab", ClothingIcon()).Set("uiEmptyClothingIconPrefab", EmptyClothingIcon())
            .Set("gridLayout", grid).Set("content", grid.transform).Set("playerImage", Ui.Child<RawImage>(root, "Player"))
            .Set("applyButton", PrefabButton(root, "Apply", canvas.Buy)).Set("backButton", PrefabButton(root, "Back", canvas.Back))
            .Set("lbButton", Ui.Button(root, "LB")).Set("rbButton", Ui.Button(root, "RB")).Set("tabButtons", tabs)
            .Set("clothesPriceText", Ui.Child<TextMeshProUGUI>(root, "Price")).Set("nonePiece", NoneClothingPiece());
    }

    /// <summary>The piece the first icon of each tab shows (its icon stands for no piece).</summary>
    static ClothingHat NoneClothingPiece()
    {
        GameObject go = Plain<ClothingHat>("None");
        Engine.AddResource("Start/Prefabs/NoneClothing", go);
        return go.GetComponent<ClothingHat>();
    }

    /// <summary>The vehicle shop: the price (or owned) text, and the buy, cancel, next and previous buttons, which
    /// the game wires itself.</summary>
    static UIPlayerBasedShopVehiclesCanvas VehiclesShopCanvas(Transform parent)
    {
        UIPlayerBasedShopVehiclesCanvas canvas = ChildCanvas<UIPlayerBasedShopVehiclesCanvas>(parent, "VehiclesShop-Canvas");
        Transform root = canvas.transform;
        return canvas.Set("cancelButton", Ui.Button(root, "Cancel")).Set("buyButton", Ui.Button(root, "Buy"))
            .Set("nextButton", Ui.Button(root, "Next")).Set("backButton", Ui.Button(root, "Previous"))
            .Set("displayText", Ui.Child<TextMeshProUGUI>(root, "Display"));
    }

    /// <summary>The dye shop: its panel with the try-on picture, the cost, the hat, top and bottom tabs, buy, cancel,
    /// default and the shoulder buttons (all wired by the game), and the colour sliders.</summary>
    static UIPlayerBasedShopDyeCanvas DyeCanvas(Transform parent)
    {
        UIPlayerBasedShopDyeCanvas canvas = ChildCanvas<UIPlayerBasedShopDyeCanvas>(parent, "Dye-Canvas");
        UIPlayerBasedShopDyeClothes dye = Ui.Child<UIPlayerBasedShopDyeClothes>(canvas.transform, "DyeClothes");
        Transform root = dye.transform;
        RectTransform tabs = Ui.Child(root, "Tabs").GetComponent<RectTransform>();
        dye.Set("playerRenderImage", Ui.Child<RawImage>(root, "Player")).Set("costText", Ui.Child<TextMeshProUGUI>(root, "Cost"))
            .Set("buttonsParent", tabs).Set("hatButton", Ui.Button(tabs, "Hat")).Set("topButton", Ui.Button(tabs, "Top"))
            .Set("bottomButton", Ui.Button(tabs, "Bottom")).Set("cancelButton", Ui.Button(root, "Cancel")).Set("buyButton", Ui.Button(root, "Buy"))
            .Set("lbButton", Ui.Button(root, "LB")).Set("rbButton", Ui.Button(root, "RB")).Set("defaultButton", Ui.Button(root, "Default"));
        return canvas.Set("dyeClothes", ColourSliders(dye));
    }

    /// <summary>The hue, saturation and value sliders of a colour picker, each over the strip the game paints.</summary>
    static T ColourSliders<T>(T picker) where T : Component
    {
        foreach (string name in new[] { "hue", "saturation", "value" })
        {
            Slider slider = Ui.Child<Slider>(picker.transform, name + "Slider");
            picker.Set(name + "Slider", slider).Set(name + "SliderBackground", Ui.Child<RawImage>(slider.transform, "Background"));
        }
        return picker;
    }

    /// <summary>The vehicle colour shop: the colour sliders, the price and the buy and cancel buttons (wired by the
    /// game).</summary>
    static UIPlayerBasedShopVehicleCustomizeCanvas VehicleCustomizeCanvas(Transform parent)
    {
        UIPlayerBasedShopVehicleCustomizeCanvas canvas = ChildCanvas<UIPlayerBasedShopVehicleCustomizeCanvas>(parent, "VehicleCustomize-Canvas");
        Transform root = canvas.transform;
        return ColourSliders(canvas).Set("buyButton", Ui.Button(root, "Buy")).Set("cancelButton", Ui.Button(root, "Cancel"))
            .Set("priceText", Ui.Child<TextMeshProUGUI>(root, "Price"));
    }

    /// <summary>The pet shop: the adoption panel (the pet's picture, name field, price, description, colour sliders,
    /// adopt and cancel) and the panel shown for a locked pet (its hint, picture and ok); the game wires the buttons.</summary>
    static UIPlayerBasedShopPetAdoptionCanvas PetAdoptionCanvas(Transform parent)
    {
        UIPlayerBasedShopPetAdoptionCanvas canvas = ChildCanvas<UIPlayerBasedShopPetAdoptionCanvas>(parent, "PetAdoption-Canvas");
        UIPlayerBasedShopPetAdoption adoption = Ui.Child<UIPlayerBasedShopPetAdoption>(canvas.transform, "PetAdoption");
        Transform root = adoption.transform;
        adoption.Set("pet3DImage", Ui.Child<RawImage>(root, "Pet")).Set("petNameField", Ui.Child<TMP_InputField>(root, "Name"))
            .Set("priceText", Ui.Child<TextMeshProUGUI>(root, "Price")).Set("buyButton", Ui.Button(root, "Adopt"))
            .Set("cancelButton", Ui.Button(root, "Cancel")).Set("petDescription", Ui.Child<Text>(root, "Description"));
        UIPlayerBasedShopPetAdoptionLocked locked = Ui.Child<UIPlayerBasedShopPetAdoptionLocked>(canvas.transform, "PetAdoptionLocked");
        locked.Set("okButton", Ui.Button(locked.transform, "Ok")).Set("lockedHintImage", Ui.Child<Image>(locked.transform, "Hint"))
            .Set("pet3DImage", Ui.Child<RawImage>(locked.transform, "Pet"));
        return canvas.Set("petAdoption", ColourSliders(adoption)).Set("petAdoptionLocked", locked);
    }

    /// <summary>The prop shop: the list the game fills with a button per prop (a prefab of its own), the shop's and
    /// the selected prop's pictures, its title and price, purchase and back, and the list's scrollbar.</summary>
    static UIPlayerBasedShopPropCanvas PropShopCanvas(Transform parent)
    {
        UIPlayerBasedShopPropCanvas canvas = ChildCanvas<UIPlayerBasedShopPropCanvas>(parent, "PropShop-Canvas");
        Transform root = canvas.transform;
        // The item's button on its root, where the item looks it up.
        GameObject item = UiRoot("PropShopItemButton");
        item.AddComponent<Button>().targetGraphic = item.AddComponent<Image>();
        UIPropShopItemButton itemButton = item.AddComponent<UIPropShopItemButton>().Set("itemImage", Ui.Child<Image>(item.transform, "Icon"));
        Engine.AddResource("Start/UI/PropShopItemButton", item);
        return canvas.Set("propButtonPrefab", itemButton).Set("content", Ui.Child(root, "Content").GetComponent<RectTransform>())
            .Set("storeImage", Ui.Child<Image>(root, "Store")).Set("selectedPropImage", Ui.Child<Image>(root, "SelectedProp"))
            .Set("selectedPropText", Ui.Child<TextMeshProUGUI>(root, "SelectedTitle")).Set("selectedPropPriceText", Ui.Child<TextMeshProUGUI>(root, "SelectedPrice"))
            .Set("purchaseButton", PrefabButton(root, "Purchase", canvas.BuySelected)).Set("backButton", PrefabButton(root, "Back", canvas.ExitShop))
            .Set("scrollbar", Ui.Child<Scrollbar>(root, "Scrollbar"));
    }

    /// <summary>The player's prompt canvas: the basic prompt (a title, a description and a row the game fills with a
    /// button per choice, a prefab of its own), the pet slot picker, and the unlock, fish, mission and job
    /// notifications (each animated in and out by its animator).</summary>
    static UIPlayerBasedPromptCanvas PromptCanvas(Transform parent)
    {
        UIPlayerBasedPromptCanvas canvas = ChildCanvas<UIPlayerBasedPromptCanvas>(parent, "Prompt-Canvas");
        Transform root = canvas.transform;

        UIPlayerBasedPromptBasicPrompt prompt = Ui.Child<UIPlayerBasedPromptBasicPrompt>(root, "BasicPrompt");
        // The button and its label on the root: the game looks them up while the prompt is still hidden.
        GameObject button = UiRoot("BasicPromptButton");
        button.AddComponent<Button>();
        button.AddComponent<Text>();
        Engine.AddResource("Start/UI/BasicPromptButton", button);
        prompt.Set("titleText", Ui.Child<Text>(prompt.transform, "Title")).Set("descriptionText", Ui.Child<Text>(prompt.transform, "Description"))
            .Set("promptButton", button).Set("buttonLayout", Ui.Child<HorizontalLayoutGroup>(prompt.transform, "Buttons"));

        UIPlayerBasedPromptUnlockNotification unlock = Ui.Child<UIPlayerBasedPromptUnlockNotification>(root, "UnlockNotification");
        unlock.Set("unlockImage", Ui.Child<Image>(unlock.transform, "Image")).Set("unlockText", Ui.Child<TextMeshProUGUI>(unlock.transform, "Text"));
        // The fish and mission notifications are kept hidden in the prefab (the canvas hides only the others when it wakes).
        UIPlayerBasedPromptFishCaughtNotification fish = Ui.Child<UIPlayerBasedPromptFishCaughtNotification>(root, "FishCaughtNotification", false);
        fish.Set("iconImage", Ui.Child<Image>(fish.transform, "Icon")).Set("titleText", Ui.Child<TextMeshProUGUI>(fish.transform, "Title"))
            .Set("iconRareBackground", Ui.Child<Image>(fish.transform, "RareBackground")).Set("iconRareForground", Ui.Child<Image>(fish.transform, "RareForeground"));

        return canvas.Set("basicPrompt", prompt).Set("petSlotPicker", PetSlotPicker(root)).Set("unlockNotification", unlock)
            .Set("fishCaughtNotification", fish).Set("missionStartedNotification", MissionInfoNotification(root, "MissionStartedNotification"))
            .Set("missionCompletedNotification", MissionInfoNotification(root, "MissionCompletedNotification"))
            .Set("jobCompleteNotification", JobNotification(root, "JobCompleteNotification"))
            .Set("jobFailedNotification", JobNotification(root, "JobFailedNotification"));
    }

    static UIPlayerBasedPromptMissionInfoNotification MissionInfoNotification(Transform parent, string name)
    {
        UIPlayerBasedPromptMissionInfoNotification notification = Ui.Child<UIPlayerBasedPromptMissionInfoNotification>(parent, name, false);
        return notification.Set("missionTitleText", Ui.Child<TextMeshProUGUI>(notification.transform, "Title"))
            .Set("missionDescriptionText", Ui.Child<TextMeshProUGUI>(notification.transform, "Description"));
    }

    /// <summary>A job's complete or failed banner, with the animator that shows and hides it.</summary>
    static UIPlayerBasedPromptSimpleNotification JobNotification(Transform parent, string name)
    {
        GameObject go = Ui.Child(parent, name);
        go.AddComponent<Animator>();
        return go.AddComponent<UIPlayerBasedPromptSimpleNotification>();
    }

    /// <summary>The pet slot picker: its title, cancel (wired by the game) and the row it fills with a slot per pet
    /// slot (a prefab of its own: a button with the slot pet's picture, rendered by a display of its own, and name).</summary>
    static UIPlayerBasedPromptPetSlotPicker PetSlotPicker(Transform parent)
    {
        UIPlayerBasedPromptPetSlotPicker picker = ChildCanvas<UIPlayerBasedPromptPetSlotPicker>(parent, "PetSlotPicker");
        GameObject slot = UiRoot("PetSlot");
        slot.AddComponent<Button>().targetGraphic = slot.AddComponent<Image>();
        UIPetSlot petSlot = slot.AddComponent<UIPetSlot>().Set("image", Ui.Child<RawImage>(slot.transform, "Image"))
            .Set("nameText", Ui.Child<TextMeshProUGUI>(slot.transform, "Name")).Set("slotDisplayPrefab", PetSlotDisplay());
        Engine.AddResource("Start/UI/PetSlot", slot);
        return picker.Set("titleText", Ui.Child<Text>(picker.transform, "Title")).Set("cancelButton", Ui.Button(picker.transform, "Cancel"))
            .Set("uiPetSlotDisplay", petSlot).Set("slotContent", Ui.Child(picker.transform, "Slots").transform);
    }

    /// <summary>The slot's pet display (a prefab of its own, made far above the world): the camera that renders the
    /// pet into the slot's picture and the light it is lit by.</summary>
    static PetSlotDisplay PetSlotDisplay()
    {
        GameObject go = Plain<PetSlotDisplay>("PetSlotDisplay");
        GameObject camera = Child(go.transform, "Camera");
        GameObject light = Child(go.transform, "Light");
        PetSlotDisplay display = go.GetComponent<PetSlotDisplay>().Set("wobblyCamera", camera.AddComponent<WobblyCamera>())
            .Set("light", light.AddComponent<Light>());
        Engine.AddResource("Start/Prefabs/PetSlotDisplay", go);
        return display;
    }
}
