/*
 * Drives each kind of job through its whole course on a stepped engine, from handing it out to
 * paying or failing it. Helpers build each prefab in memory while it is inactive, register it as a
 * resource by name, and activate it only when it is complete. StartJob then has the matching
 * dispensor hand the job to the host player. Each test simulates contacts, grabs, button presses
 * and time passing with Engine.Step, then checks the player's employment, the money bags lying in
 * the scene and the money credited on completion. Player() must run first in every test that takes
 * a job, because it registers the prefabs and hosts the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Engine.Step counts frames; the timings below read 60 steps as one second, as the hydrant's 60 *
/// 14 does for fourteen seconds. Every test ends by requiring the inherited exceptions collection
/// to be empty.
/// </summary>
public class ServiceJobTests : GameTest
{
    // The host's player, with the start's prefabs and content registered; it stands in the world as a plain body or,
    // where a job seats it, as its character. The job pays money bags to where it stands.
    private static PlayerController Player(bool character = false)
    {
        // Registration comes before hosting so the start's prefabs can be looked up once the
        // player exists.
        Prefabs.Register();
        PlayerController player = HostPlayer(0);
        // The steps after hosting and after placing the body let each spawn settle before the test
        // continues.
        Engine.Step(10);
        if (character)
            player.ServerSpawnPlayerCharacter();
        else
            player.SetPlayerTransform(new GameObject("PlayerBody").transform);
        Engine.Step(10);
        return player;
    }

    /// <summary>
    /// Lists every MoneyBag in the scene by amount, lowest first, so payouts compare without
    /// depending on spawn order. For example, two bags of 40 give { 40, 40 }, and no bags give an
    /// empty array.
    /// </summary>
    private static int[] Paid() => UnityEngine.Object.FindObjectsOfType<MoneyBag>().Select(x => x.GetMoney()).OrderBy(x => x).ToArray();

    /// <summary>
    /// A blank 64x64 sprite whose pivot is at the corner. The lamp case below shows that a delivery
    /// item without one is not spawned.
    /// </summary>
    private static Sprite Icon() => Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero);

    // A player's hand takes hold of the object (the ragdoll itself is not built).
    private static void Hold(GrabStat grabbed)
    {
        GameObject body = new GameObject("Ragdoll");
        // The body stays inactive, so PlayerCharacter and the hand joint are only added and never
        // enabled. OnPlayerArmGrab receives just the two references.
        body.SetActive(false);
        PlayerCharacter character = body.AddComponent<PlayerCharacter>();
        // The hand joint sits on an arm child, as it would on a built ragdoll.
        RagdollHandJoint hand = Child<RagdollUpperArm>(body, "Arm").gameObject.AddComponent<RagdollHandJoint>();
        grabbed.OnPlayerArmGrab(character, hand);
    }

    // A job's prefab: the mission on its root, children made by the caller, registered so it can be spawned.
    private static T Prefab<T>(string name, Action<GameObject> build = null, params (string field, object value)[] fields) where T : JobMission
    {
        GameObject go = new GameObject(name);
        // The object stays inactive while children, the mission and its fields are added, so
        // nothing is enabled half-built.
        go.SetActive(false);
        // The build callback runs before the mission exists, so callers hand back the children it
        // makes through captured locals. Fields that point at those children are set after Prefab
        // returns.
        build?.Invoke(go);
        T mission = go.AddComponent<T>();
        // Each (field, value) pair is written by name onto the mission with Set.
        foreach ((string field, object value) in fields)
            Set(mission, field, value);
        // Registering under the given name lets a dispensor spawn the job by that name.
        Engine.AddResource(name, go);
        go.SetActive(true);
        return mission;
    }

    private static T Child<T>(GameObject parent, string name, Vector3 position = default) where T : Component
    {
        GameObject go = new GameObject(name);
        // Passing false keeps the local transform, so position is relative to the parent; it
        // defaults to the parent's origin.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = position;
        return go.AddComponent<T>();
    }

    // A delivery job's prefab: one item to carry from its spawn to the drop-off 40 away.
    private static T DeliveryJob<T>(string name, params (string field, object value)[] fields) where T : DeliveryJobMission
    {
        // The carried item is a network prop registered as the job's name plus "Item"; its data
        // pairs that prefab with a sprite.
        GameObject item = Prop(name + "Item");
        JobDeliveryItemData data = ScriptableObject.CreateInstance<JobDeliveryItemData>();
        Set(data, "deliveryItemPrefab", item);
        Set(data, "deliveryItemSprite", Icon());
        // Both are filled in by the build callback and assigned to the mission once Prefab has
        // returned.
        DeliveryEndpointTrigger endpoint = null;
        Transform spawn = null;
        T prefab = Prefab<T>(name, go =>
        {
            // The drop-off is a trigger box 40 along z from the job's root, and the item spawn
            // sits at the root.
            BoxCollider dropOff = Child<BoxCollider>(go, "DropOff", new Vector3(0, 0, 40));
            dropOff.isTrigger = true;
            endpoint = dropOff.gameObject.AddComponent<DeliveryEndpointTrigger>();
            spawn = Child<Transform>(go, "ItemSpawn");
        }, fields);
        // Each array holds one entry, so the job has one item, one spawn point and one drop-off.
        Set(prefab, "deliveryItemsData", new[] { data });
        Set(prefab, "deliveryItemSpawnPoints", new[] { spawn });
        Set(prefab, "deliveryEndpointTrigger", endpoint);
        return prefab;
    }

    // The item is carried (or pushed) into the drop-off.
    private static void Deliver(JobMission job, bool held)
    {
        // The cast limits this helper to delivery jobs.
        DeliveryJobMission delivery = (DeliveryJobMission)job;
        // Only the first spawned item is moved, which covers every one-item job built by
        // DeliveryJob.
        HawkNetworkBehaviour item = delivery.GetFirstDeliveryObjectInstance();
        if (held)
            Hold(item.GetComponent<GrabStat>());
        // The contact stands for the item entering the drop-off trigger; the 70 steps give the job
        // time to finish and pay.
        Engine.BeginContact(item.GetComponent<Collider>(), delivery.GetDeliveryEndpointTrigger().GetComponent<Collider>());
        Engine.Step(70);
    }

    [Fact]
    public void FurnitureCarriedToTheDropOffCompletesTheDeliveryAndPaysTheMoneyBag()
    {
        PlayerController player = Player();
        JobMission job = StartJob<FurnitureDeliveryJobDispensor>(DeliveryJob<FurnitureDeliveryJobMission>("FurnitureJob"), player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());
        // The sofa is captured before delivery so the later Assert.False can confirm it was
        // destroyed; Unity's bool operator treats a destroyed object as false.
        HawkNetworkBehaviour sofa = ((DeliveryJobMission)job).GetFirstDeliveryObjectInstance();
        // The sofa and the drop-off are marked on the player's screen.
        Assert.Equal(2, player.GetPlayerBasedUI().GetComponentsInChildren<UIPlayerBasedWorldIcon>().Length);

        // Pushed in without a player holding it, it does not count.
        Deliver(job, false);
        Assert.True(employment.IsAlreadyOnAJob());

        Deliver(job, true);
        Assert.False(employment.IsAlreadyOnAJob());
        Assert.False(sofa);
        Assert.Empty(player.GetPlayerBasedUI().GetComponentsInChildren<UIPlayerBasedWorldIcon>());
        // The prefab sets no reward, and one bag of 40 is paid.
        Assert.Equal(new[] { 40 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DeliveryItemListedAfterOneLeftUnfinishedIsStillMarked()
    {
        PlayerController player = Player();
        FurnitureDeliveryJobMission prefab = DeliveryJob<FurnitureDeliveryJobMission>("FurnitureJob");
        // The first slot's lamp has no icon yet, so only the sofa after it is spawned.
        JobDeliveryItemData lamp = ScriptableObject.CreateInstance<JobDeliveryItemData>();
        Set(lamp, "deliveryItemPrefab", Prop("LampItem"));
        // The lamp takes slot 0 and the original sofa data, read back with Get, moves to slot 1.
        Set(prefab, "deliveryItemsData", new[] { lamp, Get<JobDeliveryItemData[]>(prefab, "deliveryItemsData")[0] });
        // Spawning the sofa after an unspawned first slot is the case under test.
        StartJob<FurnitureDeliveryJobDispensor>(prefab, player);

        // The sofa and the drop-off are marked on the player's screen.
        Assert.Equal(2, player.GetPlayerBasedUI().GetComponentsInChildren<UIPlayerBasedWorldIcon>().Length);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PatientRushedToTheHospitalBeforeTheTimerRunsOutCompletesTheAmbulanceJob()
    {
        PlayerController player = Player();
        // The reward is raised to 60, which the single bag must show.
        HospitalDeliveryJobMission prefab = DeliveryJob<HospitalDeliveryJobMission>("HospitalJob", ("moneyBagReward", 60));
        // The timer is set to 5 seconds, and the value is an unsigned long.
        Set(prefab.GetComponent<JobMissionTimer>(), "jobTimerInSeconds", 5ul);
        JobMission job = StartJob<HospitalJobDispensor>(prefab, player);
        // 180 steps are 3 seconds; Deliver adds 70 more, so delivery ends at about 4.2 seconds,
        // still inside the limit.
        Engine.Step(180);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        Deliver(job, true);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        // The reward field set on the prefab decides the bag's amount.
        Assert.Equal(new[] { 60 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PizzaStillUndeliveredWhenTheTimerRunsOutFailsTheJobPaysNothingAndIsCleared()
    {
        PlayerController player = Player();
        PizzaDeliveryJobMission prefab = DeliveryJob<PizzaDeliveryJobMission>("PizzaJob");
        Set(prefab.GetComponent<JobMissionTimer>(), "jobTimerInSeconds", 5ul);
        JobMission job = StartJob<PizzaShopJobDispensor>(prefab, player);
        // The pizza is captured now so its removal can be checked after the failure.
        HawkNetworkBehaviour pizza = ((DeliveryJobMission)job).GetFirstDeliveryObjectInstance();
        // 240 steps are 4 seconds, still under the 5-second limit.
        Engine.Step(240);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        // 120 more steps take the total to 6 seconds, past the limit, so the job fails.
        Engine.Step(120);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.False(pizza);
        // A failed job leaves no money bag.
        Assert.Empty(Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PizzaWithATimerOfZeroHasNoTimeLimitAndIsNotFailedForRunningOutOfTime()
    {
        PlayerController player = Player();
        PizzaDeliveryJobMission prefab = DeliveryJob<PizzaDeliveryJobMission>("PizzaJob");
        // With a limit of 0, the 360 steps (6 seconds) below would overrun any 5-second limit, yet
        // the job stays on.
        Set(prefab.GetComponent<JobMissionTimer>(), "jobTimerInSeconds", 0ul);
        JobMission job = StartJob<PizzaShopJobDispensor>(prefab, player);
        Engine.Step(360);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        Deliver(job, true);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        // The bag is the same 40 the furniture job pays without a set reward.
        Assert.Equal(new[] { 40 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PizzaShopDealsTheUfoDeliveryInItsHourAndTheUfoLeavesOnlyWhenItsExitAnimationEnds()
    {
        PlayerController player = Player();
        // The shop picks a job by the clock's time of day, so a DayNightCycle is built with the
        // sun, the lights and a skybox material it needs.
        DayNightCycle clock = Add<DayNightCycle>("DayNightCycle", ("lightTransform", new GameObject("Sun").transform),
            ("sunLight", new GameObject("SunLight").AddComponent<Light>()), ("moonLight", new GameObject("MoonLight").AddComponent<Light>()),
            ("skyBoxMaterialShared", new Material(Shader.Find("Skybox"))));
        PizzaDeliveryJobMission pizza = DeliveryJob<PizzaDeliveryJobMission>("PizzaJob");
        UFOPizzaDeliveryJobMission ufo = DeliveryJob<UFOPizzaDeliveryJobMission>("UfoPizzaJob");
        // Only the regular pizza is in the shop's list; the UFO prefab is held in its own field.
        PizzaShopJobDispensor shop = Add<PizzaShopJobDispensor>("PizzaShop", ("jobMissionPrefabs", new[] { pizza }), ("ufoDeliveryJobMission", ufo));
        // One step lets the clock and the shop start before the first deal.
        Engine.Step(1);
        // Sets the time, has the shop choose and start a job for the player, and returns whichever
        // job the callback received, or null if none arrived within 10 steps.
        JobMission Deal(float timeOfDay)
        {
            clock.SetTimeOfDay(timeOfDay);
            JobMission dealt = null;
            shop.StartJob(player, x => dealt = x);
            Engine.Step(10);
            return dealt;
        }

        // At 200 the shop deals a regular pizza; at 275 and 278 it deals the UFO job.
        JobMission job = Deal(200f);
        Assert.IsType<PizzaDeliveryJobMission>(job);
        Deliver(job, true);

        job = Deal(275f);
        Assert.IsType<UFOPizzaDeliveryJobMission>(job);
        Deliver(job, true);
        // Completing the UFO job frees the player at once and pays the second bag of 40.
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 40, 40 }, Paid());
        // After payment the UFO job object still exists; 120 steps later it is still there.
        Engine.Step(120);
        Assert.True(job);
        ((UFOPizzaDeliveryJobMission)job).FinalizeDestroyJob();
        Engine.Step(120);
        Assert.False(job);

        // A second deal at 278 also gives the UFO job, so the first UFO run does not stop the shop
        // from dealing another.
        Assert.IsType<UFOPizzaDeliveryJobMission>(Deal(278f));
        Assert.Empty(exceptions);
    }

    // A flame as the fire job's prefab holds it: its fire particle playing, its collider on.
    private static BurningFlame Flame(GameObject job, float health)
    {
        // The flame is parented under the job so the job finds it with GetComponentsInChildren.
        GameObject go = new GameObject("Flame");
        go.transform.SetParent(job.transform, false);
        go.AddComponent<BoxCollider>();
        BurningFlame flame = go.AddComponent<BurningFlame>();
        // The fire particle lives on its own child, which the flame holds through the fireParticle
        // field.
        BaseParticle fire = Child<ParticleSystem>(go, "Fire").gameObject.AddComponent<BaseParticle>();
        Set(flame, "fireParticle", fire);
        // Health decides how many splashes the flame takes before it goes out.
        Set(flame, "health", health);
        return flame;
    }

    [Fact]
    public void FiresPutOutWithWaterCompleteTheFireJobAndPayPerFlame()
    {
        PlayerController player = Player();
        FireFighterJobMission prefab = Prefab<FireFighterJobMission>("FireJob", go =>
        {
            Flame(go, 2f);
            Flame(go, 2f);
        });
        JobMission job = StartJob<FireFighterJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        GameObject water = new GameObject("Water");
        // The WaterDamage component is what marks the sender as water for the flame.
        water.AddComponent<WaterDamage>();
        BurningFlame[] flames = job.GetComponentsInChildren<BurningFlame>();
        foreach (BurningFlame flame in flames)
        {
            // SendMessage calls OnParticleCollision as if this object's particles hit the flame;
            // one step between the two splashes lets the first register separately.
            flame.SendMessage("OnParticleCollision", water);
            Engine.Step(1);
            flame.SendMessage("OnParticleCollision", water);
            Engine.Step(60);
            // flames[^1] is the last flame; until it is out, the job stays active.
            if (flame != flames[^1])
                Assert.True(employment.IsAlreadyOnAJob());
        }

        Assert.False(employment.IsAlreadyOnAJob());
        // Two flames pay one bag of 10, which is 5 a flame, matching the 5 paid by the
        // single-flame test.
        Assert.Equal(new[] { 10 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ASplashBiggerThanWhatIsLeftOfAFirePutsItOut()
    {
        PlayerController player = Player();
        // A single flame with 1.5 health; the second splash is larger than what the first leaves.
        FireFighterJobMission prefab = Prefab<FireFighterJobMission>("FireJob", go => Flame(go, 1.5f));
        JobMission job = StartJob<FireFighterJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();

        GameObject water = new GameObject("Water");
        water.AddComponent<WaterDamage>();
        BurningFlame flame = job.GetComponentInChildren<BurningFlame>();
        flame.SendMessage("OnParticleCollision", water);
        Engine.Step(1);
        flame.SendMessage("OnParticleCollision", water);
        Engine.Step(60);

        Assert.False(employment.IsAlreadyOnAJob());
        // One flame pays a bag of 5.
        Assert.Equal(new[] { 5 }, Paid());
        Assert.Empty(exceptions);
    }

    // A network prop as its prefab holds it (registered so the jobs can spawn it).
    private static GameObject Prop(string name, Action<GameObject> build = null)
    {
        GameObject go = new GameObject(name);
        // Inactive while built, like Prefab, so the build callback's components are in place
        // before any are enabled.
        go.SetActive(false);
        go.AddComponent<DynamicObject>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>();
        // Extra components such as GarbageBag or HandTool go on through the callback.
        build?.Invoke(go);
        // Copies spawned from this resource are named with "(Clone)" appended, which Spawned and
        // the barrel and bag queries match on.
        Engine.AddResource(name, go);
        go.SetActive(true);
        return go;
    }

    // A trigger volume whose enter event the scene wires to a listener.
    private static ColliderTriggerEvent Trigger(string name, UnityEngine.Events.UnityAction<ColliderTriggerEvent, Collider> onEnter = null)
    {
        // Both Unity events are created here, because AddListener needs an event object to exist.
        ColliderTriggerEvent trigger = Add<ColliderTriggerEvent>(name, ("onTriggerEnter", new ColliderTriggerUnityEvent()), ("onTriggerExit", new ColliderTriggerUnityEvent()));
        trigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        if (onEnter != null)
            trigger.onTriggerEnter.AddListener(onEnter);
        return trigger;
    }

    // A road vehicle as its prefab holds it: body, movement and the vehicle itself.
    private static T Vehicle<T>(string name) where T : PlayerVehicle
    {
        GameObject go = new GameObject(name);
        // All three components are added while the object is inactive, so the vehicle is enabled
        // only when its body and movement are present.
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PlayerVehicleRoadMovement>();
        T vehicle = go.AddComponent<T>();
        go.SetActive(true);
        return vehicle;
    }

    // The job's station hands the job to the player.
    private static JobMission StartJob<T>(JobMission prefab, PlayerController player) where T : JobDispensorBehaviour
    {
        // T must derive, at some level, from a generic base whose first type argument is the
        // mission type its jobMissionPrefabs array holds.
        Type type = typeof(T);
        while (!type.IsGenericType)
            type = type.BaseType;
        // An array of that exact element type is built at run time so the reflective Set can
        // assign it. For FurnitureDeliveryJobDispensor, this is a one-element array of the base's
        // mission type, holding the prefab.
        Array prefabs = Array.CreateInstance(type.GetGenericArguments()[0], 1);
        prefabs.SetValue(prefab, 0);
        // The dispensor is created as a scene object named after its type, holding only this one
        // prefab.
        T dispensor = Add<T>(typeof(T).Name, ("jobMissionPrefabs", prefabs));
        // One step lets the dispensor start before it is asked for a job.
        Engine.Step(1);
        JobMission job = null;
        // The callback stores the spawned job; if it never fires within 10 steps, null is
        // returned.
        dispensor.StartJob(prefab, x => job = x, player);
        Engine.Step(10);
        return job;
    }

    // The round's completion pay (on top of the bags) shows whether the round counted as done.
    private static RewardData[] CompletionPay(int money) => new RewardData[] { MoneyReward(money) };

    [Theory]
    [InlineData(-1, 100, new[] { 10 })]
    [InlineData(0, 0, new[] { 5 })]
    [InlineData(1, 0, new[] { 5 })]
    public void GarbageRoundCompletesOnlyWhenEveryBagGoesIntoTheTruckAndPaysPerBagLifted(int dumped, int completionPay, int[] bagPay)
    {
        PlayerController player = Player();
        // A VehicleManager is present but disabled before the truck is made.
        new GameObject("VehicleManager").AddComponent<VehicleManager>().enabled = false;
        GarbageTruck truck = Vehicle<GarbageTruck>("GarbageTruck");
        // The hopper's enter event goes straight to the truck's disposal handler, so a contact
        // with the hopper stands for a bag thrown in.
        ColliderTriggerEvent hopper = Trigger("Hopper", truck.OnTriggerEnterGarbageDispose);
        Engine.Step(1);

        GameObject bag = Prop("GarbageBag", x => x.AddComponent<GarbageBag>());
        Transform spawns = null;
        GarbageJobMission prefab = Prefab<GarbageJobMission>("GarbageJob", go =>
        {
            spawns = Child<Transform>(go, "Spawns");
            // The job spawns its bags from the children of the spawns parent; here there is one
            // spawn point for two bags.
            Child<Transform>(spawns.gameObject, "Spawn");
        }, ("amountOfGarbageBags", 2u), ("rewardsOnComplete", CompletionPay(100)));
        Set(prefab, "garbagePrefabs", new[] { bag.GetComponent<GarbageBag>() });
        Set(prefab, "garbageSpawnParent", spawns);
        StartJob<GarbageJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        // Two bags are found, so the registered template is not among them.
        GarbageBag[] bags = UnityEngine.Object.FindObjectsOfType<GarbageBag>();
        Assert.Equal(2, bags.Length);
        for (int i = 0; i < bags.Length; i++)
        {
            // A dumped bag is lost some other way (in the sea, say).
            if (i == dumped)
                bags[i].GetNetworkObject().Destroy();
            else
                Engine.BeginContact(bags[i].GetComponent<Collider>(), hopper.GetComponent<Collider>());
            // Ten steps after each bag let the job count it or notice it was destroyed.
            Engine.Step(10);
        }

        Assert.False(employment.IsAlreadyOnAJob());
        // GetLocalMoney shows only the completion pay; the bag money lies in the scene and is
        // counted by Paid.
        Assert.Equal(completionPay, employment.GetLocalMoney());
        Assert.Equal(bagPay, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void GarbageRoundWithNoSpawnPointsFailsAndFreesThePlayer()
    {
        PlayerController player = Player();
        GameObject bag = Prop("GarbageBag", x => x.AddComponent<GarbageBag>());
        Transform spawns = null;
        // The spawns parent has no children, so the job has nowhere to put its two bags.
        GarbageJobMission prefab = Prefab<GarbageJobMission>("GarbageJob", go => spawns = Child<Transform>(go, "Spawns"), ("amountOfGarbageBags", 2u));
        Set(prefab, "garbagePrefabs", new[] { bag.GetComponent<GarbageBag>() });
        Set(prefab, "garbageSpawnParent", spawns);
        StartJob<GarbageJobDispensor>(prefab, player);
        // After 2 seconds the job has failed, the player is free and no bag exists.
        Engine.Step(120);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<GarbageBag>());
        Assert.Empty(exceptions);
    }

    // A taxi stop as the job's prefab holds it: its trigger and the three waiting passengers.
    private static T Stop<T>(GameObject job, string name, Vector3 position) where T : HawkNetworkBehaviour
    {
        GameObject go = new GameObject(name);
        // The stop is parented under the job at the given local position, so the job finds it
        // among its children.
        go.transform.SetParent(job.transform, false);
        go.transform.localPosition = position;
        // The trigger is a child of the stop; DriveInto reaches it with GetComponentInChildren.
        ColliderTriggerEvent trigger = Child<ColliderTriggerEvent>(go, "Trigger");
        Set(trigger, "onTriggerEnter", new ColliderTriggerUnityEvent());
        Set(trigger, "onTriggerExit", new ColliderTriggerUnityEvent());
        trigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        // Three passengers, each with the CharacterCustomize component added to its object.
        PlayerNPCController[] npcs = Enumerable.Range(0, 3).Select(i =>
        {
            PlayerNPCController npc = Child<PlayerNPCController>(go, "NPC");
            npc.gameObject.AddComponent<CharacterCustomize>();
            return npc;
        }).ToArray();
        T stop = go.AddComponent<T>();
        Set(stop, "triggerEvent", trigger);
        Set(stop, "npcControllers", npcs);
        return stop;
    }

    // The vehicle drives into a stop's trigger.
    private static void DriveInto(PlayerVehicle vehicle, Component stop)
    {
        // The cab is moved onto the stop before the contact, so the stop sees it inside its own
        // area.
        vehicle.transform.position = stop.transform.position;
        Engine.BeginContact(vehicle.GetComponent<Collider>(), stop.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>());
        // 30 steps, half a second, let the stop react before the next drive.
        Engine.Step(30);
    }

    // A taxi shift for the player: the rank spawns the cab (a driver's seat and three for passengers) and seats the
    // player at the wheel; the fare waits 100 from the rank and both drop-offs lie 480 from it.
    private static JobMission TaxiShift(PlayerController player, int fares, out PlayerVehicle cab)
    {
        // The VehicleManager is disabled here as in the garbage test.
        new GameObject("VehicleManager").AddComponent<VehicleManager>().enabled = false;
        GameObject taxi = new GameObject("Taxi");
        taxi.SetActive(false);
        taxi.AddComponent<Rigidbody>();
        taxi.AddComponent<BoxCollider>();
        taxi.AddComponent<PlayerVehicleRoadMovement>();
        taxi.AddComponent<PlayerVehicleRoadInput>();
        taxi.AddComponent<PlayerVehicleRoad>();
        ActionEnterExitInteract doors = taxi.AddComponent<ActionEnterExitInteract>();
        // The seats are held in a nested seatAllocation object, so GetField reads that object and
        // Set fills its playerSeats with four seat children.
        Set(GetField(doors, "seatAllocation"), "playerSeats", Enumerable.Range(0, 4).Select(i => Child<PlayerSeat>(taxi, "Seat" + i)).ToArray());
        Engine.AddResource("Taxi", taxi);
        taxi.SetActive(true);

        Transform spawn = null;
        // Job children: the cab spawn at the root, the pickup at (0,0,100), and two drop-offs at
        // (480,0,100) and (-480,0,100), each exactly 480 from the pickup.
        TaxiJobMission prefab = Prefab<TaxiJobMission>("TaxiJob", go =>
        {
            spawn = Child<Transform>(go, "TaxiSpawn");
            Stop<TaxiJobPickup>(go, "Pickup", new Vector3(0, 0, 100));
            Stop<TaxiJobDropoff>(go, "DropoffA", new Vector3(480, 0, 100));
            Stop<TaxiJobDropoff>(go, "DropoffB", new Vector3(-480, 0, 100));
        }, ("taxiVehiclePrefab", taxi.GetComponent<PlayerVehicle>()), ("winStateDeliveredCount", fares));
        Set(prefab, "playerVehicleSpawns", new[] { spawn });
        JobMission job = StartJob<TaxiJobDispensor>(prefab, player);
        // Requiring a valid scene keeps the spawned cab and leaves out the registered template;
        // Single throws unless exactly one cab qualifies.
        cab = UnityEngine.Object.FindObjectsOfType<PlayerVehicle>().Single(x => x.gameObject.scene.IsValid());
        // One second lets the player be seated at the wheel.
        Engine.Step(60);
        return job;
    }

    // One fare: the cab drives to the pickup, then through both drop-offs (only the fare's own counts).
    private static void Fare(JobMission job, PlayerVehicle cab)
    {
        // Passing true includes inactive stops, so both drop-offs are visited whichever one is the
        // fare's.
        DriveInto(cab, job.GetComponentInChildren<TaxiJobPickup>(true));
        foreach (TaxiJobDropoff dropoff in job.GetComponentsInChildren<TaxiJobDropoff>(true))
            DriveInto(cab, dropoff);
    }

    [Fact]
    public void TaxiFaresPickedUpAndDroppedOffCompleteTheShiftAndPayByDistance()
    {
        PlayerController player = Player(character: true);
        // The shift needs two fares.
        JobMission job = TaxiShift(player, 2, out PlayerVehicle cab);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());
        Assert.Equal(player, cab.GetActionEnterExitInteract().GetDriverController());

        Fare(job, cab);
        // After one of two fares the shift is still running.
        Assert.True(employment.IsAlreadyOnAJob());
        Fare(job, cab);

        Assert.False(employment.IsAlreadyOnAJob());
        // Each fare pays Lerp(3, 10, 480 / 1200) = 5.8, truncated.
        Assert.Equal(10, employment.GetLocalMoney());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TaxiDriverLeavingTheCabEndsTheShiftWithTheFaresEarnedAndTheRanksCabIsTakenAway()
    {
        PlayerController player = Player(character: true);
        // The shift needs five fares, but only one is driven before the driver leaves.
        JobMission job = TaxiShift(player, 5, out PlayerVehicle cab);
        Fare(job, cab);

        cab.GetActionEnterExitInteract().RequestExit(player);
        // Three seconds let the exit, the end of the shift and removal of the cab finish.
        Engine.Step(180);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        // The one finished fare pays 5, the 5.8 for 480 truncated; the four missing fares cost
        // nothing.
        Assert.Equal(5, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.False(cab);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ToxicBarrelsFromThePlantFedToTheMonsterCompleteThePowerPlantJob()
    {
        PlayerController player = Player();
        // The job finds the plant and the belt only through these GUID strings, set on the job's
        // fields.
        const string plantGuid = "7d2e1f3a-2b66-4c1b-8f62-8b1e3c4d5e01", beltGuid = "7d2e1f3a-2b66-4c1b-8f62-8b1e3c4d5e02";
        GameObject barrel = Prop("ToxicBarrel");
        GameObject plant = new GameObject("PowerPlant");
        // The plant is built inactive so the dispenser and the beacon are enabled only once
        // configured.
        plant.SetActive(false);
        Set(plant.AddComponent<GUIDComponent>(), "guidString", plantGuid);
        PropDispenser dispenser = Child<PropDispenser>(plant, "BarrelDispenser");
        Set(dispenser, "propPrefab", barrel);
        // The dispenser makes a barrel every second, so one is ready each time the loop below
        // waits 60 steps.
        Set(dispenser, "spawnInterval", 1f);
        FlashLightInterval beacon = Child<FlashLightInterval>(plant, "Beacon");
        Material flash = new Material((Shader)null), unlit = new Material((Shader)null);
        MeshRenderer lamp = beacon.gameObject.AddComponent<MeshRenderer>();
        Set(beacon, "flashMaterial", flash);
        Set(beacon, "defaultMaterial", unlit);
        Set(beacon, "meshRenderers", new[] { lamp });
        plant.SetActive(true);
        // Finds the plant's barrels by clone name; a copy made with Instantiate here gets the same
        // name.
        DynamicObject[] Barrels() => UnityEngine.Object.FindObjectsOfType<DynamicObject>().Where(x => x.name == "ToxicBarrel(Clone)").ToArray();

        ColliderTriggerEvent mouth = null;
        PowerPlantJobToxicMonsterAnimation monster = null;
        PowerPlantJobMission prefab = Prefab<PowerPlantJobMission>("PowerPlantJob", go =>
        {
            mouth = Child<ColliderTriggerEvent>(go, "MonsterMouth");
            Set(mouth, "onTriggerEnter", new ColliderTriggerUnityEvent());
            Set(mouth, "onTriggerExit", new ColliderTriggerUnityEvent());
            mouth.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            monster = Child<PowerPlantJobToxicMonsterAnimation>(go, "Monster");
            // The monster's animator field is filled from the Animator component on its own
            // object.
            Set(monster, "monsterAnimator", monster.GetComponent<Animator>());
        }, ("powerPlantGUID", plantGuid), ("monsterConveyorBeltGUID", beltGuid), ("propDeliveryCount", 2));
        Set(prefab, "deliveryEndpointTrigger", mouth);
        Set(prefab, "toxicMonsterAnimation", monster);
        // The point inside the mouth lies half a unit forward of the job's root.
        Set(prefab, "insideMouthTransform", Child<Transform>(prefab.gameObject, "InsideMouth", new Vector3(0, 0, 0.5f)));
        JobMission job = StartJob<PowerPlantJobDispensor>(prefab, player);
        PowerPlantJobDispensor station = UnityEngine.Object.FindObjectOfType<PowerPlantJobDispensor>();
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Collider mouthCollider = job.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();
        Assert.True(employment.IsAlreadyOnAJob());
        // While the job runs, the station will not deal another.
        Assert.False(station.IsServerAllowedDispenseJob());

        // Anything that is not the plant's barrel is spat out.
        GameObject junk = UnityEngine.Object.Instantiate(barrel);
        Engine.Step(1);
        Engine.BeginContact(junk.GetComponent<Collider>(), mouthCollider);
        Engine.Step(60);
        // Junk that enters the mouth is removed within one second.
        Assert.False(junk);
        Assert.Same(flash, lamp.sharedMaterial); // the running plant's beacon blinks once a second
        Engine.Step(60);
        Assert.Same(unlit, lamp.sharedMaterial);

        // Each pass waits one second for a barrel, feeds the first one found and checks that it
        // was taken.
        for (int fed = 0; fed < 2; fed++)
        {
            Engine.Step(60);
            DynamicObject next = Barrels().First();
            Engine.BeginContact(next.GetComponent<Collider>(), mouthCollider);
            Engine.Step(30);
            Assert.False(next);
            // The job is still on after the first barrel and over after the second.
            Assert.Equal(fed == 0, employment.IsAlreadyOnAJob());
        }
        // Both barrels pay one bag of 20.
        Assert.Equal(new[] { 20 }, Paid());

        // The plant stops and its leftover barrels go; the station deals again; the monster walks off before the job goes.
        Assert.Empty(Barrels());
        Engine.Step(180);
        Assert.Empty(Barrels());
        Assert.True(station.IsServerAllowedDispenseJob());
        // The finished job stays until the monster reports leaving.
        Assert.True(job);
        job.GetComponentInChildren<PowerPlantJobToxicMonsterAnimation>().OnMonsterExited();
        Engine.Step(90);
        // 90 steps after OnMonsterExited, the job object is gone.
        Assert.False(job);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Both job prefabs and the house are linked by this GUID string through
    /// constructionHouseGUIDStr.
    /// </summary>
    private const string HouseGuid = "8e3f2a4b-3c77-4d2c-9a73-9c2f4d5e6f01";

    // An addressable prefab, loaded by its asset reference.
    private static UnityEngine.AddressableAssets.AssetReference Addressable(GameObject prefab)
    {
        // The "N" format gives 32 hex digits with no dashes; a fresh key per call keeps references
        // distinct even for the same prefab.
        string key = Guid.NewGuid().ToString("N");
        Engine.AddResource(key, prefab);
        return new UnityEngine.AddressableAssets.AssetReference(key);
    }

    private static GameObject Empty(GameObject parent, string name) => Child<Transform>(parent, name).gameObject;

    // The building site as the scene holds it: the house (its stages and roof) with the given build pieces and walls.
    private static ConstructionHouse House(int pieces, int walls, Action<ConstructionDestructable[]> build = null)
    {
        // Built inactive; the house, the stage parents, the pieces, the walls and the roof are all
        // in place before activation.
        GameObject go = new GameObject("ConstructionHouse");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", HouseGuid);
        ConstructionHouse house = go.AddComponent<ConstructionHouse>();
        // Pieces go under the construction stage and walls under the destruction stage, and a
        // third "None" stage is empty.
        GameObject construction = Empty(go, "Construction"), destruction = Empty(go, "Destruction");
        Set(house, "constructionTransform", construction.transform);
        Set(house, "destructionTransform", destruction.transform);
        Set(house, "noneTransform", Empty(go, "None").transform);
        for (int i = 0; i < pieces; i++)
        {
            ConstructionPiece piece = Child<ConstructionPiece>(construction, "Wall");
            // A piece starts as a trigger; the building test checks it turns solid once bricks
            // reach it.
            piece.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Set(piece, "renderers", new Renderer[0]);
            Set(piece, "showOnComplete", new GameObject[0]);
            Set(piece, "hammerHitParticlePrefab", Child<BaseParticle>(go, "HammerHit"));
        }
        for (int i = 0; i < walls; i++)
        {
            ConstructionDestructable wall = Child<ConstructionDestructable>(destruction, "Wall");
            wall.gameObject.AddComponent<BoxCollider>();
            Set(wall, "brokenPrefabs", new GameObject[0]);
            Set(wall, "spawnTransforms", new Transform[0]);
            Set(wall, "breakParticles", new BaseParticleInstance[0]);
            Set(wall, "handToolHitParticlePrefab", Child<BaseParticle>(go, "ToolHit"));
        }
        // The callback gets every wall, inactive ones included, and can set support before
        // anything is enabled.
        build?.Invoke(destruction.GetComponentsInChildren<ConstructionDestructable>(true));
        ConstructionRoofComplete roof = go.AddComponent<ConstructionRoofComplete>();
        // Four roof parts and one scaffolding object, with no scaffolding workers.
        Set(roof, "roofObjects", Enumerable.Range(0, 4).Select(i => Empty(go, "Roof")).ToArray());
        Set(roof, "scaffoldingObjects", new[] { Empty(go, "Scaffolding") });
        Set(roof, "scaffoldingNPCs", new PlayerNPCController[0]);
        go.SetActive(true);
        // One step lets the house start before it is returned.
        Engine.Step(1);
        return house;
    }

    // A tool as its prefab holds it.
    private static GameObject Tool(string name) => Prop(name, x => Set(x.AddComponent<HandTool>(), "toolType", HandTool.HandToolType.Hammer));

    // A player swings the tool into the collider.
    private static void Swing(GameObject tool, Collider target)
    {
        // The contact stands for the tool striking the collider; the 40 steps let the hit land
        // before the next swing.
        Engine.BeginContact(tool.GetComponent<Collider>(), target);
        Engine.Step(40);
    }

    /// <summary>
    /// Finds the first spawned copy of a registered prop by its clone name; First throws if none
    /// exists yet.
    /// </summary>
    private static GameObject Spawned(string name) => UnityEngine.Object.FindObjectsOfType<DynamicObject>().First(x => x.name == name + "(Clone)").gameObject;

    [Fact]
    public void HouseBuiltFromTheJobsBricksAndHammeredToTheRoofCompletesTheBuildingJob()
    {
        PlayerController player = Player();
        // Two pieces to build and no walls.
        ConstructionHouse house = House(2, 0);
        // The brick bag has one next mesh, and it serves both pieces.
        GameObject bricks = Prop("Bricks", x => Set(x.AddComponent<ConstructionResourceBag>(), "nextMeshes", new[] { new Mesh() }));
        Transform spawn = new GameObject("Spawn").transform;
        // The brick bag and the hammer are given as addressables and share a single spawn point.
        ConstructionBuildingJobMission prefab = Prefab<ConstructionBuildingJobMission>("BuildJob", null,
            ("constructionHouseGUIDStr", HouseGuid), ("resourceBagPrefabs", new[] { Addressable(bricks) }), ("resourceBagSpawns", new[] { spawn }),
            ("hammerPrefabs", new[] { Addressable(Tool("Hammer")) }), ("hammerSpawns", new[] { spawn }));
        JobMission job = StartJob<GenericJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        // One bag (of two loads) for the two walls.
        ConstructionResourceBag bag = Spawned("Bricks").GetComponent<ConstructionResourceBag>();
        GameObject hammer = Spawned("Hammer");
        foreach (ConstructionPiece piece in house.GetConstructionPieces())
        {
            Engine.BeginContact(bag.GetComponent<Collider>(), piece.GetComponent<Collider>());
            Engine.Step(60);
            // Bricks reaching a piece turn its collider from trigger to solid.
            Assert.False(piece.GetComponent<Collider>().isTrigger);
            for (int hit = 0; hit < 3; hit++)
                Swing(hammer, piece.GetComponent<Collider>());
            Assert.True(piece.IsComplete());
        }
        // The bag is used up after the two pieces.
        Assert.False(bag);

        // The job ends about ten seconds after the last piece and pays one bag of 4.
        Engine.Step(600);
        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(new[] { 4 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WallsKnockedDownWithToolsCompleteTheDemolitionJobWhichAloneLetsThemBreak()
    {
        PlayerController player = Player();
        // Two walls stand on the ground; the third rests on the first alone.
        ConstructionHouse house = House(0, 3, walls =>
        {
            // The first two walls skip the stability check, so they stand without support.
            Set(walls[0].GetComponent<ConstructionDestructableStability>(), "bIgnoreStablity", true);
            Set(walls[1].GetComponent<ConstructionDestructableStability>(), "bIgnoreStablity", true);
            walls[2].transform.localPosition = new Vector3(0, 2, 0);
            // The top wall counts only wall 0 as support.
            Set(walls[2].GetComponent<ConstructionDestructableStability>(), "supportDestructables", new[] { walls[0] });
            Set(walls[2].GetComponent<ConstructionDestructableStability>(), "bakedStablityScore", 1);
        });
        // Walls can only be struck once the house is in destruction mode.
        house.ServerSetCurrentMode(ConstructionHouseMode.Destruction);
        Engine.Step(1);
        ConstructionDestructable[] walls = house.GetConstructionDestructables();

        // Off the job the walls stand whatever hits them.
        GameObject sledgehammer = Tool("Sledgehammer");
        // A copy made here is not the job's tool.
        GameObject own = UnityEngine.Object.Instantiate(sledgehammer);
        for (int hit = 0; hit < 2; hit++)
            Swing(own, walls[0].GetComponent<Collider>());
        // Two blows that knock a wall down on the job leave it standing here, off the job.
        Assert.False(walls[0].IsDestructed());

        Transform spawn = new GameObject("Spawn").transform;
        // The job is given the sledgehammer prefab and one spawn point, and the tool is looked up
        // by its clone name.
        JobMission job = StartJob<GenericJobDispensor>(Prefab<ConstructionDestructionJobMission>("DemolitionJob", null, ("constructionHouseGUIDStr", HouseGuid),
            ("destructToolPrefabs", new[] { Addressable(sledgehammer) }), ("desturctToolSpawns", new[] { spawn })), player);
        GameObject tool = Spawned("Sledgehammer");
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());
        foreach (ConstructionDestructable wall in walls.Take(2))
        {
            Swing(tool, wall.GetComponent<Collider>());
            // Each wall falls on the second blow and is then deactivated.
            Assert.False(wall.IsDestructed());
            Swing(tool, wall.GetComponent<Collider>());
            Assert.True(wall.IsDestructed());
            Assert.False(wall.gameObject.activeSelf);
            // With its support gone the top wall falls by itself.
            Assert.True(walls[2].IsDestructed());
        }

        Engine.Step(10);
        Assert.False(employment.IsAlreadyOnAJob());
        // Bringing down all three walls pays one bag of 30.
        Assert.Equal(new[] { 30 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void StartingABuildClearsTheItemsInTheSiteButNoneOutsideIt()
    {
        Player();
        ConstructionHouse house = House(0, 0);
        BoxBounds site = Child<BoxBounds>(house.gameObject, "ItemRemover");
        // The box is centred on the house at the origin and reaches 5 each way in x and z and 2 in
        // y.
        site.SetBounds(new Bounds(Vector3.zero, new Vector3(10f, 4f, 10f)));
        Set(house, "itemRemoverBounds", site);
        GameObject Item(Vector3 position)
        {
            GameObject go = new GameObject("Crate");
            go.transform.position = position;
            go.AddComponent<DynamicObject>();
            go.AddComponent<BoxCollider>();
            return go;
        }
        // (4,0,-3) lies inside the box; (6,0,0) lies one unit past its x edge at 5.
        GameObject inside = Item(new Vector3(4f, 0f, -3f)), outside = Item(new Vector3(6f, 0f, 0f));
        Engine.Step(1);

        // Switching to construction mode clears the site's items.
        house.ServerSetCurrentMode(ConstructionHouseMode.Construction);
        Engine.Step(1);
        Assert.False(inside);
        Assert.True(outside);
        Assert.Empty(exceptions);
    }

    // The recycling machine as the site holds it: its seat, deposit chute, three stages and the two bags it spits out.
    private static ConstructionRecycleMachine RecycleMachine(GameObject output)
    {
        GameObject go = new GameObject("RecycleMachine");
        go.SetActive(false);
        ConstructionRecycleMachine machine = go.AddComponent<ConstructionRecycleMachine>();
        // All three stages share this one seat and move it to their own seatLocation, 0 to 2.
        ActionEnterExitInteract seat = Child<ActionEnterExitInteract>(go, "Seat");
        ConstructionRecycleMachineType[] stages = Enumerable.Range(0, 3).Select(i =>
        {
            ConstructionRecycleMachineType stage = Child<ConstructionRecycleMachineType>(go, "Stage" + i);
            Set(stage, "seatLocation", i);
            Set(stage, "seatInteract", seat);
            Set(stage, "turnOnGameObjects", new GameObject[0]);
            return stage;
        }).ToArray();
        // Rubble entering the chute's trigger is what starts the machine.
        ColliderTriggerEvent chute = Child<ColliderTriggerEvent>(go, "Chute");
        Set(chute, "onTriggerEnter", new ColliderTriggerUnityEvent());
        Set(chute, "onTriggerExit", new ColliderTriggerUnityEvent());
        chute.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        Set(machine, "seatActionInteract", seat);
        Set(machine, "spitoutCamera", Child<CameraFocusTransition>(go, "SpitOutCamera"));
        Set(machine, "machineTypes", stages);
        // The Animator is added on the machine's own object for the seat animation.
        Set(machine, "seatAnimator", go.AddComponent<Animator>());
        Set(machine, "depositTrigger", chute);
        // Two copies of this one prefab come out, as the test then counts.
        Set(machine, "outputPrefabs", new[] { output.GetComponent<DynamicObject>() });
        Set(machine, "outputSpawns", new[] { Child<Transform>(go, "Out") });
        go.SetActive(true);
        // One step lets the machine start before it is returned.
        Engine.Step(1);
        return machine;
    }

    [Fact]
    public void RubbleRecycledIntoBagsAndStackedCompletesTheRecycleJobAndPaysPerBag()
    {
        PlayerController player = Player();
        ConstructionRecycleMachine machine = RecycleMachine(Prop("Materials"));
        ColliderTriggerEvent stack = Trigger("BagStack");
        // The site's pile shows one bag for each bag stacked.
        const string pileGuid = "9f4a3b5c-4d88-4e3d-8b84-ad3e5f6a7b01";
        // Three pile objects; each stacked bag turns one on.
        GameObject[] piled = { new GameObject("Bag1"), new GameObject("Bag2"), new GameObject("Bag3") };
        GameObject pile = new GameObject("BagPile");
        pile.SetActive(false);
        Set(pile.AddComponent<GUIDComponent>(), "guidString", pileGuid);
        Set(pile.AddComponent<ConstructionResourceBagPlacement>(), "resourcesBags", piled);
        pile.SetActive(true);
        // Two bags are required for one player, at 7.5 each on the first entry of the per-bag
        // money.
        ConstructionRecycleResourcesJobMission prefab = Prefab<ConstructionRecycleResourcesJobMission>("RecycleJob", null,
            ("resourcesRequiredPerPlayer", 2), ("resourcePrefabs", new[] { Addressable(Prop("Rubble")) }), ("resourceSpawns", new[] { new GameObject("Spawn").transform }),
            ("resourceTrigger", stack), ("moneyPerRecycleBagPlayers", new[] { 7.5f, 5f }), ("resourceBagPlacementGuidStr", pileGuid));
        JobMission job = StartJob<GenericJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        // The first rubble clone is dropped into the machine's chute.
        Engine.BeginContact(Spawned("Rubble").GetComponent<Collider>(), machine.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>());
        Engine.Step(1);
        // Each stage is worked in turn; the seat's animation reports when it has moved on to the next.
        foreach (ConstructionRecycleMachineType stage in machine.GetComponentsInChildren<ConstructionRecycleMachineType>())
        {
            // A stage that is not yet on is turned on by the seat-movement event, simulating the
            // animation finishing.
            if (!stage.IsOn())
                machine.AnimationEvent_FinishedSeatMovement();
            Assert.True(stage.IsOn());
            // Turning a stage off stands for the player finishing its work, so the next one can
            // follow.
            stage.TurnOff();
            Engine.Step(1);
        }
        // Three seconds for the machine to put out its bags.
        Engine.Step(180);

        DynamicObject[] bags = UnityEngine.Object.FindObjectsOfType<DynamicObject>().Where(x => x.name == "Materials(Clone)").ToArray();
        Assert.Equal(2, bags.Length);

        foreach (DynamicObject bag in bags)
        {
            // The job stays on until the last bag is stacked.
            Assert.True(employment.IsAlreadyOnAJob());
            Engine.BeginContact(bag.GetComponent<Collider>(), stack.GetComponent<Collider>());
            Engine.Step(10);
        }

        Assert.False(employment.IsAlreadyOnAJob());
        // Two stacked bags show as the first two piled bags.
        Assert.Equal(new[] { true, true, false }, piled.Select(x => x.activeSelf));
        // The single bag of 15 equals two stacked bags at 7.5.
        Assert.Equal(new[] { 15 }, Paid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void FireTruckHoseSpraysWhileHeldAndReelsBackToTheTruckAfterRelease()
    {
        PlayerController player = Player(character: true);
        GameObject truck = Prop("FireTruck", go =>
        {
            // The anchor and the nozzle both start at (0,1,-3) under the truck, the point the hose
            // is expected to return to.
            Transform anchor = Child<Transform>(go, "HoseAnchor", new Vector3(0, 1, -3));
            Rigidbody nozzle = Child<Rigidbody>(go, "Hose", new Vector3(0, 1, -3));
            FireTruckHose hose = nozzle.gameObject.AddComponent<FireTruckHose>();
            Set(hose, "lineRenderer", hose.gameObject.AddComponent<LineRenderer>());
            Set(hose, "hoseStartTransform", anchor);
            Set(hose, "hoseStartAnchorTransform", anchor);
            Set(hose, "handGrabPositionTransform", Child<Transform>(hose.gameObject, "Grip"));
            ParticleSystem water = Child<ParticleSystem>(hose.gameObject, "Water");
            Set(hose, "waterParticleSystem", water.gameObject.AddComponent<WaterParticle>());
        });
        FireTruckHose hose = null;
        // The truck is spawned on the network, and the callback finds the hose on the spawned
        // copy.
        NetworkPrefab.SpawnNetworkPrefab(truck, x => hose = x.GetComponentInChildren<FireTruckHose>());
        Engine.Step(1);
        BaseParticle spray = hose.GetComponentInChildren<WaterParticle>();
        ConfigurableJoint joint = hose.GetComponent<ConfigurableJoint>();
        // The player's right hand grabs the hose.
        RagdollHandJoint hand = player.GetPlayerCharacter().GetPlayerBody().GetRightHand();

        hand.ForceGrab(hose.gameObject, null, true);
        Engine.Step(10);
        Assert.True(spray.IsPlaying());
        // While held, the hose sprays and its joint allows 10 of slack.
        Assert.Equal(10f, joint.linearLimit.limit);

        // Dragged off and let go, it stops spraying and is reeled back in.
        hose.GetComponent<Rigidbody>().position = new Vector3(8, 1, 0);
        hand.ForceUngrab();
        Engine.Step(10);
        Assert.False(spray.IsPlaying());
        // On release the joint's slack drops to 0.001, which pulls the nozzle in.
        Assert.Equal(0.001f, joint.linearLimit.limit);
        Engine.Step(180);
        // After three seconds the nozzle is back at its starting point.
        Assert.Equal(new Vector3(0, 1, -3), hose.GetComponent<Rigidbody>().position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AmbulanceRearDoorsSwingOpenTogetherMirroredAndCloseAgain()
    {
        // Only a hosted server is needed; no player takes part.
        HawkNetworkManager.DefaultInstance.HostServer(4);
        new GameObject("VehicleManager").AddComponent<VehicleManager>().enabled = false;
        GameObject go = new GameObject("Ambulance");
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PlayerVehicleRoadMovement>();
        go.AddComponent<PlayerVehicleRoadInput>();
        PlayerVehicleAmbulance ambulance = go.AddComponent<PlayerVehicleAmbulance>();
        // The two rear doors are hinge joints whose spring targets the ambulance drives.
        HingeJoint left = Child<HingeJoint>(go, "LeftDoor"), right = Child<HingeJoint>(go, "RightDoor");
        Set(ambulance, "leftDoorJoint", left);
        Set(ambulance, "rightDoorJoint", right);
        go.SetActive(true);
        Engine.Step(1);

        ambulance.ToggleDoor();
        Engine.Step(10);
        // After 10 steps the left door is part-way, between 1 and 89.
        Assert.InRange(left.spring.targetPosition, 1f, 89f);
        Engine.Step(20);
        Assert.True(ambulance.IsDoorOpened());
        // Once open, the doors are mirrored at 90 and -90.
        Assert.Equal((90f, -90f), (left.spring.targetPosition, right.spring.targetPosition));

        ambulance.ToggleDoor();
        Engine.Step(30);
        Assert.True(ambulance.IsDoorClosed());
        // Both doors return to 0; the right door's value is negated only to pair it with the left
        // one.
        Assert.Equal((0f, 0f), (left.spring.targetPosition, -right.spring.targetPosition));
        Assert.Empty(exceptions);
    }

    // A body of the given mass moving into the collider at the given speed.
    private static void Ram(Collider target, float mass, float speed)
    {
        GameObject go = new GameObject("Body");
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = mass;
        // Its momentum is mass times speed along x.
        body.velocity = new Vector3(speed, 0, 0);
        Engine.BeginContact(go.AddComponent<BoxCollider>(), target);
        // The body is gone after one step, so each ram is a single blow.
        UnityEngine.Object.Destroy(go);
        Engine.Step(1);
    }

    [Fact]
    public void HydrantKnockedHardEnoughBreaksAndSpraysWaterForFifteenSeconds()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        GameObject fountain = new GameObject("WaterFountain");
        fountain.SetActive(false);
        fountain.AddComponent<ParticleSystem>();
        fountain.AddComponent<WaterParticle>();
        Engine.AddResource("WaterFountain", fountain);
        // The fountain is registered so the hydrant can spawn it at the nozzle.
        fountain.SetActive(true);
        GameObject top = new GameObject("TopHalf");
        Transform nozzle = new GameObject("Nozzle").transform;
        FireHydrant hydrant = Add<FireHydrant>("FireHydrant", ("waterFountainParticlePrefab", fountain.GetComponent<BaseParticle>()),
            ("topHalfHydrant", top), ("particleTransform", nozzle));
        Collider collider = hydrant.gameObject.AddComponent<BoxCollider>();
        Engine.Step(1);

        // 50 kg at 1.98 m/s is short of the 100 it takes; at 2 m/s it breaks.
        Ram(collider, 50f, 1.98f);
        Assert.True(top.activeSelf);
        Assert.Empty(nozzle.GetComponentsInChildren<BaseParticle>());
        // 50 × 2 = 100 breaks it: the top half is hidden and water plays.
        Ram(collider, 50f, 2f);
        Assert.False(top.activeSelf);
        BaseParticle water = nozzle.GetComponentInChildren<BaseParticle>();
        Assert.True(water.IsPlaying());

        // Still playing at 14 seconds.
        Engine.Step(60 * 14);
        Assert.True(water.IsPlaying());
        Engine.Step(60 * 2);
        // By 16 seconds it has stopped; the && also accepts a particle that was destroyed.
        Assert.False(water && water.IsPlaying());
        Assert.Empty(exceptions);
    }

    // A paper cannon as the news round's prefab holds it: a one-seat interact, its aim and the muzzle papers leave by.
    private static PlayerControlledCannon Cannon(GameObject job, GameObject paper, int i)
    {
        GameObject go = new GameObject("Cannon" + i);
        go.transform.SetParent(job.transform, false);
        // Cannons stand 3 apart along x under the job.
        go.transform.localPosition = new Vector3(i * 3, 0, 0);
        go.AddComponent<Rigidbody>().isKinematic = true;
        PlayerSeat seat = Child<PlayerSeat>(go, "Seat");
        ActionEnterExitInteract interact = go.AddComponent<ActionEnterExitInteract>();
        // One seat per cannon, written into the interact's nested seatAllocation.
        Set(GetField(interact, "seatAllocation"), "playerSeats", new[] { seat });
        Child<CameraFocusVehicle>(go, "CameraFocus");
        PlayerControlledCannon cannon = go.AddComponent<PlayerControlledCannon>();
        // The cannon fires copies of the paper prop from a muzzle 1 up and 1 ahead.
        Set(cannon, "prefabToFire", paper);
        Set(cannon, "prefabFirePoint", Child<Transform>(go, "Muzzle", new Vector3(0, 1, 1)));
        return cannon;
    }

    private static object GetField(object target, string field)
    {
        // DeclaredOnly with the walk up the hierarchy reaches private fields declared on base
        // types, which a single GetField on the derived type does not return.
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            if (info != null)
                return info.GetValue(target);
        }
        // If no type in the chain declares the field, this throws.
        throw new MissingFieldException(target.GetType().Name, field);
    }

    [Theory]
    [InlineData(2, 100)]
    [InlineData(1, 0)]
    public void NewsRoundCompletesWhenTheTrainEndsItsRunWithAPaperFiredIntoEveryDropAndPaysPerPaper(int papers, int completionPay)
    {
        PlayerController player = Player(character: true);
        GameObject paper = Prop("Paper");
        PlayerControlledCannon[] cannons = null;
        Transform[] exits = null;
        TrainTrackNode end = null;
        Transform drops = null;
        NewsRoundJobMission prefab = Prefab<NewsRoundJobMission>("NewsRoundJob", go =>
        {
            cannons = Enumerable.Range(0, 4).Select(i => Cannon(go, paper, i)).ToArray();
            // Four exits, one per cannon, 5 behind the job.
            exits = Enumerable.Range(0, 4).Select(i => Child<Transform>(go, "Exit" + i, new Vector3(i, 0, -5))).ToArray();
            // The last track node is 200 ahead; reaching it ends the run.
            end = Child<TrainTrackNode>(go, "LastNode", new Vector3(0, 0, 200));
            drops = Child<Transform>(go, "Drops");
            for (int i = 0; i < 2; i++)
            {
                // Two drops at (20,0,0) and (20,0,50), the only trigger events under the job, so
                // targets holds exactly these two.
                ColliderTriggerEvent drop = Child<ColliderTriggerEvent>(drops.gameObject, "Drop" + i, new Vector3(20, 0, 50 * i));
                Set(drop, "onTriggerEnter", new ColliderTriggerUnityEvent());
                Set(drop, "onTriggerExit", new ColliderTriggerUnityEvent());
                drop.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            }
        }, ("rewardsOnComplete", CompletionPay(100)));
        Set(prefab, "playerCannons", cannons);
        Set(prefab, "playerExitSpawns", exits);
        Set(prefab, "lastTrackNode", end);
        Set(prefab, "triggerParent", drops);
        JobMission job = StartJob<NewsRoundJobDispensor>(prefab, player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());
        // The player is seated in a cannon (the last one), which stays locked for the run.
        PlayerControlledCannon seat = job.GetComponentsInChildren<PlayerControlledCannon>()[3];
        Assert.Equal(player, seat.GetActionInteract().GetDriverController());
        ColliderTriggerEvent[] targets = job.GetComponentsInChildren<ColliderTriggerEvent>();

        // Only the cannons' papers count.
        Engine.BeginContact(UnityEngine.Object.Instantiate(paper).GetComponent<Collider>(), targets[0].GetComponent<Collider>());
        Engine.Step(60);
        Assert.True(targets[0].gameObject.activeSelf);

        Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
        foreach (ColliderTriggerEvent target in targets.Take(papers))
        {
            // Pressing fire for 5 steps shoots from the player's cannon; the 60 steps after let
            // the paper fly.
            input.SetButton("VehicleFire", true);
            Engine.Step(5);
            input.SetButton("VehicleFire", false);
            Engine.Step(60);
            // The fired paper is found as the single clone whose last grabber is the player.
            DynamicObject shot = UnityEngine.Object.FindObjectsOfType<DynamicObject>().Single(x => x.name == "Paper(Clone)" && x.GetLastGrabber() == player);
            Engine.BeginContact(shot.GetComponent<Collider>(), target.GetComponent<Collider>());
            Engine.Step(5);
            // A drop is deactivated once a fired paper enters it.
            Assert.False(target.gameObject.activeSelf);
        }
        // The job does not end when the drops are hit, only when the train reaches the end.
        Assert.True(employment.IsAlreadyOnAJob());

        // The train reaches the end of its track.
        job.GetComponentInChildren<TrainTrackNode>().OnTrainPartReachedNode(null, null);
        Engine.Step(60);

        Assert.False(employment.IsAlreadyOnAJob());
        // Ending the run takes the player out of the cannon.
        Assert.Null(seat.GetActionInteract().GetDriverController());
        Assert.Equal(completionPay, employment.GetLocalMoney());
        // Each paper fired into a drop adds 2 to a single bag.
        Assert.Equal(new[] { 2 * papers }, Paid());
        Assert.Empty(exceptions);
    }
}
