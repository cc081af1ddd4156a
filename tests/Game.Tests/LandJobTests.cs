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
    private const string FarmGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c01";

    // The host's player standing in the world, with the reward manager's money bag prefab set.
    private static PlayerController PlayerOnFoot()
    {
        PlayerController player = HostPlayer(0);
        player.SetPlayerTransform(new GameObject("PlayerBody").transform);
        GameObject bag = new GameObject("MoneyBag");
        bag.SetActive(false);
        bag.AddComponent<MoneyBag>();
        Engine.AddResource("Prefabs/MoneyBag", bag);
        bag.SetActive(true);
        Set(UnitySingleton<RewardManager>.Instance, "moneyBagPrefab", bag);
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
        foreach ((string field, object value) in fields)
            Set(mission, field, value);
        Engine.AddResource(name, prefab);
        prefab.SetActive(true);
        return mission;
    }

    // A 4 x 4 farm field: its splat texture is 30 x 30 pixels.
    private static MeshGroundDisplacement FarmField()
    {
        GameObject go = new GameObject("FarmField");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", FarmGuid);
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
    public void PloughingTheWholeFieldCompletesThePlowingJobAndPaysItsMoney()
    {
        PlayerController player = PlayerOnFoot();
        MeshGroundDisplacement field = FarmField();
        FarmPlowingJobMission mission = MissionPrefab<FarmPlowingJobMission>("FarmPlowingJob", ("farmGuid", FarmGuid), ("money", 35));
        FarmPlowingJobDispensor dispensor = Add<FarmPlowingJobDispensor>("PlowingDispensor", ("jobMissionPrefabs", new[] { mission }));
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", new List<JobDispensorBehaviour> { dispensor }));
        Engine.Step(2);

        dispensor.StartJob(player, null);
        Engine.Step(2);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        Assert.True(employment.IsAlreadyOnAJob());

        Assert.True(Stamp(field, new Vector2(0.5f, 0.5f), 10));
        Engine.Step(90);

        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Equal(new[] { 35 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    private static ColliderTriggerEvent TriggerIn(GameObject parent, string name)
    {
        ColliderTriggerEvent trigger = Child<ColliderTriggerEvent>(parent, name);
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
        prefab.AddComponent<DynamicObject>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        Engine.AddResource(name, prefab);
        prefab.SetActive(true);
        return prefab;
    }

    // The harvesting job with its crops and the delivery trigger, and the farm system that offers it.
    private FarmHarvestingJobMission HarvestingJob(PlayerController player, int crops, List<HawkNetworkBehaviour> harvested)
    {
        FarmField();
        GameObject prefab = new GameObject("FarmHarvestingJob");
        prefab.SetActive(false);
        GameObject cropPrefab = BodyPrefab("HarvestedCrop");
        for (int i = 0; i < crops; i++)
            Set(Child<FarmCrop>(prefab, "Crop" + i), "harvestVersionPrefab", cropPrefab);
        prefab.AddComponent<JobMissionObjective>();
        FarmHarvestingJobMission mission = prefab.AddComponent<FarmHarvestingJobMission>();
        Set(mission, "farmGuid", FarmGuid);
        Set(mission, "moneyPerDelivery", 7);
        Set(mission, "cropDeliveryTrigger", TriggerIn(prefab, "CropDelivery"));
        Engine.AddResource("FarmHarvestingJob", prefab);
        prefab.SetActive(true);
        FarmHarvestingJobDispensor dispensor = Add<FarmHarvestingJobDispensor>("HarvestingDispensor", ("jobMissionPrefabs", new[] { mission }));
        Add<FarmJobSystem>("FarmJobSystem", ("jobDispensors", new List<JobDispensorBehaviour> { dispensor }));
        Engine.Step(2);

        FarmHarvestingJobMission job = null;
        dispensor.StartJob(player, x => job = (FarmHarvestingJobMission)x);
        Engine.Step(2);
        foreach (FarmCrop crop in job.GetComponentsInChildren<FarmCrop>())
            crop.onCropHarvested += (c, b) => harvested.Add(b);
        return job;
    }

    private static void Enter(ColliderTriggerEvent trigger, Component body)
    {
        Engine.BeginContact(trigger.GetComponent<Collider>(), body.GetComponent<Collider>());
        Engine.Step(1);
    }

    [Fact]
    public void HarvestedCropsDeliveredToTheTriggerCompleteTheHarvestingJobAndPayPerCrop()
    {
        PlayerController player = PlayerOnFoot();
        List<HawkNetworkBehaviour> harvested = new List<HawkNetworkBehaviour>();
        FarmHarvestingJobMission job = HarvestingJob(player, 3, harvested);
        ColliderTriggerEvent delivery = job.GetComponentInChildren<ColliderTriggerEvent>();
        Transform harvester = new GameObject("HarvesterSpawnPoint").transform;

        foreach (FarmCrop crop in job.GetComponentsInChildren<FarmCrop>())
            crop.Harvest(harvester);
        Engine.Step(1);
        Assert.Equal(3, harvested.Count);
        Assert.Empty(job.GetComponentsInChildren<FarmCrop>());

        foreach (HawkNetworkBehaviour crop in harvested)
            Enter(delivery, crop);
        Engine.Step(2);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 21 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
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
        Assert.Equal(Vector3.zero, harvested[0].transform.localScale);
        Enter(delivery, harvested[0]);
        Assert.True(harvested[0]);

        crops[1].Harvest(harvester);
        Engine.Step(30);
        Assert.Equal(Vector3.one, harvested[0].transform.localScale);
        harvested[0].networkObject.Destroy();
        Engine.Step(1);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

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
        JobDispensorBehaviour first = Assert.Single(dispensors, x => x.gameObject.activeSelf);
        JobDispensorBehaviour second = dispensors.Single(x => x != first);

        JobMission job = null;
        first.StartJob(player, x => job = x);
        Engine.Step(2);
        Stamp(field, new Vector2(0.5f, 0.5f), 10);
        Engine.Step(150);
        Assert.False(job);
        Assert.False(first.gameObject.activeSelf);
        Assert.True(second.gameObject.activeSelf);

        second.StartJob(player, x => job = x);
        Engine.Step(2);
        job.QuitJob(player);
        Engine.Step(70);
        Assert.False(job);
        Assert.True(second.gameObject.activeSelf);
        Assert.False(first.gameObject.activeSelf);
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }

    private const string RockMachineGuid = "3d6f1c2a-8b4e-4a7d-9c10-5e2f3a4b6c02";

    // The mine's rock machine: a crusher trigger and a cart whose animator states report to it.
    private static RockMachine RockMachineInMine()
    {
        GameObject go = new GameObject("RockMachine");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", RockMachineGuid);
        RockMachine machine = go.AddComponent<RockMachine>();
        Set(machine, "crushColliderTrigger", TriggerIn(go, "Crusher"));
        Set(machine, "mineCartAnimator", Child<Animator>(go, "MineCart"));
        Set(machine, "processingOreParticles", new ProcessingOreParticle[0]);
        go.SetActive(true);
        return machine;
    }

    // The cart leaving one of its animator states.
    private static void CartLeaves(RockMachine machine, RockMachineAnimation_State state)
    {
        RockMachineAnimation behaviour = ScriptableObject.CreateInstance<RockMachineAnimation>();
        Set(behaviour, "animation_State", state);
        behaviour.OnStateExit(machine.GetComponentInChildren<Animator>(), default, 0);
        Engine.Step(1);
    }

    private static MineOre Ore(MineOreType type, int worth)
    {
        GameObject prefab = BodyPrefab(type + "Ore");
        prefab.SetActive(false);
        Set(prefab.AddComponent<MineOre>(), "mineOreData", new MineOreData { mineOreType = type, worthMoney = worth });
        prefab.SetActive(true);
        MineOre ore = null;
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => ore = x.GetComponent<MineOre>());
        return ore;
    }

    [Fact]
    public void OreCrushedByTheRockMachineIsPaidToTheMinersWhenTheirTimeIsUp()
    {
        PlayerController player = PlayerOnFoot();
        RockMachine machine = RockMachineInMine();
        ColliderTriggerEvent crusher = machine.GetComponentInChildren<ColliderTriggerEvent>();
        MinerJobMission mission = MissionPrefab<MinerJobMission>("MinerJob", ("rockMachineGUIDStr", RockMachineGuid),
            ("ironDoorsGUIDStr", Guid.Empty.ToString()), ("secretTempleRoomGUIDStr", Guid.Empty.ToString()));
        Set(mission.gameObject.AddComponent<JobMissionTimer>(), "jobTimerInSeconds", 5UL);
        MinerJobDispensor dispensor = Add<MinerJobDispensor>("MinerDispensor", ("jobMissionPrefabs", new[] { mission }));
        Engine.Step(1);
        dispensor.StartJob(player, null);
        Engine.Step(1);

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

    private static GameObject WithGuid(string name, string guid)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        return go;
    }

    // The lumber mill's saw: the tree goes onto its trigger, its animator's events run the two saws.
    private static LumberMillSaw MillSaw()
    {
        GameObject go = WithGuid("LumberMillSaw", MillGuid);
        LumberMillSaw saw = go.AddComponent<LumberMillSaw>();
        Set(saw, "treePlacementTrigger", TriggerIn(go, "TreePlacement"));
        Set(saw, "mainAnimator", go.GetComponent<Animator>());
        Set(saw, "planksDynamicPrefab", BodyPrefab("Planks"));
        Set(saw, "planksSpawnPointTransform", Child<Transform>(go, "PlanksSpawn"));
        Set(saw, "planksSecondSpawnPointTransform", Child<Transform>(go, "PlanksSpawn2"));
        go.SetActive(true);
        return saw;
    }

    // A tree as the saw's animator takes it through: first saw, log handed on, second saw, planks dropped.
    private static void SawTree(LumberMillSaw saw)
    {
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
        LumberTree tree = Object.FindObjectsOfType<LumberTree>().Single(x => x.networkObject != null);
        HandTool playersAxe = Object.FindObjectsOfType<HandTool>().Single(x => x.GetComponent<DynamicObject>().networkObject != null);
        Hit(playersAxe, tree, 3);
        Assert.False(tree.transform.Find("Trunk").gameObject.activeSelf);

        LumberTreeCut fallen = Object.FindObjectOfType<LumberTreeCut>();
        List<HawkNetworkBehaviour> planks = new List<HawkNetworkBehaviour>();
        saw.onPlankSpawned += planks.Add;
        Enter(saw.GetComponentInChildren<ColliderTriggerEvent>(), fallen);
        Assert.False(fallen);
        SawTree(saw);
        Assert.Equal(2, planks.Count);

        ColliderTriggerEvent delivery = job.GetComponentsInChildren<ColliderTriggerEvent>().Single();
        foreach (HawkNetworkBehaviour plank in planks)
            Enter(delivery, plank);
        Engine.Step(2);

        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(new[] { 12 }, MoneyBagsPaid());
        Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
    }
}
