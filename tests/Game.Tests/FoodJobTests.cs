/*
 * Scenes are built from helpers that make objects inactive, fill their private fields through the
 * base class's Set, register prefabs as engine resources and only then activate them, so
 * components wake with their fields in place. Players come from the host or from split-screen
 * slots. Jobs are taken through a dispensor's StartJob callback or its counter UI, goods are moved
 * by simulated contacts, and each action is followed by a fixed count of engine steps. Outcomes
 * are read from each player's employment, the money in every MoneyBag in the scene and the base
 * class's exceptions list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Ingredient = JobBurgerRecipeData.BurgerIngredient;

/// <summary>
/// The food jobs (pizza delivery, the burger kitchen, the ice cream parlour) taken at their dispensors and paid through
/// the reward manager, and the job rules they rest on: time limits, lost goods, quitting, group jobs, one job at a
/// time, rotating and time-of-day dispensors.
/// </summary>
public class FoodJobTests : GameTest
{
    // The host's player (the start's prefabs at hand, so the player's own UI is built) with a character standing in the
    // world.
    private static PlayerController PlayerWithCharacter()
    {
        Prefabs.Register();
        // The ragdoll's parent part is its hips: the body moves with them (the start's prefab leaves them springing
        // back to their pose like the limbs, so a teleported character would snap back to where it was made).
        Set(CharacterPrefab().GetComponentInChildren<PlayerBody>(true).GetComponent<RagdollPart>(), "bParent", true);
        PlayerController player = HostPlayer(0);
        Set(player, "playerCharacterPrefab", CharacterPrefab());
        player.ServerSpawnPlayerCharacter();
        // The spawn is followed by two steps before the player is handed back, as in the local
        // player helper below.
        Engine.Step(2);
        return player;
    }

    // The save slots the joining local players picked (the game keeps them for the whole run).
    private static Dictionary<int, int> SlotPicks => (Dictionary<int, int>)typeof(LocalPlayerManager)
        .GetField("LocalPlayerPlayerSelect", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// The slot picks live in a static field of LocalPlayerManager and outlast a test, so they are
    /// cleared here before the base class tears the scene down.
    /// </summary>
    public override void Dispose()
    {
        SlotPicks.Clear();
        base.Dispose();
    }

    // Another local player (split screen) who joined on a save slot of their own, their character standing at position.
    private static PlayerController LocalPlayer(int localPlayerid, Vector3 position)
    {
        // Each local player picks the save slot entry with their own id.
        SlotPicks[localPlayerid] = localPlayerid;
        SavePlayerPersistentData save = new SavePlayerPersistentData();
        save.PostLoad();
        SaveSlotInfoData slot = SaveGameManager.Instance.GetActiveSlotData();
        // The active slot's persistent data and settings at that index are filled before the
        // player is made.
        slot.playerPersistentDatas[localPlayerid] = save;
        slot.playerSettingsData[localPlayerid] = new SavePlayerSettingsData();
        // With one argument this resolves to the base class's LocalPlayer, not to this
        // two-argument helper.
        PlayerController player = LocalPlayer(localPlayerid);
        player.ServerSpawnPlayerCharacter(CharacterPrefab(), null, position);
        Engine.Step(2);
        return player;
    }

    /// <summary>
    /// The object stays inactive while build adds components and sets fields, so none of them wakes
    /// half set up. It is then registered as a resource under name, which is how Resources.Load
    /// finds the cap by its name in the first pizza test.
    /// </summary>
    private static GameObject Prefab(string name, Action<GameObject> build)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        build(go);
        Engine.AddResource(name, go);
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Sums the money of every MoneyBag in the scene; with no bags it is 0.
    /// </summary>
    private static int Bags() => UnityEngine.Object.FindObjectsOfType<MoneyBag>().Sum(x => x.GetMoney());

    // A pizza delivery job: a pizza on the counter, an address down the road, a time limit, 25 paid on delivery
    // besides the job's money bag.
    private static T PizzaJob<T>(ulong seconds = 60) where T : PizzaDeliveryJobMission
    {
        GameObject pizzaPrefab = Prefab("Pizza", go =>
        {
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<DynamicObject>();
        });
        JobDeliveryItemData pizza = ScriptableObject.CreateInstance<JobDeliveryItemData>();
        Set(pizza, "deliveryItemPrefab", pizzaPrefab);
        Set(pizza, "deliveryItemSprite", Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero));
        RewardMoneyData pay = MoneyReward(25);

        T mission = null;
        // Prefab returns the GameObject, so the mission component is captured from inside the
        // build callback instead.
        Prefab(typeof(T).Name, go =>
        {
            mission = go.AddComponent<T>();
            // The timer is looked up on the object after T is added, not added here.
            Set(go.GetComponent<JobMissionTimer>(), "jobTimerInSeconds", seconds);
            // The address sits 100 units along x; deliveries reach it only through the simulated
            // contact in Drop, not by moving there.
            Transform address = Child(go, "Address", new Vector3(100f, 0f, 0f));
            address.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Set(mission, "deliveryEndpointTrigger", address.gameObject.AddComponent<DeliveryEndpointTrigger>());
            Set(mission, "deliveryItemSpawnPoints", new[] { Child(go, "Counter", new Vector3(0f, 1f, 2f)) });
            Set(mission, "deliveryItemsData", new[] { pizza });
            Set(mission, "rewardsOnComplete", new RewardData[] { pay });
        });
        return mission;
    }

    // The pizza shop dealing its delivery job, fitted out with whatever else its scene object holds.
    private static PizzaShopJobDispensor PizzaShop(ulong seconds = 60, bool onlyOneInstance = false, Action<GameObject> fitOut = null)
    {
        GameObject go = new GameObject("PizzaShop");
        go.SetActive(false);
        PizzaShopJobDispensor shop = go.AddComponent<PizzaShopJobDispensor>();
        // Each shop gets a pizza job prefab of its own, built afresh on every call.
        Set(shop, "jobMissionPrefabs", new[] { PizzaJob<PizzaDeliveryJobMission>(seconds) });
        Set(shop, "bOnlyAllowOneInstance", onlyOneInstance);
        Set(shop, "rewardClothesData", Uniform());
        // fitOut runs while the object is still inactive, so the GUID the tests set on the
        // dispensor's GUIDComponent is in place before it wakes.
        fitOut?.Invoke(go);
        go.SetActive(true);
        return shop;
    }

    // The shop's cap, given to whoever completes a delivery: a reward asset listed with all rewards, as the content
    // manager registers them.
    private static RewardClothesData Uniform()
    {
        // The cap prefab carries a GUIDComponent with a fixed string.
        GameObject cap = Prefab("PizzaCap", go => Set(go.AddComponent<GUIDComponent>(), "guidString", "2f6d8e0a-1b3c-4d5e-9f70-81a2b3c4d5e6"));
        // The hat is added after Prefab has activated the cap, so it was not on the object while
        // build ran.
        cap.AddComponent<ClothingHat>();
        RewardClothesData uniform = ScriptableObject.CreateInstance<RewardClothesData>();
        Set(uniform, "assetid", "5e4d3c2b-1a09-4f8e-8d7c-6b5a49382716");
        Set(uniform, "clothingPieces", new ClothingPiece[] { cap.GetComponent<ClothingHat>() });
        RewardScriptableObject all = ScriptableObject.CreateInstance<RewardScriptableObject>();
        Set(all, "rewardDatas", new RewardData[] { uniform });
        all.Register();
        return uniform;
    }

    /// <summary>
    /// The job arrives through the StartJob callback; when no job is dealt it never runs and null
    /// comes back. The as cast also gives null for a job that is not a delivery job.
    /// </summary>
    private static DeliveryJobMission TakeJob(JobDispensorBehaviour dispensor, PlayerController player)
    {
        JobMission job = null;
        dispensor.StartJob(player, x => job = x);
        Engine.Step(1);
        return job as DeliveryJobMission;
    }

    private static void Carry(DeliveryJobMission job, PlayerController player)
    {
        // The character's hand joint is made to grab the first pizza.
        player.GetPlayerCharacter().GetComponentInChildren<RagdollHandJoint>().ForceGrab(job.GetFirstDeliveryObjectInstance().gameObject, null, true);
    }

    private static void Drop(DeliveryJobMission job)
    {
        // A contact between the pizza's collider and the address trigger stands in for dropping it
        // there; two steps let the delivery be handled.
        Engine.BeginContact(job.GetFirstDeliveryObjectInstance().GetComponent<Collider>(), job.GetDeliveryEndpointTrigger().GetComponent<Collider>());
        Engine.Step(2);
    }

    /// <summary>
    /// Shared by a shop's GUIDComponent and a counter's jobDispensorGUID, which is how the counter
    /// finds its shop.
    /// </summary>
    private const string ShopGuid = "0c9a8b7d-6e5f-4a3b-8c1d-2e3f4a5b6c7d";

    // The player's press on the showing button with this label, on their own UI.
    private static void Press(PlayerController player, string label)
    {
        // Single fails when no button, or more than one, carries the label; the label also serves
        // as the assert message.
        Button button = player.GetPlayerBasedUI().GetComponentsInChildren<Button>().Single(x => x.GetComponentInChildren<Text>().text == label);
        Assert.True(button.gameObject.activeInHierarchy, label);
        button.onClick.Invoke();
        Engine.Step(2);
    }

    [Fact]
    public void PizzaTakenAtTheShopCounterAndCarriedToTheAddressPaysTheJob()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        PizzaShopJobDispensor shop = PizzaShop(fitOut: go => Set(go.GetComponent<GUIDComponent>(), "guidString", ShopGuid));
        JobDispensorActionInteract counter = Add<JobDispensorActionInteract>("Counter", ("jobDispensorGUID", ShopGuid));
        Engine.Step(1);

        // Entering the counter brings up the offer on the player's own UI, which Accept takes.
        counter.RequestEnter(player);
        Engine.Step(2);
        Press(player, "Accept");
        DeliveryJobMission job = Assert.IsType<PizzaDeliveryJobMission>(employment.GetActiveJob());

        // Thrown in without being held, it does not count.
        Drop(job);
        Assert.True(employment.IsAlreadyOnAJob());

        Carry(job, player);
        Drop(job);

        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(25, employment.GetLocalMoney());
        // The reward's 25 goes to the player's local money; the money bags in the scene hold 40
        // besides.
        Assert.Equal(40, Bags());
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(Resources.Load<GameObject>("PizzaCap").GetComponent<ClothingHat>()));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void JobInformationWithFewerPizzasThanTrackedReplacesTheTrackedList()
    {
        // Assert.True and Assert.False on Unity objects go through Unity's bool conversion: true
        // for a live object, false for null or destroyed.
        DeliveryJobMission job = TakeJob(PizzaShop(), PlayerWithCharacter());
        Assert.NotNull(job.GetFirstDeliveryObjectInstance());
        HawkNetWriter noPizzas = new HawkNetWriter();
        // The message body is a single zero byte; deserializing it leaves no first delivery
        // object.
        noPizzas.Write((byte)0);

        job.GetJobInformationMessage().Deserialize(new HawkNetReader(noPizzas.AsArraySegment()));

        Assert.Null(job.GetFirstDeliveryObjectInstance());
    }

    public enum Failure { OutOfTime, PizzaLost, Quit }

    [Theory]
    [InlineData(Failure.OutOfTime)]
    [InlineData(Failure.PizzaLost)]
    [InlineData(Failure.Quit)]
    public void FailedPizzaJobPaysNothingAndFreesThePlayerAndTheShop(Failure failure)
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        // Two seconds on the clock, and a shop that deals only one job at a time.
        PizzaShopJobDispensor shop = PizzaShop(seconds: 2, onlyOneInstance: true, go => Set(go.GetComponent<GUIDComponent>(), "guidString", ShopGuid));
        JobDispensorActionInteract counter = Add<JobDispensorActionInteract>("Counter", ("jobDispensorGUID", ShopGuid));
        Engine.Step(1);
        DeliveryJobMission job = TakeJob(shop, player);
        HawkNetworkBehaviour pizza = job.GetFirstDeliveryObjectInstance();
        Carry(job, player);
        // While the carried pizza's job runs, the one-instance shop deals no other.
        Assert.False(shop.IsAllowedDispenseJob());

        if (failure == Failure.OutOfTime)
        {
            // At 24 steps to 0.4 s, as noted below, 110 steps stay inside the 2 s limit; the
            // further 20 steps pass it.
            Engine.Step(110);
            Assert.True(employment.IsAlreadyOnAJob());
            Engine.Step(10);
        }
        else if (failure == Failure.PizzaLost)
            UnityEngine.Object.Destroy(pizza.gameObject);
        else
        {
            // In the Quit case the counter, entered while on the job, is answered with Yes.
            counter.RequestEnter(player);
            Engine.Step(2);
            Press(player, "Yes");
        }
        Engine.Step(10);

        Assert.False(employment.IsAlreadyOnAJob());
        // Neither local money nor money bags got anything.
        Assert.Equal(0, employment.GetLocalMoney() + Bags());
        Assert.False(pizza);
        Assert.Empty(shop.GetServerActiveJobs());
        Assert.True(shop.IsAllowedDispenseJob());
        // The freed shop deals again.
        Assert.True(TakeJob(shop, player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PizzaJobTakesThePlayersNearbyAndPaysEachWhoStaysToTheEnd()
    {
        PlayerController taker = PlayerWithCharacter();
        PizzaShopJobDispensor shop = PizzaShop();
        // The two local players stand about 42.4 and 60 units from the origin; only the nearer is
        // taken onto the job.
        PlayerController quitter = LocalPlayer(1, new Vector3(30f, 0f, 30f));
        PlayerController faraway = LocalPlayer(2, new Vector3(0f, 0f, 60f));
        Engine.Step(1);

        DeliveryJobMission job = TakeJob(shop, taker);
        Assert.Same(job, quitter.GetPlayerControllerEmployment().GetActiveJob());
        Assert.False(faraway.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        // The quitter leaves and the job stays with the taker.
        job.QuitJob(quitter);
        Engine.Step(2);
        Assert.Same(job, taker.GetPlayerControllerEmployment().GetActiveJob());
        Carry(job, taker);
        Drop(job);

        // Only the taker, who stayed to the delivery, is paid; the quitter and the player left out
        // get nothing.
        Assert.Equal(new[] { 25, 0, 0 }, new[] { taker, quitter, faraway }.Select(x => x.GetPlayerControllerEmployment().GetLocalMoney()));
        Assert.Equal(40, Bags());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RotatingShopsHandOnAfterACompletedJobOrAFailedOneThatNeedNotBeCompleted()
    {
        PlayerController player = PlayerWithCharacter();
        PizzaShopJobDispensor first = PizzaShop(), second = PizzaShop(seconds: 1);
        // Without a random start the rotation begins at the first entry, whose job has to be
        // completed before it hands on.
        Add<OrderedJobSystem>("OrderedJobSystem", ("bRandomStart", false), ("orderedDispensors", new[]
        {
            new JobDispensorOrder { dispensorInstance = first, bRequiredCompletion = true },
            new JobDispensorOrder { dispensorInstance = second },
        }));
        Engine.Step(1);
        bool[] Open() => new[] { first.gameObject.activeSelf, second.gameObject.activeSelf };
        Assert.Equal(new[] { true, false }, Open());

        // Quitting a job that needs completion leaves the rotation where it was.
        TakeJob(first, player).QuitJob(player);
        Engine.Step(2);
        Assert.Equal(new[] { true, false }, Open());

        DeliveryJobMission job = TakeJob(first, player);
        Carry(job, player);
        // Completing the first shop's job closes it and opens the second.
        Drop(job);
        Assert.Equal(new[] { false, true }, Open());

        // The second shop's job has a 1 s limit, so 70 steps run it out. Its failure still hands
        // on, since that entry needs no completion, and with two entries the rotation wraps back
        // to the first.
        TakeJob(second, player);
        Engine.Step(70);
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { true, false }, Open());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RotationOfOneShopWithARandomStartOpensThatShopAndDealsItsJob()
    {
        PlayerController player = PlayerWithCharacter();
        PizzaShopJobDispensor shop = PizzaShop();
        // With a single entry a random start has only that shop to open.
        Add<OrderedJobSystem>("OrderedJobSystem", ("bRandomStart", true), ("orderedDispensors", new[]
        {
            new JobDispensorOrder { dispensorInstance = shop },
        }));
        Engine.Step(1);

        Assert.True(shop.gameObject.activeSelf);
        Assert.True(TakeJob(shop, player));
        Assert.Empty(exceptions);
    }

    // The world's day-night cycle, at this time of day (0 morning, 90 midday, 180 evening, 270 midnight).
    private static DayNightCycle Clock(float timeOfDay)
    {
        // The clock needs a skybox material and a light transform; one step starts it before the
        // time is set, and two more let the change settle.
        DayNightCycle clock = Add<DayNightCycle>("DayNightCycle", ("skyBoxMaterialShared", new Material(Shader.Find("Standard"))),
            ("lightTransform", new GameObject("Sun").transform));
        Engine.Step(1);
        clock.SetTimeOfDay(timeOfDay);
        Engine.Step(2);
        return clock;
    }

    [Fact]
    public void ShopWithOpeningHoursDealsJobsOnlyWithinThem()
    {
        PlayerController player = PlayerWithCharacter();
        PizzaShopJobDispensor shop = PizzaShop(fitOut: go =>
        {
            JobDispensorEnableTimeOfDay hours = go.AddComponent<JobDispensorEnableTimeOfDay>();
            // Start at 300 and end at 60 wrap past 0, so the hours run from before midnight into
            // the morning: 200 falls outside them and 30 inside.
            Set(hours, "timeOfDayStart", 300f);
            Set(hours, "timeOfDayEnd", 60f);
        });
        DayNightCycle clock = Clock(200f);

        Assert.False(shop.IsAllowedDispenseJob());
        // A closed shop deals nothing and the callback never runs.
        Assert.Null(TakeJob(shop, player));

        clock.SetTimeOfDay(30f);
        Engine.Step(2);
        Assert.True(shop.IsAllowedDispenseJob());
        Assert.True(TakeJob(shop, player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PizzaShopSendsOneUFODeliveryAtATimeAroundMidnight()
    {
        PlayerController first = PlayerWithCharacter();
        // The second player stands 80 units away, further than the 60 that kept a player off a
        // pizza job above, so they are not drawn into the first job.
        PlayerController second = LocalPlayer(1, new Vector3(0f, 0f, 80f));
        UFOPizzaDeliveryJobMission ufo = PizzaJob<UFOPizzaDeliveryJobMission>();
        PizzaShopJobDispensor shop = PizzaShop(fitOut: go => Set(go.GetComponent<PizzaShopJobDispensor>(), "ufoDeliveryJobMission", ufo));
        // 275 is just past midnight on the clock's scale.
        Clock(275f);

        DeliveryJobMission job = Assert.IsType<UFOPizzaDeliveryJobMission>(TakeJob(shop, first));
        // With the UFO job taken, the next player is dealt the ordinary pizza job.
        Assert.IsType<PizzaDeliveryJobMission>(TakeJob(shop, second));
        int failed = 0;
        shop.onServerJobFailed += (x, y) => failed++;

        // Delivered, the UFO flies off (its End animation) before the job goes.
        Carry(job, first);
        Drop(job);
        // Delivered and paid, the UFO job is still in the scene and has not been counted as
        // failed.
        Engine.Step(30);
        Assert.Equal(25, first.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Equal(0, failed);
        Assert.True(job);
        // Sent by name, standing in for the event at the end of the UFO's animation; after it the
        // job is gone without ever counting as failed.
        job.SendMessage("FinalizeDestroyJob");
        Engine.Step(70);
        Assert.False(job);
        Assert.Equal(0, failed);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Shared by the burger machine's GUIDComponent and the job's burgerOmaticGuidStr, which is how
    /// the job finds the machine.
    /// </summary>
    private const string OmaticGuid = "3d0c7f0a-8a39-4c3e-9d5e-5b1b2f6e7a01";

    // The kitchen: the burger machine (its tray at the origin) and the burger job dealt at its dispensor, one recipe
    // for every order.
    private static BurgerJobDispensor Kitchen(JobBurgerRecipeData recipe)
    {
        GameObject burgerPrefab = Prefab("ConstructedBurger", go =>
        {
            go.AddComponent<Rigidbody>();
            // One cooked mesh for each ingredient value 0 through 17.
            Set(go.AddComponent<ConstructedBurger>(), "burgerCookedMeshes",
                Enumerable.Range(0, 18).Select(i => new ConstructedBurgerMesh { ingredient = (Ingredient)i, mesh = new Mesh() }).ToArray());
        });
        GameObject machine = new GameObject("BurgerOmatic");
        // The machine stays inactive while its GUID, prefab and transforms are set.
        machine.SetActive(false);
        Set(machine.AddComponent<GUIDComponent>(), "guidString", OmaticGuid);
        BurgerOmatic omatic = machine.AddComponent<BurgerOmatic>();
        Set(omatic, "constructedBurgerPrefab", burgerPrefab.GetComponent<ConstructedBurger>());
        Set(omatic, "spawnTransform", Child(machine, "Out", new Vector3(0f, 0f, 3f)));
        // The tray sits at the origin, where Cook stacks its raw pieces; burgers come out at (0,
        // 0, 3).
        Set(omatic, "collisionTransform", Child(machine, "Tray", Vector3.zero));
        machine.SetActive(true);

        BurgerJobMission job = null;
        Prefab("BurgerJob", go =>
        {
            job = go.AddComponent<BurgerJobMission>();
            Set(job, "burgerOmaticGuidStr", OmaticGuid);
            Set(job, "potentialOrders", new[] { recipe });
            // Five order slots, so a shift runs to five orders.
            Set(job, "orders", Enumerable.Range(0, 5).Select(i => Child(go, "Order" + i, Vector3.zero).gameObject.AddComponent<BurgerOrder>()).ToArray());
            // Four entries with the last two null; the two workers land on the first two, as the
            // first burger test checks.
            Set(job, "playerEnterSpawns", new[] { Child(go, "Enter", new Vector3(0f, 0f, -2f)), Child(go, "Enter", new Vector3(2f, 0f, -2f)), null, null });
            Set(job, "playerExitSpawns", new[] { Child(go, "Exit", new Vector3(20f, 0f, 0f)), Child(go, "Exit", new Vector3(20f, 0f, 3f)), null, null });
            // The plate trigger at (0, 0, 5) is where Serve makes its contact.
            Transform plate = Child(go, "Plate", new Vector3(0f, 0f, 5f));
            plate.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Set(job, "plateTriggerEvent", plate.gameObject.AddComponent<ColliderTriggerEvent>());
        });
        return Add<BurgerJobDispensor>("BurgerJobDispensor", ("jobMissionPrefabs", new[] { job }));
    }

    // Raw pieces stacked in the machine's tray (bottom first), cooked by one press; the burger comes out.
    private static ConstructedBurger Cook(params Ingredient[] stack)
    {
        for (int i = 0; i < stack.Length; i++)
        {
            Ingredient ingredient = stack[i];
            // Each ingredient registers its own piece prefab under its name.
            GameObject piece = Prefab("Piece" + ingredient, go =>
            {
                go.AddComponent<SphereCollider>().radius = 0.2f;
                go.AddComponent<Rigidbody>();
                Set(go.AddComponent<BurgerModularPiece>(), "ingredient", ingredient);
            });
            // Pieces stack 0.1 apart upward from the origin, the tray's position, the first at the
            // bottom.
            NetworkPrefab.SpawnNetworkPrefab(piece, null, new Vector3(0f, 0.1f * i, 0f), Quaternion.identity);
        }
        // A step before the press lets the machine see the stacked pieces.
        Engine.Step(1);
        BurgerOmatic omatic = UnityEngine.Object.FindObjectOfType<BurgerOmatic>();
        ConstructedBurger burger = null;
        // The handler is attached only around this press, so only this burger is caught; setting
        // the event to null afterwards clears every handler on it, not only this one. With no
        // burger made, null is returned.
        omatic.onBurgerCreated += x => burger = x;
        omatic.Use();
        omatic.onBurgerCreated = null;
        Engine.Step(1);
        return burger;
    }

    private static void Serve(BurgerJobMission job, ConstructedBurger burger)
    {
        Engine.BeginContact(burger.GetComponentInChildren<Collider>(), job.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>());
        // 100 steps give the served order time to be judged and the next one shown.
        Engine.Step(100);
    }

    private static JobBurgerRecipeData CheeseBurger()
    {
        JobBurgerRecipeData recipe = ScriptableObject.CreateInstance<JobBurgerRecipeData>();
        // The recipe lists its cooked layers top bun first, the reverse of the bottom-first raw
        // stacks the tests cook for a right order: BottomBun, RawBurger, Cheese, TopBun.
        Set(recipe, "ingredientOrder", new List<Ingredient> { Ingredient.CookedTopBun, Ingredient.CookedCheese, Ingredient.CookedBurger, Ingredient.CookedBottomBun });
        return recipe;
    }

    [Fact]
    public void BurgerShiftOfFiveRightOrdersPaysEveryWorkerFiveAnOrderAtTheirExit()
    {
        PlayerController player = PlayerWithCharacter();
        // The partner stands 5 units away and is taken onto the shift with the player.
        PlayerController partner = LocalPlayer(1, new Vector3(5f, 0f, 0f));
        BurgerJobDispensor dispensor = Kitchen(CheeseBurger());
        Engine.Step(1);
        PlayerController[] workers = { player, partner };

        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        Engine.Step(1);
        BurgerJobMission job = Assert.IsType<BurgerJobMission>(started);
        Assert.All(workers, x => Assert.Same(job, x.GetPlayerControllerEmployment().GetActiveJob()));
        // Sorted by x, since which worker lands on which enter spawn is left open.
        Assert.Equal(new[] { new Vector3(0f, 0f, -2f), new Vector3(2f, 0f, -2f) }, workers.Select(x => x.GetPlayerCharacter().GetCenterFeetPosition()).OrderBy(x => x.x));

        for (int i = 0; i < 5; i++)
            Serve(job, Cook(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.Cheese, Ingredient.TopBun));

        Assert.All(workers, x => Assert.False(x.GetPlayerControllerEmployment().IsAlreadyOnAJob()));
        Assert.Equal(new[] { new Vector3(20f, 0f, 0f), new Vector3(20f, 0f, 3f) }, workers.Select(x => x.GetPlayerCharacter().GetCenterFeetPosition()).OrderBy(x => x.z));
        // Five right orders at five each give every worker's bag 25.
        Assert.Equal(new[] { 25, 25 }, UnityEngine.Object.FindObjectsOfType<MoneyBag>().Select(x => x.GetMoney()));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BurgerShiftWithAWrongOrderFailsButPaysTheRightOnes()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        BurgerJobDispensor dispensor = Kitchen(CheeseBurger());
        Engine.Step(1);
        JobMission started = null;
        // Here started is cast straight after StartJob, with no step between.
        dispensor.StartJob(player, x => started = x);
        BurgerJobMission job = (BurgerJobMission)started;

        // No cheese, so this first order is wrong.
        Serve(job, Cook(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.TopBun));
        for (int i = 0; i < 4; i++)
            Serve(job, Cook(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.Cheese, Ingredient.TopBun));

        Assert.False(employment.IsAlreadyOnAJob());
        // Only the four right orders pay: 4 × 5 = 20.
        Assert.Equal(20, Bags());
        Assert.Equal(new Vector3(20f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BurgerShiftServedInQuickSuccessionCompletesWhenEveryOrderIsRight()
    {
        PlayerController player = PlayerWithCharacter();
        BurgerJobDispensor dispensor = Kitchen(CheeseBurger());
        Engine.Step(1);
        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        BurgerJobMission job = (BurgerJobMission)started;
        int completed = 0, failed = 0;
        job.onServerJobCompleted += () => completed++;
        job.onServerJobFailed += () => failed++;

        // All five burgers are cooked before any is served.
        ConstructedBurger[] burgers = Enumerable.Range(0, 5).Select(i => Cook(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.Cheese, Ingredient.TopBun)).ToArray();
        Collider plate = job.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();
        foreach (ConstructedBurger burger in burgers)
        {
            Engine.BeginContact(burger.GetComponentInChildren<Collider>(), plate);
            // At 24 steps each, the next burger lands before the next order is on show, and the
            // shift must still count every one.
            Engine.Step(24); // 0.4 s, before the next order is shown
        }
        Engine.Step(100);

        // Completed exactly once and never failed, with 25 for the five orders.
        Assert.Equal(1, completed);
        Assert.Equal(0, failed);
        Assert.Equal(25, Bags());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BurgerWorkerWhoQuitsIsPaidWhatTheyEarnedAtTheExit()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        BurgerJobDispensor dispensor = Kitchen(CheeseBurger());
        Engine.Step(1);
        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        BurgerJobMission job = (BurgerJobMission)started;

        Serve(job, Cook(Ingredient.BottomBun, Ingredient.RawBurger, Ingredient.Cheese, Ingredient.TopBun));
        job.QuitJob(player);
        Engine.Step(10);

        Assert.False(employment.IsAlreadyOnAJob());
        // The one order served before quitting pays 5 at the exit.
        Assert.Equal(5, Bags());
        Assert.Equal(new Vector3(20f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PlayerOnAJobIsDealtNoOther()
    {
        PlayerController player = PlayerWithCharacter();
        PizzaShopJobDispensor shop = PizzaShop();
        BurgerJobDispensor kitchen = Kitchen(CheeseBurger());
        Engine.Step(1);
        DeliveryJobMission job = TakeJob(shop, player);

        // The player's active job blocks both dispensors, so neither callback runs.
        Assert.Null(TakeJob(shop, player));
        Assert.Null(TakeJob(kitchen, player));
        Assert.Same(job, player.GetPlayerControllerEmployment().GetActiveJob());
        // Only the first job exists in the scene.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<JobMission>());
    }

    private static IceCreamScriptableObject Flavour(Color color)
    {
        ColorScriptableObject colorData = ScriptableObject.CreateInstance<ColorScriptableObject>();
        Set(colorData, "color", color);
        IceCreamScriptableObject flavour = ScriptableObject.CreateInstance<IceCreamScriptableObject>();
        Set(flavour, "colorData", colorData);
        return flavour;
    }

    private static IceCreamJobOrderScriptableObject Order(params Color[] scoops)
    {
        IceCreamJobOrderScriptableObject order = ScriptableObject.CreateInstance<IceCreamJobOrderScriptableObject>();
        // One flavour per scoop colour, in the order given.
        order.scoopData = scoops.Select(Flavour).ToArray();
        return order;
    }

    // The ice cream parlour in the freemode world: the cone machine, and the job (two orders on show, the serving
    // hatch, one place to start and one to leave) dealt at its dispensor.
    private static IceCreamJobDispensor Parlour(int orders, params IceCreamJobOrderScriptableObject[] types)
    {
        // The freemode gamemode is added before the parlour's parts.
        Add<FreemodeGamemode>("FreemodeGamemode");
        GameObject cone = Prefab("Cone", go =>
        {
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<DynamicObject>();
            Set(go.AddComponent<IceCreamBucket>(), "detectorAnchor", Child(go, "Top", new Vector3(0f, 0.5f, 0f)));
        });
        GameObject machine = new GameObject("ConeOMatic");
        machine.SetActive(false);
        Set(machine.AddComponent<GUIDComponent>(), "guidString", "8a0b6c1d-2e3f-4a5b-8c7d-9e0f1a2b3c01");
        IceCreamBucketMachine coneMachine = machine.AddComponent<IceCreamBucketMachine>();
        Set(coneMachine, "bucketPrefab", cone);
        // Cones come out at (-10, 0, 0), which is also where the sauce machine's nozzle is placed
        // in the sauce test.
        Set(coneMachine, "spawnTransform", Child(machine, "Out", new Vector3(-10f, 0f, 0f)));
        machine.SetActive(true);

        IceCreamJobMission job = null;
        Prefab("IceCreamJob", go =>
        {
            job = go.AddComponent<IceCreamJobMission>();
            Set(job, "maxOrders", orders);
            Set(job, "typesOfIceCream", types);
            Transform hatch = Child(go, "Hatch", new Vector3(-10f, 0f, 10f));
            hatch.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Set(job, "deliveryTrigger", hatch.gameObject.AddComponent<ColliderTriggerEvent>());
            IceCreamOrderDisplay display = Child(go, "Display", Vector3.zero).gameObject.AddComponent<IceCreamOrderDisplay>();
            // Two display slots: with more orders than that, the rest wait until a shown one is
            // served.
            Set(display, "orderDisplayOrders", Enumerable.Range(0, 2).Select(i => Child(display.gameObject, "Order" + i, Vector3.zero).gameObject.AddComponent<IceCreamOrderDisplayOrder>()).ToArray());
            Set(job, "orderDisplay", display);
            Set(job, "spawnPoints", new[] { Child(go, "Counter", new Vector3(-10f, 0f, 5f)).gameObject.AddComponent<PlayerCharacterSpawnPoint>() });
            Set(job, "exitPoints", new[] { Child(go, "Door", new Vector3(-30f, 0f, 0f)).gameObject.AddComponent<PlayerCharacterSpawnPoint>() });
        });
        return Add<IceCreamJobDispensor>("IceCreamJobDispensor", ("jobMissionPrefabs", new[] { job }));
    }

    // A cone from the machine with these scoops put in it.
    private static IceCreamBucket Cone(params IceCreamData[] scoops)
    {
        UnityEngine.Object.FindObjectOfType<IceCreamBucketMachine>().Use();
        // The last IceCreamBucket found is taken as the cone just made.
        IceCreamBucket cone = UnityEngine.Object.FindObjectsOfType<IceCreamBucket>().Last();
        GameObject scoopPrefab = Prefab("Scoop", go =>
        {
            go.AddComponent<SphereCollider>().radius = 0.1f;
            go.AddComponent<Rigidbody>();
            go.AddComponent<IceCreamScoop>();
            go.AddComponent<IceCreamScoopRenderer>();
        });
        foreach (IceCreamData scoop in scoops)
        {
            // Each scoop's data is set from the spawn callback, and the scoop appears 0.5 above
            // the cone.
            NetworkPrefab.SpawnNetworkPrefab(scoopPrefab, x => x.GetComponent<IceCreamScoopRenderer>().SetIceCreamData(scoop, true),
                cone.transform.position + new Vector3(0f, 0.5f, 0f), Quaternion.identity);
        }
        Engine.Step(1);
        return cone;
    }

    // The cone handed through the hatch.
    private static void Serve(IceCreamJobMission job, IceCreamBucket cone)
    {
        Engine.BeginContact(cone.GetComponent<Collider>(), job.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>());
        // 40 steps let the hatch judge the cone and remove it.
        Engine.Step(40);
    }

    /// <summary>
    /// Each colour becomes a scoop with only its colour set and no sauce.
    /// </summary>
    private static void Hand(IceCreamJobMission job, params Color[] scoops) =>
        Serve(job, Cone(scoops.Select(x => new IceCreamData { iceCreamColor = x }).ToArray()));

    [Fact]
    public void IceCreamOrdersServedRightPayPerOrderAtTheDoor()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        IceCreamJobDispensor dispensor = Parlour(3, Order(Color.white, Color.red));
        Engine.Step(2);

        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        Engine.Step(1);
        IceCreamJobMission job = Assert.IsType<IceCreamJobMission>(started);
        Assert.True(employment.IsAlreadyOnAJob());
        Assert.Equal(new Vector3(-10f, 0f, 5f), player.GetPlayerCharacter().GetCenterFeetPosition());

        // Three orders, two on show at a time: the first one served is replaced by the third.
        Hand(job, Color.red, Color.white);
        // The order is white then red, yet the first cone, red then white, is paid too: 15 at the
        // end is five for each of the three orders.
        Hand(job, Color.white, Color.red);
        Assert.True(employment.IsAlreadyOnAJob());
        Hand(job, Color.white, Color.red);

        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(new Vector3(-30f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Equal(15, Bags());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void IceCreamWrongConeIsThrownAwayUnpaidAndQuittingPaysTheOrdersServed()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        IceCreamJobDispensor dispensor = Parlour(2, Order(Color.white, Color.red));
        Engine.Step(2);
        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        IceCreamJobMission job = (IceCreamJobMission)started;

        // Two white scoops and a lone red both miss the order; red then white fills it.
        Hand(job, Color.white, Color.white);
        Hand(job, Color.red);
        Hand(job, Color.red, Color.white);
        Assert.True(employment.IsAlreadyOnAJob());
        // Wrong cones and the right one have all left the scene.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<IceCreamBucket>());
        job.QuitJob(player);
        Engine.Step(10);

        Assert.False(employment.IsAlreadyOnAJob());
        // Only the one order filled pays, 5 at the door.
        Assert.Equal(5, Bags());
        Assert.Equal(new Vector3(-30f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SauceMachineTopsTheScoopsInItsReachThatHaveNoneAndTheOrderWantsTheRightSauce()
    {
        PlayerController player = PlayerWithCharacter();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Color chocolate = new Color(0.4f, 0.2f, 0.1f), caramel = new Color(0.8f, 0.5f, 0.2f);
        IceCreamJobOrderScriptableObject order = Order(Color.white);
        order.sauceData = Flavour(chocolate);
        IceCreamJobDispensor dispensor = Parlour(1, order);
        // The machine's one custom adds a chocolate sauce; its nozzle at (-10, 0, 0) reaches cones
        // where the cone machine puts them out.
        IceCreamCustomMachine sauce = Add<IceCreamCustomMachine>("SauceMachine",
            ("customsData", new[] { new IceCreamCustomData { iceCreamData = new IceCreamData { bHasSauce = true, iceCreamSauceColor = chocolate } } }));
        Set(sauce, "collisionTransform", Child(sauce.gameObject, "Nozzle", new Vector3(-10f, 0f, 0f)));
        Engine.Step(2);
        JobMission started = null;
        dispensor.StartJob(player, x => started = x);
        IceCreamJobMission job = (IceCreamJobMission)started;

        // Use starts the pour; the two messages stand in for the animation's particle and end
        // events, with 70 steps between them.
        void Pour()
        {
            sauce.Use(0);
            Engine.Step(1);
            sauce.SendMessage("Animation_Play_Particle");
            Engine.Step(70);
            sauce.SendMessage("Animation_End");
        }

        // A plain white cone with no sauce does not fill an order that wants chocolate.
        Hand(job, Color.white);
        IceCreamBucket caramelCone = Cone(new IceCreamData { iceCreamColor = Color.white, bHasSauce = true, iceCreamSauceColor = caramel });
        // The caramel cone already has sauce, so the pour leaves it caramel and the order stays
        // open.
        Pour();
        Serve(job, caramelCone);
        Assert.True(employment.IsAlreadyOnAJob());

        IceCreamBucket cone = Cone(new IceCreamData { iceCreamColor = Color.white });
        // This cone has no sauce, so the pour gives it chocolate, which fills the single order and
        // ends the job with 5 paid.
        Pour();
        Serve(job, cone);

        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(5, Bags());
        Assert.Empty(exceptions);
    }
}
