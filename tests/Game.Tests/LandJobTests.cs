/*
 * Drives the land jobs (ploughing, harvesting, mining, woodcutting and fishing) along with the
 * machines, crops and animals they rely on, using a hosted player and scene objects built in code.
 * Most helpers create objects inactive, set serialized fields by reflection with Set, register
 * prefabs with Engine.AddResource and then activate them, so Awake reads filled fields. Physics
 * contact is produced with Engine.BeginContact, or by calling a handler directly, followed by
 * Engine.Step. Jobs start through their dispensors and end through a delivery, a timer or
 * quitting; they are checked by IsAlreadyOnAJob turning false and by the money bags spawned as
 * pay. The crop-growth and fishing timings bear out 60 steps per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

public class LandJobTests : GameTest
{
    /// <summary>
    /// Shared by FarmField and every farm mission, so each mission finds the same field.
    /// </summary>
    private const string FarmGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c01";

    // The host's player standing in the world.
    private static PlayerController PlayerOnFoot()
    {
        // The player starts with no money, so every value MoneyBagsPaid returns comes from a job.
        // The body transform gives the player a place in the world.
        PlayerController player = HostPlayer(0);
        player.SetPlayerTransform(new GameObject("PlayerBody").transform);
        return player;
    }

    private static int[] MoneyBagsPaid() =>
        Object.FindObjectsOfType<MoneyBag>().Where(x => x.networkObject != null).Select(x => x.GetMoney()).OrderBy(x => x).ToArray();

    // A job mission prefab, its serialized fields set before it is registered.
    private static T MissionPrefab<T>(string name, params (string field, object value)[] fields) where T : JobMission
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<JobMissionObjective>();
        T mission = prefab.AddComponent<T>();
        // Each (field, value) pair is written into the mission before activation, so the mission
        // wakes with them set.
        foreach ((string field, object value) in fields)
            Set(mission, field, value);
        Engine.AddResource(name, prefab);
        prefab.SetActive(true);
        return mission;
    }

    // A scene object that others find by its GUID.
    private static GameObject WithGuid(string name, string guid)
    {
        // The object is left inactive; the caller adds its own components and activates it.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        return go;
    }

    // A 4 x 4 farm field: its splat texture is 30 x 30 pixels.
    private static MeshGroundDisplacement FarmField()
    {
        GameObject go = WithGuid("FarmField", FarmGuid);
        // The bounds are 4 wide and 4 deep with no height. With bCalculatePercentages set, the
        // ground tracks the flattened share that GetFlatternedPercent reports.
        Mesh mesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(4f, 0f, 4f)) };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        MeshGroundDisplacement ground = go.AddComponent<MeshGroundDisplacement>();
        Set(ground, "bCalculatePercentages", true);
        go.SetActive(true);
        return ground;
    }

    // Where an impactor's downward cast meets the field (the stand-in has no physics to cast against).
    private static bool Stamp(MeshGroundDisplacement ground, Vector2 uv, int scale) =>
        (bool)typeof(MeshGroundDisplacement).GetMethod("Impact", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(Vector2), typeof(int) })
            .Invoke(ground, new object[] { uv, scale });

    [Fact]
    public void PloughingAllButAFifthOfTheFieldCompletesThePlowingJobAndPaysItsMoney()
    {
        PlayerController player = PlayerOnFoot();
        MeshGroundDisplacement field = FarmField();
        FarmPlowingJobMission mission = MissionPrefab<FarmPlowingJobMission>("FarmPlowingJob", ("farmGuid", FarmGuid), ("money", 35));
        FarmPlowingJobDispensor dispensor = Add<FarmPlowingJobDispensor>("PlowingDispensor", ("jobMissionPrefabs", new[] { mission }));
        // The farm system holds the single dispensor; two steps let everything start.
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", new List<JobDispensorBehaviour> { dispensor }));
        Engine.Step(2);

        // No callback is passed, and the job is tracked through the player's employment.
        dispensor.StartJob(player, null);
        Engine.Step(2);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        // 475 of the 900 pixels, then 735: a fifth of the field is given, so 720 flattened count as all of it.
        Assert.True(Stamp(field, new Vector2(0.5f, 0.5f), 4));
        Engine.Step(70);
        Assert.True(employment.IsAlreadyOnAJob());
        // After the first stamp the field is 475 / 720 × 100 ≈ 65.97 percent flattened, short of
        // completion, so the job is still running.
        Assert.Equal(475f / 720f * 100f, field.GetFlatternedPercent(), 3);
        Assert.True(Stamp(field, new Vector2(0.5f, 0.5f), 5));
        // 735 flattened pixels pass the 720 target. Within the 70 steps the job completes and one
        // bag of the mission's 35 money is spawned.
        Engine.Step(70);

        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(new[] { 35 }, MoneyBagsPaid());
        // If the check fails, the message lists any logged exceptions.
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        // Creates a named child GameObject under parent and adds the requested component to it.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    private static ColliderTriggerEvent TriggerIn(GameObject parent, string name)
    {
        ColliderTriggerEvent trigger = Child<ColliderTriggerEvent>(parent, name);
        // A trigger collider with both events created, so the component it is handed to can
        // subscribe to them.
        trigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        trigger.onTriggerEnter = new ColliderTriggerUnityEvent();
        trigger.onTriggerExit = new ColliderTriggerUnityEvent();
        return trigger;
    }

    // A loose networked object as a prefab: a body that triggers can see.
    private static GameObject BodyPrefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        // DynamicObject, Rigidbody and BoxCollider give every spawned copy a collider for
        // Engine.BeginContact and a body the game can move.
        prefab.AddComponent<DynamicObject>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        Engine.AddResource(name, prefab);
        prefab.SetActive(true);
        return prefab;
    }

    // The harvesting job's field of crops (instances of one crop prefab) and the delivery trigger, in the farm system.
    private static FarmHarvestingJobDispensor HarvestingDispensor(int crops)
    {
        // The field that the mission points at through FarmGuid.
        FarmField();
        GameObject cropPrefab = new GameObject("Crop");
        cropPrefab.SetActive(false);
        cropPrefab.AddComponent<BoxCollider>();
        FarmCrop cropAsset = cropPrefab.AddComponent<FarmCrop>();
        // A harvested crop is replaced by a body spawned from this prefab, and that body is what
        // gets carried to the delivery trigger.
        Set(cropAsset, "harvestVersionPrefab", BodyPrefab("HarvestedCrop"));
        Engine.AddResource("Crop", cropPrefab);
        cropPrefab.SetActive(true);

        GameObject prefab = new GameObject("FarmHarvestingJob");
        prefab.SetActive(false);
        // Crops are children of the mission prefab, one per unit along x, so every started job
        // brings its own row of crops.
        for (int i = 0; i < crops; i++)
        {
            GameObject crop = Object.Instantiate(cropPrefab, prefab.transform);
            crop.transform.position = new Vector3(i, 0f, 0f);
        }
        prefab.AddComponent<JobMissionObjective>();
        FarmHarvestingJobMission mission = prefab.AddComponent<FarmHarvestingJobMission>();
        Set(mission, "farmGuid", FarmGuid);
        // Each accepted delivery is worth 7; the tests see one bag of 7.
        Set(mission, "moneyPerDelivery", 7);
        Set(mission, "cropDeliveryTrigger", TriggerIn(prefab, "CropDelivery"));
        Engine.AddResource("FarmHarvestingJob", prefab);
        prefab.SetActive(true);
        FarmHarvestingJobDispensor dispensor = Add<FarmHarvestingJobDispensor>("HarvestingDispensor", ("jobMissionPrefabs", new[] { mission }));
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", new List<JobDispensorBehaviour> { dispensor }));
        Engine.Step(2);
        return dispensor;
    }

    private static FarmHarvestingJobMission HarvestingJob(PlayerController player, int crops, List<HawkNetworkBehaviour> harvested)
    {
        FarmHarvestingJobDispensor dispensor = HarvestingDispensor(crops);
        FarmHarvestingJobMission job = null;
        // The callback captures the spawned mission instance rather than the prefab.
        dispensor.StartJob(player, x => job = (FarmHarvestingJobMission)x);
        Engine.Step(2);
        // Every crop of this instance reports its harvested body into the caller's list, in
        // cutting order.
        foreach (FarmCrop crop in job.GetComponentsInChildren<FarmCrop>())
            crop.onCropHarvested += (c, b) => harvested.Add(b);
        return job;
    }

    private static void Enter(ColliderTriggerEvent trigger, Component body)
    {
        // Starts a contact between the trigger's collider and the body's collider, then steps once
        // so the trigger's enter event is handled.
        Engine.BeginContact(trigger.GetComponent<Collider>(), body.GetComponent<Collider>());
        Engine.Step(1);
    }

    [Fact]
    public void HarvestingJobTakesNoDeliveryBeforeEveryCropIsCutAndFailsWhenACutCropIsLost()
    {
        PlayerController player = PlayerOnFoot();
        List<HawkNetworkBehaviour> harvested = new List<HawkNetworkBehaviour>();
        FarmHarvestingJobMission job = HarvestingJob(player, 2, harvested);
        ColliderTriggerEvent delivery = job.GetComponentInChildren<ColliderTriggerEvent>();
        FarmCrop[] crops = job.GetComponentsInChildren<FarmCrop>();
        Transform harvester = new GameObject("HarvesterSpawnPoint").transform;

        crops[0].Harvest(harvester);
        // A freshly cut crop's body starts at zero scale.
        Assert.Equal(Vector3.zero, harvested[0].transform.localScale);
        // The body is delivered while the second crop is still uncut; it survives, so the delivery
        // was not taken.
        Enter(delivery, harvested[0]);
        Assert.True(harvested[0]);

        crops[1].Harvest(harvester);
        Engine.Step(30);
        // After 30 steps the cut body has grown to full scale.
        Assert.Equal(Vector3.one, harvested[0].transform.localScale);
        // Destroying this body does not end the job.
        harvested[0].networkObject.Destroy();
        Engine.Step(1);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        // Delivering the second crop's body ends the job with a single payment of 7, one
        // delivery's worth.
        Enter(delivery, harvested[1]);
        Engine.Step(2);
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 7 }, MoneyBagsPaid());
    }

    [Fact]
    public void FarmSystemOffersTheNextJobOnceOneIsDoneAndTheSameOneAgainWhenItFails()
    {
        PlayerController player = PlayerOnFoot();
        MeshGroundDisplacement field = FarmField();
        FarmPlowingJobMission plough = MissionPrefab<FarmPlowingJobMission>("FarmPlowingJob", ("farmGuid", FarmGuid));
        FarmSeedingJobMission seed = MissionPrefab<FarmSeedingJobMission>("FarmSeedingJob", ("farmGuid", FarmGuid));
        JobDispensorBehaviour[] dispensors =
        {
            Add<FarmPlowingJobDispensor>("PlowingDispensor", ("jobMissionPrefabs", new[] { plough })),
            Add<FarmSeedingJobDispensor>("SeedingDispensor", ("jobMissionPrefabs", new[] { seed })),
        };
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", dispensors.ToList()));
        Engine.Step(2);
        // Exactly one dispensor is active after setup. The test does not depend on which one, and
        // takes the other as second.
        JobDispensorBehaviour first = Assert.Single(dispensors, x => x.gameObject.activeSelf);
        JobDispensorBehaviour second = dispensors.Single(x => x != first);

        JobMission job = null;
        first.StartJob(player, x => job = x);
        Engine.Step(2);
        // This scale-10 stamp lets the first job finish within the 150 steps. Afterwards the job
        // is gone and only the other dispensor is active.
        Stamp(field, new Vector2(0.5f, 0.5f), 10);
        Engine.Step(150);
        Assert.False(job);
        Assert.False(first.gameObject.activeSelf);
        Assert.True(second.gameObject.activeSelf);

        second.StartJob(player, x => job = x);
        Engine.Step(2);
        // Quitting ends the job without completing it. The same dispensor stays active and the
        // first one stays off.
        job.QuitJob(player);
        Engine.Step(70);
        Assert.False(job);
        Assert.True(second.gameObject.activeSelf);
        Assert.False(first.gameObject.activeSelf);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void FarmSystemWithAnEmptySlotInItsListStillOffersOneOfItsJobs()
    {
        PlayerOnFoot();
        FarmField();
        FarmPlowingJobMission plough = MissionPrefab<FarmPlowingJobMission>("FarmPlowingJob", ("farmGuid", FarmGuid));
        FarmSeedingJobMission seed = MissionPrefab<FarmSeedingJobMission>("FarmSeedingJob", ("farmGuid", FarmGuid));
        JobDispensorBehaviour[] dispensors =
        {
            Add<FarmPlowingJobDispensor>("PlowingDispensor", ("jobMissionPrefabs", new[] { plough })),
            Add<FarmSeedingJobDispensor>("SeedingDispensor", ("jobMissionPrefabs", new[] { seed })),
        };
        // A null between the two dispensors must neither throw nor keep one of them from being
        // offered.
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", new List<JobDispensorBehaviour> { dispensors[0], null, dispensors[1] }));
        Engine.Step(2);

        Assert.Single(dispensors, x => x.gameObject.activeSelf);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private const string RockMachineGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c02";

    // The mine's rock machine: a crusher trigger and a cart whose animator states report to it.
    private static RockMachine RockMachineInMine()
    {
        GameObject go = WithGuid("RockMachine", RockMachineGuid);
        RockMachine machine = go.AddComponent<RockMachine>();
        // The crusher trigger takes ore in, and the cart animator's state exits, passed on through
        // CartLeaves, move the ore through the machine.
        Set(machine, "crushColliderTrigger", TriggerIn(go, "Crusher"));
        Set(machine, "mineCartAnimator", Child<Animator>(go, "MineCart"));
        Set(machine, "processingOreParticles", new ProcessingOreParticle[0]);
        go.SetActive(true);
        return machine;
    }

    // The cart leaving one of its animator states.
    private static void CartLeaves(RockMachine machine, RockMachineAnimation_State state)
    {
        // A RockMachineAnimation is made by hand and its OnStateExit is called directly with a
        // default AnimatorStateInfo and layer 0, as the animator would on leaving that state. The
        // step lets the machine react.
        RockMachineAnimation behaviour = ScriptableObject.CreateInstance<RockMachineAnimation>();
        Set(behaviour, "animation_State", state);
        behaviour.OnStateExit(machine.GetComponentInChildren<Animator>(), default, 0);
        Engine.Step(1);
    }

    private static MineOre Ore(MineOreType type, int worth)
    {
        GameObject prefab = BodyPrefab(type + "Ore");
        prefab.SetActive(false);
        // The ore's MineOreData carries its type and the money it is worth when paid out.
        Set(prefab.AddComponent<MineOre>(), "mineOreData", new MineOreData { mineOreType = type, worthMoney = worth });
        prefab.SetActive(true);
        MineOre ore = null;
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => ore = x.GetComponent<MineOre>());
        return ore;
    }

    private static void MinerOnTheJob(PlayerController player)
    {
        MinerJobMission mission = MissionPrefab<MinerJobMission>("MinerJob", ("rockMachineGUIDStr", RockMachineGuid),
            ("ironDoorsGUIDStr", Guid.Empty.ToString()), ("secretTempleRoomGUIDStr", Guid.Empty.ToString()));
        // A 5-second timer, which is 300 steps at 60 a second, ends the miner's job.
        Set(mission.gameObject.AddComponent<JobMissionTimer>(), "jobTimerInSeconds", 5UL);
        MinerJobDispensor dispensor = Add<MinerJobDispensor>("MinerDispensor", ("jobMissionPrefabs", new[] { mission }));
        Engine.Step(1);
        dispensor.StartJob(player, null);
        Engine.Step(1);
    }

    [Fact]
    public void OreCrushedByTheRockMachineIsPaidToTheMinersWhenTheirTimeIsUp()
    {
        PlayerController player = PlayerOnFoot();
        RockMachine machine = RockMachineInMine();
        ColliderTriggerEvent crusher = machine.GetComponentInChildren<ColliderTriggerEvent>();
        MinerOnTheJob(player);

        // Gold (250) goes in before the first ToProcessing exit and iron (40) before the second,
        // and each run ends with FromProcessing. When time is up the miner is paid 250 + 40 = 290
        // in one bag.
        Enter(crusher, Ore(MineOreType.Gold, 250));
        CartLeaves(machine, RockMachineAnimation_State.ToProcessing);
        Enter(crusher, Ore(MineOreType.Iron, 40));
        CartLeaves(machine, RockMachineAnimation_State.FromProcessing);
        CartLeaves(machine, RockMachineAnimation_State.ToProcessing);
        CartLeaves(machine, RockMachineAnimation_State.FromProcessing);

        Engine.Step(300);
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 290 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private const string MillGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c03", PlanksGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c04";

    // The lumber mill's saw: the tree goes onto its trigger, its animator's events run the two saws.
    private static LumberMillSaw MillSaw()
    {
        GameObject go = WithGuid("LumberMillSaw", MillGuid);
        LumberMillSaw saw = go.AddComponent<LumberMillSaw>();
        Set(saw, "treePlacementTrigger", TriggerIn(go, "TreePlacement"));
        Set(saw, "mainAnimator", go.GetComponent<Animator>());
        Set(saw, "sawAnimator", Child<Animator>(go, "Saws"));
        Set(saw, "planksDynamicPrefab", BodyPrefab("Planks"));
        Set(saw, "planksSpawnPointTransform", Child<Transform>(go, "PlanksSpawn"));
        Set(saw, "planksSecondSpawnPointTransform", Child<Transform>(go, "PlanksSpawn2"));
        go.SetActive(true);
        return saw;
    }

    // A tree as the saw's animator takes it through: first saw, log handed on, second saw, planks dropped.
    private static void SawTree(LumberMillSaw saw)
    {
        // The calls follow the animator's event order, first saw then second saw, and the steps
        // between them let each stage's work run.
        saw.AnimationEvent_Stage1SawingStarted();
        Engine.Step(125);
        saw.OnStage1Complete();
        saw.AnimationEvent_Stage2SawingStarted();
        Engine.Step(245);
        saw.AnimationEvent_PlanksDroppedOff();
        saw.OnStage2Complete();
        Engine.Step(1);
    }

    private static GameObject TreePrefab()
    {
        GameObject prefab = new GameObject("LumberTree");
        prefab.SetActive(false);
        prefab.AddComponent<BoxCollider>();
        LumberTree tree = prefab.AddComponent<LumberTree>();
        GameObject falling = BodyPrefab("LumberTreeDynamic");
        falling.AddComponent<LumberTreeCut>();
        Set(tree, "lumberTreeDynamicPrefab", falling);
        Set(tree, "lumberTreeGameObject", Child<Transform>(prefab, "Trunk").gameObject);
        Set(tree, "handToolHitParticlePrefab", new GameObject("ChopParticle").AddComponent<BaseParticle>());
        Engine.AddResource("LumberTree", prefab);
        prefab.SetActive(true);
        return prefab;
    }

    private static void Hit(Component tool, Component target, int times)
    {
        for (int i = 0; i < times; i++)
        {
            // Each blow waits 31 steps, just over half a second at 60 a second, then touches the
            // target and releases it.
            Engine.Step(31);
            Engine.BeginContact(tool.GetComponent<Collider>(), target.GetComponent<Collider>());
            Engine.EndContact(tool.GetComponent<Collider>(), target.GetComponent<Collider>());
        }
    }

    [Fact]
    public void ChoppedTreeSawnAtTheMillGivesTwoPlanksThatPayTheWoodcutterPerPlankDelivered()
    {
        PlayerController player = PlayerOnFoot();
        LumberMillSaw saw = MillSaw();
        GameObject placement = WithGuid("PlanksPlacement", PlanksGuid);
        Set(placement.AddComponent<LumberPlanksPlacement>(), "plankGameObjects", Enumerable.Range(0, 4).Select(i => new GameObject("Plank" + i)).ToArray());
        placement.SetActive(true);

        GameObject axe = BodyPrefab("Axe");
        axe.AddComponent<HandTool>();
        WoodCutterJobMission mission = MissionPrefab<WoodCutterJobMission>("WoodCutterJob", ("maxTrees", 1), ("moneyPerPlank", 6),
            ("lumberTreePrefab", TreePrefab()), ("lumberMillGUIDStr", MillGuid), ("plankPlacementGUIDStr", PlanksGuid), ("dynamicAxePrefabs", new[] { axe }));
        Transform spawnPoints = Child<Transform>(mission.gameObject, "TreeSpawnPoints");
        Child<Transform>(spawnPoints.gameObject, "TreeSpawnPoint").position = new Vector3(10f, 0f, 0f);
        Set(mission, "treeSpawnPointsParent", spawnPoints);
        Set(mission, "planksTriggerCollider", TriggerIn(mission.gameObject, "PlanksDelivery"));
        WoodCutterJobDispensor dispensor = Add<WoodCutterJobDispensor>("WoodCutterDispensor", ("jobMissionPrefabs", new[] { mission }));
        Engine.Step(1);

        WoodCutterJobMission job = null;
        dispensor.StartJob(player, x => job = (WoodCutterJobMission)x);
        Engine.Step(1);
        // Only spawned copies have a network object, so the prefab templates for the tree and the
        // axe are skipped.
        LumberTree tree = Object.FindObjectsOfType<LumberTree>().Single(x => x.networkObject != null);
        HandTool playersAxe = Object.FindObjectsOfType<HandTool>().Single(x => x.GetComponent<DynamicObject>().networkObject != null);
        // Three spaced blows fell the tree: its trunk is hidden and a LumberTreeCut body appears.
        Hit(playersAxe, tree, 3);
        Assert.False(tree.transform.Find("Trunk").gameObject.activeSelf);

        LumberTreeCut fallen = Object.FindObjectOfType<LumberTreeCut>();
        List<HawkNetworkBehaviour> planks = new List<HawkNetworkBehaviour>();
        saw.onPlankSpawned += planks.Add;
        // The fallen trunk is taken and destroyed on entering the saw's placement trigger.
        Enter(saw.GetComponentInChildren<ColliderTriggerEvent>(), fallen);
        Assert.False(fallen);
        SawTree(saw);
        // One sawn tree drops two planks.
        Assert.Equal(2, planks.Count);

        ColliderTriggerEvent delivery = job.GetComponentsInChildren<ColliderTriggerEvent>().Single();
        // Each plank delivered pays 6, so the job ends with one bag of 2 × 6 = 12.
        foreach (HawkNetworkBehaviour plank in planks)
            Enter(delivery, plank);
        Engine.Step(2);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 12 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private const string FishGuid = "3d6f1c2a8b4e4a7d9c105e2f3a4b6c05";

    // A fishing area holding one fish (a money bag of the Fish kind), and the fishing system that knows it.
    private static FishAreaScriptableObject Lake(int fishWorth)
    {
        GameObject fish = BodyPrefab("Trout");
        fish.SetActive(false);
        MoneyBag bag = fish.AddComponent<MoneyBag>();
        // The fish prefab is a money bag worth the given amount, of MoneyType.Fish, which the fish
        // bank accepts.
        Set(bag, "money", fishWorth);
        bag.SetMoneyType(MoneyType.Fish);
        fish.SetActive(true);
        // The prefab is registered under FishGuid, and the catchable's AssetReference uses the
        // same key, so loading the reference yields this prefab.
        Engine.AddResource(FishGuid, fish);
        FishCatchableScriptableObject trout = ScriptableObject.CreateInstance<FishCatchableScriptableObject>();
        Set(trout, "prefabDynamic", new UnityEngine.AddressableAssets.AssetReference(FishGuid));
        Set(trout, "rarity", FishCatchableRarity.Common);
        FishAreaScriptableObject lake = ScriptableObject.CreateInstance<FishAreaScriptableObject>();
        Set(lake, "uniqueid", 5u);
        Set(lake, "fishCatchables", new[] { trout });
        // The lake is the default area and no other areas are listed. A cast at the origin in the
        // bite test gets the lake's trout.
        Add<FishingSystem>("FishingSystem", ("defaultFishArea", lake), ("fishAreas", new FishAreaScriptableObject[0]),
            ("textureSize", 4), ("bakedTexture", new Texture2D(4, 4)));
        return lake;
    }

    // A rod on the shore that the player takes hold of.
    private static FishingRod RodHeldBy(PlayerController player)
    {
        GameObject go = new GameObject("FishingRod");
        go.SetActive(false);
        FishingRod rod = go.AddComponent<FishingRod>();
        ActionEnterExitInteract action = go.AddComponent<ActionEnterExitInteract>();
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        // The rod's seat is what lets RequestEnter make the player its driver.
        Set(seats, "playerSeats", new[] { Child<PlayerSeat>(go, "Seat") });
        Set(action, "seatAllocation", seats);
        Set(rod, "actionInteract", action);
        Set(rod, "spawnCatchableTransform", Child<Transform>(go, "CatchSpawn"));
        go.SetActive(true);
        Engine.Step(1);
        action.RequestEnter(player);
        Engine.Step(1);
        return rod;
    }

    // The driver's client reports the fish it reeled in (area id, catchable index), as the rod sends it.
    private static void ReelIn(FishingRod rod, FishAreaScriptableObject area)
    {
        // The RPC id is a private instance field read by reflection. The message carries the
        // area's unique id and catchable index 0 to the host, as a client that reeled in a fish
        // would send it.
        byte rpc = (byte)typeof(FishingRod).GetField("RPC_SERVER_CAUGHT_FISH", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rod);
        rod.networkObject.SendRPC(rpc, RPCRecievers.Host, area.GetUniqueID(), (sbyte)0);
        Engine.Step(1);
    }

    [Fact]
    public void FishCaughtOnTheJobAndSoldAtTheFishBankPayTheBaseMoneyPlusTheirWorth()
    {
        PlayerController player = PlayerOnFoot();
        FishAreaScriptableObject lake = Lake(30);
        GameObject penObject = new GameObject("FishPen");
        penObject.SetActive(false);
        Set(penObject.AddComponent<FishPen>(), "fishParents", new[] { new FishPenFish { parent = Child<Transform>(penObject, "Slot") } });
        FishBank bank = Child<FishBank>(penObject, "FishBank");
        Set(bank, "moneyDepositEvent", TriggerIn(bank.gameObject, "Deposit"));
        Set(bank, "acceptedMoneyTypes", MoneyType.Fish);
        penObject.SetActive(true);

        // Two fish are to be caught, with 20 base money.
        JobMission mission = MissionPrefab<FishingJobMission>("FishingJob", ("fishToCatchCount", 2), ("baseMoney", 20));
        Set(mission, "fishAreaMinimapIcon", Child<MinimapIcon>(mission.gameObject, "FishingArea"));
        GenericJobDispensor dispensor = Add<GenericJobDispensor>("FishingDispensor", ("jobMissionPrefabs", new[] { mission }));
        Engine.Step(1);
        dispensor.StartJob(player, null);
        Engine.Step(1);

        List<MoneyBag> fish = new List<MoneyBag>();
        FishingRod rod = RodHeldBy(player);
        rod.onServerFishCaught += (p, f) => fish.Add(f.GetComponent<MoneyBag>());
        ReelIn(rod, lake);
        // Landing a fish leaves the rod without a driver, so the player re-enters before the
        // second catch.
        Assert.False(rod.GetComponent<ActionEnterExitInteract>().GetDriverController());
        rod.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        ReelIn(rod, lake);
        Assert.Equal(2, fish.Count);
        // Caught fish carry no money of their own.
        Assert.All(fish, x => Assert.Equal(0, x.GetMoney()));

        foreach (MoneyBag caught in fish)
        {
            // The last grabber marks who sold each fish.
            caught.GetComponent<DynamicObject>().SetLastGrabber(player);
            Enter(bank.GetMoneyDepositTrigger(), caught);
        }
        Engine.Step(2);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        // The 20 base money plus the two fish worth 30 each gives one bag of 80.
        Assert.Equal(new[] { 80 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void ACastLineBitesNoSoonerThanThreeSecondsAfterTheCastOrAMissAndABiteNotStruckWithinThreeSecondsIsMissed()
    {
        // A fixed seed makes the random waits repeatable.
        UnityEngine.Random.InitState(11);
        FishAreaScriptableObject lake = Lake(30);
        List<float> bites = new List<float>(), misses = new List<float>();
        FishCatchableScriptableObject bitten = null;
        object line = new object();
        float cast = Time.time;

        // The line object serves only as a key: StopAwaitCatchable with the same object ends the
        // wait.
        FishingSystem.Instance.StartAwaitCatchable(line, Vector3.zero, (area, fish) => { bites.Add(Time.time); bitten = fish; }, () => misses.Add(Time.time));
        // There are 30 seconds of waiting, then another 30 seconds after stopping, during which no
        // bite or miss may come.
        Engine.Step(60 * 30);
        FishingSystem.Instance.StopAwaitCatchable(line);
        Engine.Step(60 * 30);

        Assert.Same(lake.GetAllCatchables()[0], bitten);
        Assert.True(bites.Count >= 2);
        // Bites and misses alternate starting with a bite. There are as many bites as misses, or
        // one more when the last bite was still pending at the stop.
        Assert.Equal(bites.Count, misses.Count + (bites.Count > misses.Count ? 1 : 0));
        for (int i = 0; i < bites.Count; i++)
        {
            // Each bite comes at least 3 seconds after the cast (for the first) or after the
            // previous miss.
            Assert.True(bites[i] - (i == 0 ? cast : misses[i - 1]) >= 3f);
            if (i < misses.Count)
                Assert.InRange(misses[i] - bites[i], 3f, 3.02f);
        }
        Assert.True(bites.Concat(misses).Max() < cast + 30.1f);
    }

    [Fact]
    public void ARarityPassedWithNoFishInTheAreaFallsThroughToTheNextAndAllRollsFailedGiveNothing()
    {
        UnityEngine.Random.InitState(5);
        FishCatchableScriptableObject Fish(FishCatchableRarity rarity)
        {
            FishCatchableScriptableObject fish = ScriptableObject.CreateInstance<FishCatchableScriptableObject>();
            Set(fish, "rarity", rarity);
            return fish;
        }
        FishCatchableScriptableObject boot = Fish(FishCatchableRarity.Junk), crab = Fish(FishCatchableRarity.Rare);
        FishAreaScriptableObject pond = ScriptableObject.CreateInstance<FishAreaScriptableObject>();
        // The null slot must be passed over without error.
        Set(pond, "fishCatchables", new[] { crab, null, boot });

        FishCatchableScriptableObject[] catches = Enumerable.Range(0, 3000).Select(_ => pond.GetRandomFishCatchable()).ToArray();

        // Junk passes three times in ten; the rest fall through Common and Uncommon (none here) to Rare.
        Assert.InRange(catches.Count(x => x == boot), 840, 960);
        // The ranges centre on 900, 630 and 1470 of the 3000 rolls: 0.3 junk, 0.7 × 0.3 = 0.21
        // rare, and 0.7 × 0.7 = 0.49 returning null, each within ±60.
        Assert.InRange(catches.Count(x => x == crab), 570, 690);
        Assert.InRange(catches.Count(x => x == null), 1410, 1530);
    }

    // A harvester: its arm counts the cuts and its blade, once the machine is on, cuts what it touches.
    private static PlayerVehicleHarvester Harvester()
    {
        GameObject go = new GameObject("Harvester");
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PlayerVehicleRoadMovement>();
        go.AddComponent<PlayerVehicleRoad>();
        HarvesterArm arm = Child<HarvesterArm>(go, "Arm");
        Set(arm, "spawnPoint", Child<Transform>(arm.gameObject, "CropSpawn"));
        Set(arm, "progressBar", Child<Transform>(arm.gameObject, "ProgressBar"));
        PlayerVehicleHarvester harvester = go.AddComponent<PlayerVehicleHarvester>();
        Set(harvester, "harvesterArm", arm);
        Set(harvester, "harvesterJoint", arm.GetComponent<HingeJoint>());
        ColliderTriggerEvent blade = TriggerIn(go, "Blade");
        blade.gameObject.AddComponent<Rigidbody>();
        Set(harvester, "harvesterBladeCollider", blade);
        go.SetActive(true);
        Engine.Step(1);
        // The blade cuts only once the machine is switched on.
        harvester.SetHavesterMachineOn(true);
        Engine.Step(1);
        return harvester;
    }

    [Fact]
    public void HarvesterBladeCutsTheCropsAndEveryFourthPopsOutACropWhoseDeliveryCompletesTheHarvestingJob()
    {
        PlayerController player = PlayerOnFoot();
        List<HawkNetworkBehaviour> harvested = new List<HawkNetworkBehaviour>();
        FarmHarvestingJobMission job = HarvestingJob(player, 5, harvested);
        PlayerVehicleHarvester harvester = Harvester();
        Transform bar = harvester.transform.Find("Arm/ProgressBar");

        ColliderTriggerEvent blade = harvester.GetComponentInChildren<ColliderTriggerEvent>();
        FarmCrop[] crops = job.GetComponentsInChildren<FarmCrop>();
        for (int i = 0; i < 3; i++)
            Enter(blade, crops[i]);
        Engine.Step(30);
        Assert.Equal(0.75f, bar.localScale.z, 3);
        Assert.Equal(3, harvested.Count);
        Assert.DoesNotContain(harvested, x => x);

        // The fourth cut pops its body out at the arm's CropSpawn point. The fifth starts a new
        // round of four, leaving the bar at 1/4.
        Enter(blade, crops[3]);
        Enter(blade, crops[4]);
        Engine.Step(90);
        HawkNetworkBehaviour popped = Assert.Single(harvested, x => x);
        Assert.Same(harvested[3], popped);
        Assert.Equal(harvester.transform.Find("Arm/CropSpawn").position, popped.transform.position);
        Assert.Equal(0.25f, bar.localScale.z, 3);

        // Delivering the popped crop ends the job with one bag of 7.
        Enter(job.GetComponentInChildren<ColliderTriggerEvent>(), popped);
        Engine.Step(2);
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 7 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void MillSawSwitchedOffWhileSawingFinishesTheTreeWithoutPlanksAndTakesNoTreeMeanwhile()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        LumberMillSaw saw = MillSaw();
        ColliderTriggerEvent placement = saw.GetComponentInChildren<ColliderTriggerEvent>();
        List<HawkNetworkBehaviour> planks = new List<HawkNetworkBehaviour>();
        saw.onPlankSpawned += planks.Add;
        GameObject treePrefab = BodyPrefab("LumberTreeDynamic");
        treePrefab.AddComponent<LumberTreeCut>();
        HawkNetworkBehaviour Tree()
        {
            HawkNetworkBehaviour tree = null;
            NetworkPrefab.SpawnNetworkPrefab(treePrefab, x => tree = x);
            return tree;
        }
        Engine.Step(1);

        HawkNetworkBehaviour early = Tree();
        // The saw has not been switched on yet, so it takes nothing and the early tree is left in
        // place.
        Enter(placement, early);
        Assert.True(early);
        saw.SetOn(true);
        HawkNetworkBehaviour first = Tree(), second = Tree();
        // The first tree is taken. The second arrives while the saw is busy and is left.
        Enter(placement, first);
        Enter(placement, second);
        Assert.False(first);
        Assert.True(second);

        Animator saws = saw.transform.Find("Saws").GetComponent<Animator>();
        // Switching off mid-cut leaves the saws running until the tree is finished. Only then is
        // bOn cleared, and no planks are spawned.
        saw.SetOn(false);
        Assert.True(saws.GetBool("bOn"));
        SawTree(saw);
        Assert.False(saws.GetBool("bOn"));
        Engine.Step(10);
        // Once stopped, the saw does not take the waiting second tree either.
        Enter(placement, second);
        Assert.True(second);
        Assert.Empty(planks);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    // An ore rock in the mine, breaking into pieces of the given prefabs.
    private static MineBreakableOre Rock(Vector3 position, MineOre small, MineOre mid, MineOre large)
    {
        MineBreakableOre rock = Add<MineBreakableOre>("OreRock", ("orePrefab_Small", small), ("orePrefab_Mid", mid), ("orePrefab_Large", large));
        rock.gameObject.AddComponent<BoxCollider>();
        rock.transform.position = position;
        Engine.Step(1);
        return rock;
    }

    private static MineOre OrePrefab(string name)
    {
        GameObject prefab = BodyPrefab(name);
        prefab.SetActive(false);
        MineOre ore = prefab.AddComponent<MineOre>();
        Set(ore, "mineOreData", new MineOreData { mineOreType = MineOreType.Gold });
        prefab.SetActive(true);
        return ore;
    }

    [Fact]
    public void OreRockBreaksOnTheThirdPickaxeBlowHalfASecondApartOrInABlastWithinFourUnits()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        MineOre small = OrePrefab("SmallOre"), mid = OrePrefab("MidOre"), large = OrePrefab("LargeOre");
        GameObject pickaxe = BodyPrefab("Pickaxe");
        pickaxe.AddComponent<HandTool>();
        HandTool tool = null;
        NetworkPrefab.SpawnNetworkPrefab(pickaxe, x => tool = x.GetComponent<HandTool>());
        int Pieces() => Object.FindObjectsOfType<MineOre>().Count(x => x.GetComponent<DynamicObject>().networkObject != null);
        MineBreakableOre mined = Rock(Vector3.zero, small, mid, large);

        // Two blows 31 steps apart, then a third touch after only one step: too soon to count, so
        // the rock stands.
        Hit(tool, mined, 2);
        Engine.BeginContact(tool.GetComponent<Collider>(), mined.GetComponent<Collider>());
        Engine.Step(1);
        Assert.True(mined.gameObject.activeSelf);
        // The third spaced blow breaks the rock into one to three pieces.
        Hit(tool, mined, 1);
        Assert.False(mined.gameObject.activeSelf);
        Assert.InRange(Pieces(), 1, 3);

        MineBreakableOre far = Rock(new Vector3(20f, 0f, 0f), small, mid, large), near = Rock(new Vector3(-20f, 0f, 0f), small, mid, large);
        int before = Pieces();
        // The blast at x = -16.5 is 3.5 units from the near rock and 36.5 from the far one. Only
        // the near rock, within four units, breaks, even though the radius is 10.
        ExplodeData blast = new ExplodeData { position = new Vector3(-16.5f, 0f, 0f), force = 10f, radius = 10f };
        far.Explode(blast);
        near.Explode(blast);
        Engine.Step(1);
        Assert.True(far.gameObject.activeSelf);
        Assert.False(near.gameObject.activeSelf);
        Assert.InRange(Pieces() - before, 1, 3);
        // The broken rock is destroyed within 70 steps.
        Engine.Step(70);
        Assert.False(near);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void MinersTimeRunsOutUnpaidWhenTheCartBroughtOutNoOre()
    {
        PlayerController player = PlayerOnFoot();
        RockMachine machine = RockMachineInMine();
        MinerOnTheJob(player);

        Enter(machine.GetComponentInChildren<ColliderTriggerEvent>(), Ore(MineOreType.Gold, 250));
        CartLeaves(machine, RockMachineAnimation_State.ToProcessing);
        Engine.Step(300);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Empty(MoneyBagsPaid());
    }

    [Fact]
    public void CowIsFlungOnlyByAHitOfAHundredMomentumFromABodyMovingAtOneMetreASecondOrMore()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        Cow cow = Add<Cow>("Cow", ("dynamicCowPrefab", BodyPrefab("DynamicCow")));
        cow.gameObject.AddComponent<BoxCollider>();
        Engine.Step(1);
        void HitBy(float mass, Vector3 velocity)
        {
            Rigidbody body = new GameObject("Body").AddComponent<Rigidbody>();
            body.gameObject.AddComponent<BoxCollider>();
            body.mass = mass;
            body.velocity = velocity;
            Engine.BeginContact(body.GetComponent<Collider>(), cow.GetComponent<Collider>());
            Engine.Step(1);
        }

        // Momentum is mass times speed. 1000 × 0.5 = 500, but the speed is under 1 m/s; 9 × 10 =
        // 90 is under 100. Neither hit flings the cow, and no dynamic cow is spawned.
        HitBy(1000f, new Vector3(0.5f, 0f, 0f));
        HitBy(9f, new Vector3(10f, 0f, 0f));
        Assert.True(cow.gameObject.activeSelf);
        Assert.Null(Object.FindObjectsOfType<DynamicObject>().FirstOrDefault(x => x.networkObject != null));

        // 10 × 10 = 100 at 10 m/s flings the cow: the static cow is hidden and a dynamic copy is
        // spawned.
        HitBy(10f, new Vector3(0f, 0f, 10f));
        Assert.False(cow.gameObject.activeSelf);
        Rigidbody flung = Object.FindObjectsOfType<DynamicObject>().Single(x => x.networkObject != null).GetComponent<Rigidbody>();
        // The flung body leaves at 30 horizontally and 5 to 20 upward, with gravity off.
        Assert.Equal(30f, new Vector3(flung.velocity.x, 0f, flung.velocity.z).magnitude, 3);
        Assert.InRange(flung.velocity.y, 5f, 20f);
        Assert.False(flung.useGravity);
        // Within 310 steps, both the static cow and the flung one are destroyed.
        Engine.Step(310);
        Assert.False(cow);
        Assert.False(flung);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void FishPenShowsEachFishSoldInTheNextSlotAndReplacesTheOldestOnceEverySlotIsFull()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        FishAreaScriptableObject lake = Lake(30);
        FishCatchableScriptableObject trout = lake.GetAllCatchables()[0];
        const string staticGuid = "3d6f1c2a8b4e4a7d9c105e2f3a4b6c06";
        // The display prefab is registered under its own key and set as the trout's static prefab,
        // which the pen places in its slots.
        Engine.AddResource(staticGuid, new GameObject("TroutOnDisplay"));
        Set(trout, "prefabStatic", new UnityEngine.AddressableAssets.AssetReference(staticGuid));
        GameObject go = new GameObject("FishPen");
        go.SetActive(false);
        Transform[] slots = { Child<Transform>(go, "Slot0"), Child<Transform>(go, "Slot1") };
        FishPen pen = go.AddComponent<FishPen>();
        Set(pen, "fishParents", slots.Select(x => new FishPenFish { parent = x }).ToArray());
        go.SetActive(true);
        Engine.Step(1);

        pen.ServerSpawnFish(lake, trout);
        pen.ServerSpawnFish(lake, trout);
        Engine.Step(1);
        // After two fish, each slot holds one. The third sale replaces the oldest, the one in slot
        // 0.
        GameObject first = slots[0].GetChild(0).gameObject;
        pen.ServerSpawnFish(lake, trout);
        Engine.Step(1);

        Assert.False(first);
        Assert.All(slots, x => Assert.Equal(1, x.childCount));
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    [Fact]
    public void CropGrowsFromItsStartToItsEndScaleOverTheGivenTimeOnlyWhereTheWorldHasItsChunkLoaded()
    {
        HostPlayer(0);
        FarmCrop crop = Add<FarmCrop>("Crop");
        Engine.Step(1);
        crop.Grow(0.2f, 1f, 2f);
        Engine.Step(1);
        // Without a WorldManager the crop does not grow, and no Grow component is left on it.
        Assert.Null(crop.GetComponent<Grow>());

        // With a WorldManager present, the same call starts the growth.
        Add<WorldManager>("WorldManager", ("worldSizeExtent", 0u));
        Engine.Step(1);
        crop.Grow(0.2f, 1f, 2f);
        Assert.Equal(0.2f, crop.transform.localScale.x, 3);
        Engine.Step(60);
        // After 60 steps, 1 of the 2 seconds, the scale is 0.2 + (1 − 0.2) × 0.5 = 0.6.
        Assert.Equal(0.6f, crop.transform.localScale.x, 2);
        Engine.Step(61);
        // Past the 2 seconds the scale reaches exactly 1 and the Grow component is gone.
        Assert.Equal(Vector3.one, crop.transform.localScale);
        Assert.Null(crop.GetComponent<Grow>());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }
}
