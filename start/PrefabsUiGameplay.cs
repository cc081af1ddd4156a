// The start's part: the gameplay canvas's panels that the game shows through its serialized fields (the money display,
// the buy-house panel, the wardrobe, the world icons) and the time and weather display of its in-game canvas; the
// prefabs the panels instantiate (clothing icons, world icons) are prefabs of their own.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;

public static partial class Prefabs
{
    /// <summary>The generic canvas: the money display (the total and the amount added or taken beside it, each
    /// played by its animator).</summary>
    static UIPlayerBasedGameplayGenericCanvas GenericCanvas(Transform parent)
    {
        UIPlayerBasedGameplayGenericCanvas canvas = ChildCanvas<UIPlayerBasedGameplayGenericCanvas>(parent, "Generic-Canvas");
        UIPlayerBasedGameplayMoney money = Ui.Child<UIPlayerBasedGameplayMoney>(canvas.transform, "Money");
        UIPlayerBasedGameplayMoneyAdd add = Ui.Child<UIPlayerBasedGameplayMoneyAdd>(money.transform, "MoneyAdd");
        add.Set("moneyAddText", Ui.Child<TextMeshProUGUI>(add.transform, "Text"));
        money.Set("moneyText", Ui.Child<TextMeshProUGUI>(money.transform, "Text")).Set("moneyAdd", add);
        return canvas.Set("money", money);
    }

    /// <summary>The house canvas: the sign's buy-house panel (Buy, Sell and Cancel, which the panel wires itself, and
    /// the price).</summary>
    static UIPlayerBasedGameplayHouseCanvas HouseCanvas(Transform parent)
    {
        UIPlayerBasedGameplayHouseCanvas canvas = ChildCanvas<UIPlayerBasedGameplayHouseCanvas>(parent, "House-Canvas");
        UIPlayerBasedHouseBuyHouse buyHouse = Ui.Child<UIPlayerBasedHouseBuyHouse>(canvas.transform, "BuyHouse");
        buyHouse.Set("buyButton", Ui.Button(buyHouse.transform, "Buy")).Set("sellButton", Ui.Button(buyHouse.transform, "Sell"))
            .Set("cancelButton", Ui.Button(buyHouse.transform, "Cancel")).Set("moneyText", Ui.Child<TextMeshProUGUI>(buyHouse.transform, "Price"));
        return canvas.Set("buyHouse", buyHouse);
    }

    /// <summary>The wardrobe: the category tabs, the grid the game fills with clothing icons (and empty slots), the
    /// turning preview, Apply and Back, and the LB/RB buttons that the canvas wires itself.</summary>
    static UIPlayerBasedGameplayWardrobeCanvas WardrobeCanvas(Transform parent)
    {
        UIPlayerBasedGameplayWardrobeCanvas canvas = ChildCanvas<UIPlayerBasedGameplayWardrobeCanvas>(parent, "Wardrobe-Canvas");
        Transform root = canvas.transform;
        Button[] tabs = { PrefabButton(root, "Hats", canvas.ShowHats), PrefabButton(root, "Tops", canvas.ShowTops),
            PrefabButton(root, "Bottoms", canvas.ShowBottoms), PrefabButton(root, "Outfits", canvas.ShowOutfits) };
        GridLayoutGroup grid = IconGrid(root);
        return canvas.Set("uiClothingIconPrefab", ClothingIcon()).Set("uiEmptyClothingIconPrefab", EmptyClothingIcon())
            .Set("content", grid.transform).Set("gridLayout", grid).Set("playerImage", Ui.Child<RawImage>(root, "Player"))
            .Set("applyButton", PrefabButton(root, "Apply", canvas.Apply)).Set("backButton", PrefabButton(root, "Back", canvas.Back))
            .Set("lbButton", Ui.Button(root, "LB")).Set("rbButton", Ui.Button(root, "RB")).Set("tabButtons", tabs);
    }

    /// <summary>The grid the wardrobe and the clothes shop fill with clothing icons, four to a row.</summary>
    static GridLayoutGroup IconGrid(Transform parent)
    {
        GridLayoutGroup grid = Ui.Child<GridLayoutGroup>(parent, "Content");
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 4;
        return grid;
    }

    static UIClothingIcon clothingIcon;
    static GameObject emptyClothingIcon;

    /// <summary>A clothing icon of the wardrobe's and the clothes shop's grids (one prefab for both): a button showing
    /// the piece's icon (the icon wires its click).</summary>
    static UIClothingIcon ClothingIcon()
    {
        if (clothingIcon)
            return clothingIcon;
        GameObject go = UiRoot("ClothingIcon");
        go.AddComponent<Image>();
        UIClothingIcon icon = go.AddComponent<UIClothingIcon>().Set("button", go.AddComponent<Button>())
            .Set("image", Ui.Child<Image>(go.transform, "Icon"));
        Engine.AddResource("Start/UI/ClothingIcon", go);
        return clothingIcon = icon;
    }

    /// <summary>An empty slot that pads the wardrobe's and the clothes shop's grids (one prefab for both).</summary>
    static GameObject EmptyClothingIcon()
    {
        if (emptyClothingIcon)
            return emptyClothingIcon;
        GameObject go = UiRoot("EmptyClothingIcon");
        go.AddComponent<Image>();
        Engine.AddResource("Start/UI/EmptyClothingIcon", go);
        return emptyClothingIcon = go;
    }

    /// <summary>The world icons' canvas and the marker it places over each world icon (its image under a target the
    /// marker shows while the icon is in front of the camera).</summary>
    static UIPlayerBasedGameplayWorldIconCanvas WorldIconCanvas(Transform parent)
    {
        GameObject go = UiRoot("WorldIcon");
        GameObject target = Ui.Child(go.transform, "Target");
        UIPlayerBasedWorldIcon icon = go.AddComponent<UIPlayerBasedWorldIcon>()
            .Set("target", target.GetComponent<RectTransform>()).Set("image", target.AddComponent<Image>());
        Engine.AddResource("Start/UI/WorldIcon", go);
        return ChildCanvas<UIPlayerBasedGameplayWorldIconCanvas>(parent, "WorldIcon-Canvas").Set("worldIconPrefab", icon);
    }

    /// <summary>The time and weather display (the clock's text and the weather's icon) on the in-game canvas.</summary>
    static UIPlayerBasedGameplayGameCanvas WithTimeAndWeather(UIPlayerBasedGameplayGameCanvas gameCanvas)
    {
        UIGameplayTimeAndWeather display = Ui.Child<UIGameplayTimeAndWeather>(gameCanvas.transform, "TimeAndWeather");
        display.Set("timeText", Ui.Child<Text>(display.transform, "Time")).Set("weatherImage", Ui.Child<Image>(display.transform, "Weather"));
        return gameCanvas;
    }
}
