using System;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class ParticleTests : GameTest
{
    /// <summary>A particle prefab with one system lasting a second, as a prefab asset is: inactive, in no scene.</summary>
    private static BaseParticle ParticlePrefab(bool bLoop)
    {
        GameObject go = new GameObject("Effect");
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.loop = bLoop;
        main.duration = 1f;
        BaseParticle prefab = go.AddComponent<BaseParticle>();
        Engine.AddResource("Effect", go);
        return prefab;
    }

    private static BaseParticle[] Pooled()
    {
        return ParticleManager.Instance.GetComponentsInChildren<BaseParticle>(true);
    }

    [Fact]
    public void HelicopterWindPopsItsEffectFromTheManagerAndPushesItBackForTheNextFlight()
    {
        BaseParticle prefab = ParticlePrefab(true);
        PlayerHelicopterWindParticle wind = new GameObject("Helicopter").AddComponent<PlayerHelicopterWindParticle>();
        Set(wind, "windParticlePrefab", prefab);

        // What PlayerVehicle.SetVehicleEnabled calls on its IPlayerVehicleEnableChanged parts.
        wind.OnVehicleEnabledChanged(true);
        BaseParticle instance = Get<BaseParticle>(wind, "windParticleInstance");
        Assert.True(instance);
        Assert.NotSame(prefab, instance);
        Engine.Step(2);

        wind.OnVehicleEnabledChanged(false);
        Assert.Null(Get<BaseParticle>(wind, "windParticleInstance"));
        Assert.Equal(new[] { instance }, Pooled());

        wind.OnVehicleEnabledChanged(true);
        Assert.Same(instance, Get<BaseParticle>(wind, "windParticleInstance"));
    }

    [Fact]
    public void OneShotPlaysAtItsSpawnAndItsInstanceIsReusedOnlyOnceItHasRunOut()
    {
        Transform spawn = new GameObject("Spawn").transform;
        spawn.position = new Vector3(1f, 2f, 3f);
        BaseParticleInstance oneShot = new BaseParticleInstance { spawnTransform = spawn, particlePrefab = ParticlePrefab(false) };

        oneShot.PopPlayPush();
        BaseParticle first = Assert.Single(Pooled());
        Assert.True(first.IsPlaying());
        Assert.Equal(spawn.position, first.transform.position);

        oneShot.PopPlayPush();
        Assert.Equal(2, Pooled().Length);

        Engine.Step(70);
        oneShot.PopPlayPush();
        Assert.Equal(2, Pooled().Length);
        Assert.Single(Pooled(), particle => particle.IsPlaying());
    }

    [Fact]
    public void PlayTimerReplaysItsParticleEveryPeriod()
    {
        GameObject go = new GameObject("Fountain");
        go.SetActive(false);
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.loop = false;
        main.duration = 0.5f;
        BaseParticle particle = go.AddComponent<BaseParticle>();
        Set(go.AddComponent<BaseParticlePlayTimer>(), "timerData", new PlayParticleTimerData { seconds = 2f });
        go.SetActive(true);

        Engine.Step(60);
        Assert.False(particle.IsPlaying());
        Engine.Step(62);
        Assert.True(particle.IsPlaying());
        Engine.Step(60);
        Assert.False(particle.IsPlaying());
        Engine.Step(62);
        Assert.True(particle.IsPlaying());
    }

    private static NPCNavigationNode Node(string name, float x, NPCNavigationNode next)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, 0f);
        NPCNavigationNode node = go.AddComponent<NPCNavigationNode>();
        Set(node, "nextNode", next);
        return node;
    }

    /// <summary>An inactive NPC that walks from start at 2 m/s once activated.</summary>
    private static GameObject Npc(NPCNavigationNode start)
    {
        HawkNetworkManager.DefaultInstance.Offline();
        GameObject npc = new GameObject("NPC");
        npc.SetActive(false);
        npc.AddComponent<Animator>();
        npc.AddComponent<PlayerNPCController>();
        PlayerNPCNavigation navigation = npc.AddComponent<PlayerNPCNavigation>();
        Set(navigation, "startNode", start);
        Set(navigation, "movementSpeed", 2f);
        return npc;
    }

    [Fact]
    public void NpcWalksItsNodesWaitsInThePoseOfAWaitNodeAndTurnsBackAtTheEnd()
    {
        NPCNavigationNode end = Node("End", 2f, null);
        NPCNavigationNode middle = Node("Middle", 1f, end);
        NPCNavigationNode start = Node("Start", 0f, middle);
        NPCAnimation wave = new NPCAnimation { bWave = true };
        Set(middle.gameObject.AddComponent<NPCNavigationWait>(), "waitData", new[] { new NPCNavigationWaitData { npcAnimation = wave, arriveWaitTime = 1f } });

        GameObject npc = Npc(start);
        Animator animator = npc.GetComponent<Animator>();
        foreach (NPCNavigationNode node in new[] { start, middle, end })
        {
            node.gameObject.SetActive(true);
        }
        npc.SetActive(true);

        Engine.Step(15);
        Assert.InRange(npc.transform.position.x, 0.3f, 0.7f);
        Assert.True(animator.GetBool("bWalking"));

        Engine.Step(30);
        Assert.InRange(npc.transform.position.x, 0.9f, 1f);
        Assert.True(animator.GetBool("bWave"));
        Assert.False(animator.GetBool("bWalking"));

        Engine.Step(30);
        Assert.InRange(npc.transform.position.x, 0.9f, 1f);

        Engine.Step(45);
        Assert.InRange(npc.transform.position.x, 1.9f, 2f);
        Engine.Step(15);
        Assert.InRange(npc.transform.position.x, 1.3f, 1.7f);
        Assert.True(animator.GetBool("bWalking"));
    }

    [Fact]
    public void NpcStandsStillWhileItTalksAndWalksOnOnceItsLineIsRead()
    {
        NPCNavigationNode end = Node("End", 10f, null);
        NPCNavigationNode start = Node("Start", 0f, end);
        GameObject npc = Npc(start);
        PlayerNPCDialog talk = npc.AddComponent<PlayerNPCDialog>();
        GameObject bubble = new GameObject("Dialog");
        bubble.transform.SetParent(npc.transform);
        Transform canvas = new GameObject("Canvas").AddComponent<Canvas>().transform;
        canvas.SetParent(bubble.transform);
        Set(bubble.AddComponent<NPCDialog>(), "speechBubbleTransform", canvas);
        end.gameObject.SetActive(true);
        start.gameObject.SetActive(true);
        npc.SetActive(true);

        Engine.Step(15);
        talk.PlayDialog(new[] { new NPCDialogLineData { text = "Hello" } });
        Engine.Step(1);
        float x = npc.transform.position.x;
        Engine.Step(180);
        Assert.Equal(x, npc.transform.position.x);
        Assert.False(npc.GetComponent<Animator>().GetBool("bWalking"));

        Engine.Step(120);
        Assert.False(talk.IsPlayingDialog());
        Assert.True(npc.transform.position.x > x + 0.5f);
    }

    [Fact]
    public void CutsceneShotTakesTheCameraAtOnceAndMovesItThereOverItsDuration()
    {
        HawkNetworkManager.DefaultInstance.Offline();
        GameObject cameraObject = new GameObject("GameplayCamera");
        cameraObject.AddComponent<Camera>();
        GameplayCamera gameplayCamera = cameraObject.AddComponent<GameplayCamera>();
        GameObject controllerObject = new GameObject("PlayerController");
        controllerObject.SetActive(false);
        PlayerController controller = controllerObject.AddComponent<PlayerController>();
        controllerObject.SetActive(true);
        Engine.Step(1);
        // As PlayerController.OnGameplayCameraCreated hands it over.
        Set(controller, "gameplayCamera", gameplayCamera);
        CameraFocusTransition shot = new GameObject("Shot").AddComponent<CameraFocusTransition>();
        shot.transform.position = new Vector3(0f, 10f, 0f);

        // Called without waiting, as MountainBaseUFOMissionInitial does before its dialog.
        shot.SetToCamera(new[] { controller });
        Assert.Same(shot, gameplayCamera.GetCameraFocus());

        Engine.Step(30);
        Assert.InRange(cameraObject.transform.position.y, 4f, 6f);
        Engine.Step(32);
        Assert.Equal(10f, cameraObject.transform.position.y, 3);
    }

    private static T Clothing<T>(string name) where T : ClothingPiece
    {
        GameObject go = new GameObject(name);
        T piece = go.AddComponent<T>();
        go.GetComponent<GUIDComponent>().GenerateNewGUID();
        Set(piece, "externalRenderers", new Renderer[0]);
        Engine.AddResource(name, go);
        return piece;
    }

    private static ClothingScriptableObject ClothesData(ClothingHat[] hats, ClothingOutfit[] outfits)
    {
        ClothingScriptableObject clothesData = ScriptableObject.CreateInstance<ClothingScriptableObject>();
        Set(clothesData, "clothingHats", hats);
        Set(clothesData, "clothingOutfits", outfits);
        clothesData.Register();
        return clothesData;
    }

    /// <summary>An NPC as its prefab holds it: a skinned body whose root bone carries the LOD group.</summary>
    private static CharacterCustomize Character()
    {
        HawkNetworkManager.DefaultInstance.Offline();
        GameObject npc = new GameObject("NPC");
        npc.SetActive(false);
        SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(npc.transform);
        body.sharedMaterial = new Material((Shader)null);
        body.rootBone = new GameObject("Root").transform;
        body.rootBone.SetParent(npc.transform);
        body.rootBone.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD { renderers = new Renderer[] { body } } });
        npc.AddComponent<PlayerNPCController>();
        CharacterCustomize customize = npc.AddComponent<CharacterCustomize>();
        Set(customize, "skinnedMesh", body);
        npc.SetActive(true);
        Engine.Step(1);
        return customize;
    }

    [Fact]
    public void SavedClothesAreFoundByGuidAndAWornOutfitDecidesWhatTheCharacterIsWearing()
    {
        ClothingHat cap = Clothing<ClothingHat>("Cap");
        ClothingOutfit suit = Clothing<ClothingOutfit>("Suit");
        ClothingScriptableObject hats = ClothesData(new[] { cap, Clothing<ClothingHat>("Crown") }, new ClothingOutfit[0]);
        ClothingScriptableObject costumes = ClothesData(new ClothingHat[0], new[] { suit });
        CharacterCustomize customize = Character();

        customize.SetClothesData(new PlayerClothesData { ClothingHat = new ClothingPieceData { clothingPrefabGUID = cap.GetGuid() } });
        Engine.Step(5);
        Assert.NotSame(cap, customize.GetClothingHat());
        Assert.Equal(cap.GetGuid(), customize.GetClothingHat().GetGuid());
        Assert.True(customize.IsWearing(hats));
        Assert.False(customize.IsWearing(costumes));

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
        Assert.False(worn.gameObject.activeSelf);

        customize.SetClothingPiece(ClothingSelectionType.Hat, cap);
        Assert.Same(worn, customize.GetClothingHat());
        Assert.True(worn.gameObject.activeSelf);
    }
}
