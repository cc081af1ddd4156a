/*
 * Exercises several jobs end to end: buying and selling a house through its sign, the
 * one-house-per-scene limit, the science machine job paid for a delivered formula, and burger
 * orders checked against cooked pieces. Each test builds its scene objects inactive and fills
 * their serialized fields through the Set helper. It then activates them and advances the engine
 * with Engine.Step, so Awake and Start see the filled fields. Money and job state are read back
 * through the player's PlayerControllerEmployment, and the house, whiteboard and pipe are found by
 * matching GUID strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Ingredient = JobBurgerRecipeData.BurgerIngredient;

public class JobsTests : GameTest
{
    // A house with its sale sign, which seats the player who walks up to it.
    private static BuyHouseSign HouseForSale(string guid, int price)
    {
        // The sign object stays inactive while its components are wired. Unity defers Awake on
        // inactive objects, so ActionEnterExitInteract and BuyHouseSign wake with the seat
        // allocation already set.
        GameObject signObject = new GameObject("BuyHouseSign");
        signObject.SetActive(false);
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", new[] { Child(signObject, "Seat").gameObject.AddComponent<PlayerSeat>() });
        Set(signObject.AddComponent<ActionEnterExitInteract>(), "seatAllocation", seats);
        BuyHouseSign sign = signObject.AddComponent<BuyHouseSign>();
        signObject.SetActive(true);
        GameObject go = new GameObject("House");
        // The house follows the same pattern: its GUID, prices and sign are set before activation,
        // so BuyableHouse starts with all of them in place.
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        BuyableHouse house = go.AddComponent<BuyableHouse>();
        Set(house, "housePrice", price);
        // The sell price is half the buy price by integer division: 1000 gives 500, which the
        // first test gets back on Sell.
        Set(house, "houseSellPrice", price / 2);
        Set(house, "houseSign", sign);
        go.SetActive(true);
        // One step lets Start run on the newly active components before the sign is used.
        Engine.Step(1);
        return sign;
    }

    [Fact]
    public void HouseSignShowsTheBuyPanelWhoseBuyMakesThePlayerTheOwnerAndSellingPaysHalfBack()
    {
        PlayerController player = HostPlayerWithCharacter(1500);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        BuyHouseSign sign = HouseForSale("5b2f6a1e-0c1d-4e55-9a7b-3f1f7c2d8e01", 1000);
        BuyableHouse house = sign.GetBuyableHouse();

        // Entering the sign's seat opens the buy panel. The step lets the entry take effect before
        // the panel is looked up, inactive children included.
        sign.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(1);
        UIPlayerBasedHouseBuyHouse panel = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedHouseBuyHouse>(true);
        Assert.True(panel.IsShowing());
        UIPlayerBasedGameplayMoney money = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayMoney>();
        // Before any purchase, the money label shows the starting 1500.
        Assert.Equal("1500", Get<TMPro.TextMeshProUGUI>(money, "moneyText").text);
        PressButton("Buy", panel);
        // 1500 less the 1000 price leaves 500, and the purchase also unlocks the house for the
        // player and closes the panel.
        Assert.Equal(500, employment.GetLocalMoney());
        Assert.True(house.IsHouseOwner(player));
        Assert.True(player.GetPlayerControllerUnlocker().IsHouseUnlocked(house));
        Assert.False(panel.IsShowing());

        // Selling pays back houseSellPrice, 500, which brings money to 1000 and clears ownership.
        sign.Sell(player);
        Assert.Equal(1000, employment.GetLocalMoney());
        Assert.False(house.IsHouseOwner(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HouseDearerThanThePlayersMoneyIsNotBought()
    {
        PlayerController player = HostPlayer(999);
        BuyHouseSign sign = HouseForSale("5b2f6a1e-0c1d-4e55-9a7b-3f1f7c2d8e01", 1000);

        // 999 is one short of the 1000 price, so the purchase must leave both money and ownership
        // unchanged.
        sign.Buy(player);

        Assert.Equal(999, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.False(sign.GetBuyableHouse().HasOwner());
    }

    [Fact]
    public void PlayerHoldsOneHousePerScene()
    {
        PlayerControllerUnlocker unlocker = HostPlayer(0).GetPlayerControllerUnlocker();
        Scene scene = SceneManager.GetActiveScene();

        Assert.True(unlocker.UnlockHouse(scene, new Guid("5b2f6a1e-0c1d-4e55-9a7b-3f1f7c2d8e01")));
        // A second GUID in the same scene is refused. The count after the single success equals
        // MAX_HOUSES_PER_SCENE, so one house fills the limit.
        Assert.False(unlocker.UnlockHouse(scene, new Guid("5b2f6a1e-0c1d-4e55-9a7b-3f1f7c2d8e02")));
        Assert.Equal(PlayerControllerUnlocker.MAX_HOUSES_PER_SCENE, unlocker.GetHousesUnlockedCount(scene));
    }

    // A filled formula container dropped into the delivery pipe.
    private static void Deliver(ColliderTriggerEvent pipe, SciencePackage package)
    {
        GameObject go = new GameObject("Formula");
        go.SetActive(false);
        go.AddComponent<DynamicObject>();
        // The container is configured inactive with empty mesh lists, so it finds them present
        // when it is activated.
        MountainBaseScienceSmallContainer container = go.AddComponent<MountainBaseScienceSmallContainer>();
        Set(container, "liquidMeshDatas", new List<ScienceLiquidMeshData>());
        Set(container, "oreMeshDatas", new List<ScienceOreMeshData>());
        Set(container, "vegitableMeshDatas", new List<ScienceVegitableMeshData>());
        go.SetActive(true);
        Engine.Step(1);
        // The package is set only after a step, once the container has started.
        container.SetSciencePackage(package);
        // OnTriggerEnter is called through SendMessage with a fresh BoxCollider on the container,
        // as if the container had fallen into the pipe. The next step lets the mission react.
        pipe.SendMessage("OnTriggerEnter", go.AddComponent<BoxCollider>());
        Engine.Step(1);
    }

    /// <summary>
    /// A trigger object with both of its UnityEvents created, so listeners can subscribe to them.
    /// </summary>
    private static ColliderTriggerEvent Trigger(string name) =>
        Add<ColliderTriggerEvent>(name, ("onTriggerEnter", new ColliderTriggerUnityEvent()), ("onTriggerExit", new ColliderTriggerUnityEvent()));

    [Fact]
    public void ScienceJobPaysForTheFormulaAtTheHeadOfTheWhiteboardOnly()
    {
        PlayerController player = HostPlayer(0);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        const string boardGuid = "6c1e0d4e-1a55-4f0a-9e51-7a0d2b3c4d01", pipeGuid = "6c1e0d4e-1a55-4f0a-9e51-7a0d2b3c4d02";

        // The whiteboard draws each part of the first formula with the mesh of its value.
        Mesh[] meshes = { new Mesh(), new Mesh(), new Mesh(), new Mesh() };
        // One whiteboard row of three mesh filters. Once the job starts, these show the first
        // formula, which the test reads back.
        MountainBaseScienceMachineWhiteboard.Row row = new MountainBaseScienceMachineWhiteboard.Row
        {
            liquidFilter = new GameObject().AddComponent<MeshFilter>(),
            oreFilter = new GameObject().AddComponent<MeshFilter>(),
            vegitableFilter = new GameObject().AddComponent<MeshFilter>(),
        };
        GameObject board = new GameObject("Whiteboard");
        board.SetActive(false);
        Set(board.AddComponent<GUIDComponent>(), "guidString", boardGuid);
        MountainBaseScienceMachineWhiteboard whiteboard = board.AddComponent<MountainBaseScienceMachineWhiteboard>();
        Set(whiteboard, "rows", new[] { row });
        // Each enum value i is paired with meshes[i], so Array.IndexOf on a filter's shared mesh
        // recovers the value. Liquids use three entries; ores and vegetables use four.
        Set(whiteboard, "liquidMeshDatas", Enumerable.Range(0, 3).Select(i => new ScienceLiquidMeshData { science = (ScienceLiquid)i, mesh = meshes[i] }).ToList());
        Set(whiteboard, "oreMeshDatas", Enumerable.Range(0, 4).Select(i => new ScienceOreMeshData { science = (ScienceOre)i, mesh = meshes[i] }).ToList());
        Set(whiteboard, "vegitableMeshDatas", Enumerable.Range(0, 4).Select(i => new ScienceVegitableWhiteboardData { science = (ScienceVegitable)i, mesh = meshes[i] }).ToList());
        board.SetActive(true);

        GameObject pipe = new GameObject("PipeDelivery");
        pipe.SetActive(false);
        Set(pipe.AddComponent<GUIDComponent>(), "guidString", pipeGuid);
        ColliderTriggerEvent delivery = Trigger("DeliveryTrigger");
        MountainBasePipeDelivery pipeDelivery = pipe.AddComponent<MountainBasePipeDelivery>();
        Set(pipeDelivery, "deliveryTrigger", delivery);
        Set(pipeDelivery, "enterPointTrigger", Trigger("EnterPointTrigger"));
        pipe.SetActive(true);

        RewardMoneyData pay = MoneyReward(50);
        GameObject prefab = new GameObject("ScienceMachineJob");
        prefab.SetActive(false);
        ScienceMachineJobMission mission = prefab.AddComponent<ScienceMachineJobMission>();
        // The mission finds the whiteboard and the pipe through these GUID strings, which match
        // the GUIDComponents set up above.
        Set(mission, "whiteboardGUIDStr", boardGuid);
        Set(mission, "pipeDeliveryGUIDStr", pipeGuid);
        Set(mission, "deliveredWinState", 1);
        // Completion pays the single 50-money reward, which the test later checks as money 50.
        Set(mission, "rewardsOnComplete", new RewardData[] { pay });
        Engine.AddResource("ScienceMachineJob", prefab);
        prefab.SetActive(true);
        ScienceMachineJobDispensor dispensor = Add<ScienceMachineJobDispensor>("ScienceMachineJobDispensor", ("jobMissionPrefabs", new[] { mission }));
        Engine.Step(1);

        // No callback is passed. The 70 steps let the job put its formula on the whiteboard before
        // the row is read.
        dispensor.StartJob(mission, null, player);
        Engine.Step(70);
        // The head formula is decoded from the meshes the row now displays.
        SciencePackage first = new SciencePackage
        {
            scienceLiquid = (ScienceLiquid)Array.IndexOf(meshes, row.liquidFilter.sharedMesh),
            scienceOre = (ScienceOre)Array.IndexOf(meshes, row.oreFilter.sharedMesh),
            scienceVegitable = (ScienceVegitable)Array.IndexOf(meshes, row.vegitableFilter.sharedMesh),
        };
        Assert.True(employment.IsAlreadyOnAJob());

        // Only the liquid is shifted, by one modulo 3, so the package differs from the head
        // formula in a single part and still holds a valid liquid. It must neither pay nor end the
        // job.
        Deliver(delivery, new SciencePackage { scienceLiquid = (ScienceLiquid)(((int)first.scienceLiquid + 1) % 3), scienceOre = first.scienceOre, scienceVegitable = first.scienceVegitable });
        Assert.True(employment.IsAlreadyOnAJob());
        Assert.Equal(0, employment.GetLocalMoney());

        // Delivering the head formula ends the job and pays the 50.
        Deliver(delivery, first);
        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(50, employment.GetLocalMoney());
        Assert.Empty(exceptions);
    }

    // The burger machine's output, spawned and built as the machine does: the pieces given, cooked once.
    private static ConstructedBurger Cook(IEnumerable<BurgerModularPieceMessage> pieces)
    {
        GameObject prefab = new GameObject("ConstructedBurger");
        prefab.SetActive(false);
        // The prefab gets a cooked mesh for each of the first 18 ingredient values and is
        // registered as a resource before the spawn.
        Set(prefab.AddComponent<ConstructedBurger>(), "burgerCookedMeshes",
            Enumerable.Range(0, 18).Select(i => new ConstructedBurgerMesh { ingredient = (Ingredient)i, mesh = new Mesh() }).ToArray());
        Engine.AddResource("ConstructedBurger", prefab);
        prefab.SetActive(true);

        ConstructedBurger burger = null;
        // The burger is built inside the spawn callback and the method returns it right away. The
        // callback must therefore run before SpawnNetworkPrefab returns, or null comes back.
        NetworkPrefab.SpawnNetworkPrefab(prefab, x =>
        {
            burger = x.GetComponent<ConstructedBurger>();
            burger.ConstructBurger(new HawkMessageList<BurgerModularPieceMessage>(pieces));
        }, Vector3.zero, Quaternion.identity);
        return burger;
    }

    private static IEnumerable<BurgerModularPieceMessage> Pieces(params Ingredient[] ingredients) =>
        ingredients.Select((x, i) => new BurgerModularPieceMessage { ingredient = x, heightWeight = -i });

    [Fact]
    public void BurgerOrderIsRightOnlyForTheRecipeCookedOnce()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        JobBurgerRecipeData recipe = ScriptableObject.CreateInstance<JobBurgerRecipeData>();
        // The recipe names the cooked forms from the top bun down, while the pieces below are
        // given raw, bottom bun first.
        Set(recipe, "ingredientOrder", new List<Ingredient> { Ingredient.CookedTopBun, Ingredient.CookedCheese, Ingredient.CookedBurger, Ingredient.CookedBottomBun });
        BurgerOrder order = Add<BurgerOrder>("BurgerOrder");
        order.InitializeRecipe(recipe);

        ConstructedBurger cooked = Cook(Pieces(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.Cheese, Ingredient.TopBun));
        ConstructedBurger missingCheese = Cook(Pieces(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.TopBun));
        // GetAdvanceMessage yields the cooked burger's pieces one stage further on; cooking those
        // gives the burnt set checked below.
        ConstructedBurger cookedTwice = Cook(cooked.GetAdvanceMessage());

        Assert.True(order.IsOrderCorrect(cooked));
        Assert.False(order.IsOrderCorrect(missingCheese));
        Assert.False(order.IsOrderCorrect(cookedTwice));
        // Sorted by enum value, the twice-cooked burger holds the burnt form of each of its four
        // pieces.
        Assert.Equal(new[] { Ingredient.BurntTopBun, Ingredient.BurntBottomBun, Ingredient.BurntBurger, Ingredient.BurntCheese }, cookedTwice.GetIngredients().OrderBy(x => x));
    }

    [Fact]
    public void BurntBurgerCookedAgainLeavesNoPieces()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);

        // The pieces are already burnt, so cooking them advances past the last stage.
        ConstructedBurger burnt = Cook(Pieces(Ingredient.BurntBottomBun, Ingredient.BurntBurger, Ingredient.BurntTopBun));

        // No ingredients remain, and no advance message can be built from the empty burger.
        Assert.Empty(burnt.GetIngredients());
        Assert.Empty(burnt.GetAdvanceMessage());
    }
}
