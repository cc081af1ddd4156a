/*
 * Exercises networking code in one process: hosting through WobblyNetworkManager with no world
 * scene, sending RPCs and messages to the local peer, and writing sync and clothing data to bytes
 * and reading them back. The tests that send anything call Host first, since it creates the
 * prompts canvas and starts the server the manager sends through. The serialization tests need no
 * host and compare each field read back against what was written.
 */
using System;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class NetworkingTests : GameTest
{
    /// <summary>Hosts as the game does (WobblyNetworkManager over the Steam transport), with no world scene to load.</summary>
    private static HawkNetworkManager Host()
    {
        // The canvas is added before HostServer runs, so it already exists when hosting starts.
        new GameObject("Prompts-Canvas").AddComponent<UIPromptsCanvas>();
        // One frame is stepped after hosting before the default manager is returned to the caller.
        WobblyNetworkManager.Instance.HostServer(LoadScene.Invaild);
        Engine.Step(1);
        return HawkNetworkManager.DefaultInstance;
    }

    [Fact]
    public void RocketTestRpcsReachTheirHandlersWithTheTestCount()
    {
        Host();
        GameObject npc = new GameObject("NPC");
        // The NPC stays inactive until its dialog fields are set, so its components' Awake runs
        // with bubbleText and speechBubbleTransform already assigned.
        npc.SetActive(false);
        GameObject dialogObject = new GameObject("Dialog");
        dialogObject.transform.SetParent(npc.transform);
        GameObject bubble = new GameObject("Bubble");
        bubble.transform.SetParent(dialogObject.transform);
        bubble.AddComponent<Canvas>();
        TextMeshProUGUI text = bubble.AddComponent<TextMeshProUGUI>();
        NPCDialog dialog = dialogObject.AddComponent<NPCDialog>();
        Set(dialog, "bubbleText", text);
        Set(dialog, "speechBubbleTransform", bubble.transform);
        PlayerNPCDialog playerNPC = npc.AddComponent<PlayerNPCDialog>();
        npc.SetActive(true);

        // Two dialog assets with one line each, "test 0" and "test 1", one for each TestRocket
        // call.
        NPCDialogScriptableObject[] dialogData = new NPCDialogScriptableObject[2];
        for (int i = 0; i < dialogData.Length; i++)
        {
            dialogData[i] = ScriptableObject.CreateInstance<NPCDialogScriptableObject>();
            Set(dialogData[i], "dialogLines", new[] { new NPCDialogLineData { text = "test " + i } });
        }
        GameObject papers = new GameObject("Papers");
        GameObject go = new GameObject("RocketTest");
        ColliderTriggerEvent trigger = go.AddComponent<ColliderTriggerEvent>();
        Set(trigger, "onTriggerEnter", new ColliderTriggerUnityEvent());
        Set(trigger, "onTriggerExit", new ColliderTriggerUnityEvent());
        MountainBaseRocketTest rocket = go.AddComponent<MountainBaseRocketTest>();
        // One particle serves as both the test particle and the papers particle.
        BaseParticle particle = new GameObject("Particle").AddComponent<BaseParticle>();
        Set(rocket, "testParticle", particle);
        Set(rocket, "papersParticle", particle);
        Set(rocket, "afterMathFlames", new BurningFlame[0]);
        Set(rocket, "colliderTriggerEvent", trigger);
        Set(rocket, "playerNPC", playerNPC);
        Set(rocket, "dialogData", dialogData);
        Set(rocket, "disableObjects", new[] { papers });
        Engine.Step(1);

        // After the first test and 30 frames, the papers object is disabled and the bubble shows
        // "test 0".
        rocket.TestRocket();
        Engine.Step(30);
        Assert.False(papers.activeSelf);
        Assert.Equal("test 0", text.text);

        // A second call is given 90 frames and shows the second asset's line.
        rocket.TestRocket();
        Engine.Step(90);
        Assert.Equal("test 1", text.text);
    }

    [Fact]
    public void WorldTransformSyncRoundTripsItsOptionalFieldsAndParents()
    {
        // Object 300 with 10-bit rotation compression; its first transform syncs position and
        // rotation, its second only scale.
        TransformsSyncMessage car = new TransformsSyncMessage { networkObjectid = 300, rotationCompression = NetworkCrusherCompression.BITS_10 };
        car.transformsMessages.Add(new TransformMessage { parent = car, bIsParent = true, bSyncPosition = true, bSyncRotation = true, position = new Vector3(1f, 2f, 3f), rotation = Quaternion.Euler(0f, 90f, 0f) });
        car.transformsMessages.Add(new TransformMessage { parent = car, bSyncScale = true, scale = new Vector3(2f, 2f, 2f) });
        WorldTransformsSyncMessage world = new WorldTransformsSyncMessage { uniqueid = 7 };
        world.transformMessages.Add(car);
        ArraySegment<byte> data = world.SerializeNonAlloc();

        HawkNetReader reader = new HawkNetReader(data);
        WorldTransformsSyncMessage read = new WorldTransformsSyncMessage();
        read.Deserialize(reader);

        // The reader must stop exactly at the end of the written segment, so no field is read
        // short or past the end.
        Assert.Equal(data.Count, reader.Position);
        Assert.Equal(7, read.uniqueid);
        TransformsSyncMessage readCar = Assert.Single(read.transformMessages);
        Assert.Equal(300u, readCar.networkObjectid);
        Assert.Equal(NetworkCrusherCompression.BITS_10, readCar.rotationCompression);
        // Each read child's parent is the read message itself, not the one that was written.
        Assert.All(readCar.transformsMessages, x => Assert.Same(readCar, x.parent));
        Assert.Equal(new Vector3(1f, 2f, 3f), readCar.transformsMessages[0].position);
        Assert.Equal(Quaternion.Euler(0f, 90f, 0f), readCar.transformsMessages[0].rotation);
        // The second transform never synced position, and the flag reads back as false.
        Assert.False(readCar.transformsMessages[1].bSyncPosition);
        Assert.Equal(new Vector3(2f, 2f, 2f), readCar.transformsMessages[1].scale);
    }

    [Fact]
    public void ClothesRoundTripAsTheBytesTheRpcCarries()
    {
        PlayerClothesData clothes = new PlayerClothesData
        {
            ClothingHat = new ClothingPieceData { clothingPrefabGUID = Guid.NewGuid(), clothingPrimaryColor = new Color(1f, 0.5f, 0.25f, 1f) },
            ClothingOutfit = new ClothingPieceData { clothingPrefabGUID = Guid.NewGuid(), clothingPrimaryColor = Color.green }
        };

        // Written to bytes and read back as the RPC would carry them; ClothingTop is never set, so
        // it must read back as not valid.
        PlayerClothesData read = clothes.SerializeNonAlloc().Deserialize<PlayerClothesData>();

        Assert.True(read.ClothingHat.IsClothingPiece(clothes.ClothingHat));
        Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), (Color)read.ClothingHat.clothingPrimaryColor);
        Assert.False(read.ClothingTop.IsValid());
        Assert.True(read.ClothingOutfit.IsClothingPiece(clothes.ClothingOutfit));
        Assert.Equal(Color.green, (Color)read.ClothingOutfit.clothingPrimaryColor);
    }

    [Fact]
    public void MessagesReachTheHandlerOfTheirIdInTheGamesTable()
    {
        HawkNetworkManager manager = Host();
        GameInstanceMode mode = new GameObject("GameInstance").AddComponent<GameInstanceMode>();

        PhysicsPrecisionModePacket physics = new PhysicsPrecisionModePacket { physicsPrecision = PhysicsPrecisionMode.Low };
        // A physics precision message sent to the manager's own peer leaves the game type at None,
        // so it did not reach the game-type handler.
        manager.HawkSendMessage(HawkDeliveryMethod.ReliableOrdered, (byte)EMessageTypes.PhysicsPrecisionMode, physics.SerializeNonAlloc(), manager.GetMe());
        Assert.Equal(ServerTypeGame.None, mode.GetServerTypeGame());

        HawkNetWriter gameType = new HawkNetWriter();
        // A single byte for ArcadeLobby sent under SERVERTYPEGANE_CHANGED does change the mode's
        // game type.
        gameType.Write((byte)ServerTypeGame.ArcadeLobby);
        manager.HawkSendMessage(HawkDeliveryMethod.ReliableOrdered, WobblyNetworkMessages.SERVERTYPEGANE_CHANGED, gameType.AsArraySegment(), manager.GetMe());
        Assert.Equal(ServerTypeGame.ArcadeLobby, mode.GetServerTypeGame());
    }
}
