// The start's part: the prefabs and data assets the game loads from Resources or Addressables by path. The editor's
// assets are not here, so each is built in its plainest form (a GameObject with the game's components and the
// serialized fields they need, or an empty data asset) and registered with Engine.AddResource, which turns a
// GameObject into a prefab.
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;

public static partial class Prefabs
{
    /// <summary>Registers every prefab and asset below; call after Engine.Reset.</summary>
    public static void Register()
    {
        // A prefab asset never wakes: each is built under this inactive holder, which AddResource takes it out of.
        workshop = new GameObject("Prefab workshop");
        workshop.SetActive(false);

        Engine.AddResource("Prefabs/Utils/Rewired Input Manager", Plain<InputManager>("Rewired Input Manager"));
        RegisterUi();
        // The FMOD bank lists are empty: the banks are not here (the audio stand-in needs none).
        Engine.AddResource("Prefabs/Manager/AudioBankLoader", Plain<AudioBankLoader>("AudioBankLoader"));
        Engine.AddResource("Prefabs/Manager/VegetationManager", Plain<VegetationManager>("VegetationManager"));

        // The startup content PersistentContentManager loads (the data lists are empty: no item data is here).
        Engine.AddResource("Game/ScriptableObject/Data/AllClothes.asset", ScriptableObject.CreateInstance<ClothingScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/NPCClothes.asset", ScriptableObject.CreateInstance<ClothingScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/DefaultClothes.asset", ScriptableObject.CreateInstance<ClothingScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/AllPets.asset", ScriptableObject.CreateInstance<PetsScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/AllRewards.asset", ScriptableObject.CreateInstance<RewardScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/StaticRewardData.asset", ScriptableObject.CreateInstance<StaticRewardData>());
        Engine.AddResource("Game/ScriptableObject/Data/MiscData.asset", ScriptableObject.CreateInstance<MiscDataScriptableObject>());
        Engine.AddResource("Game/ScriptableObject/Data/TerrainLayersSurfaceData.asset", ScriptableObject.CreateInstance<TerrainLayersSurfaceData>());
        // The network prefabs, each also listed in the registered behaviours asset under its asset id.
        networkPrefabs = new List<AssetReference>();
        Network("Game/Prefabs/Player/Controllers/PlayerController.prefab", PlayerController<PlayerController>("PlayerController"));
        FreemodePlayerController = Network("Start/Prefabs/FreemodePlayerController", PlayerController<FreemodePlayerController>("FreemodePlayerController"))
            .GetComponent<FreemodePlayerController>();
        Network("Game/Prefabs/Player/Characters/PlayerCharacter.prefab", PlayerCharacter());
        Network("Game/Prefabs/Camera/FreeCamera.prefab", FreeCamera());
        Network("Game/Prefabs/GameState/BaseGameState.prefab", Plain<BaseGameState>("BaseGameState"));
        Network("Game/Prefabs/Manager/NotificationManager.prefab", Plain<NotificationManager>("NotificationManager"));
        GameObject moneyBag = Network("Start/Prefabs/MoneyBag", MoneyBag());
        Network("Game/Prefabs/Manager/RewardManager.prefab", Plain<RewardManager>("RewardManager"))
            .GetComponent<RewardManager>().Set("moneyBagPrefab", moneyBag);
        Engine.AddResource("Game/RegisteredBehaviours.asset", ScriptableObject.CreateInstance<WobblyNetworkBehavioursData>()
            .Set("networkBehaviourReferences", networkPrefabs.ToArray()));

        Engine.AddResource("Game/Prefabs/Player/NPC/NPC Vehicle.prefab", NpcVehicle());
        Engine.AddResource("Game/Prefabs/Player/NPC/NPC World Vehicle Rigidbody.prefab", Plain<DynamicObject>("NPC World Vehicle Rigidbody"));
        Engine.AddResource("Game/Prefabs/Job/PointingArrow.prefab", Plain<PointingArrow>("PointingArrow"));
        Engine.AddResource("Game/Prefabs/Pet/Utils/Pet_NameTag.prefab", PetNameTag());
        Engine.AddResource("Game/Prefabs/UI/PlayerBasedUI/Gameplay/PlayerCharacterCam.prefab", Plain<UIPlayerBasedGameplayPlayerCharacterCam>("PlayerCharacterCam"));
        Engine.AddResource("Game/Prefabs/Camera/GameplayCamera.prefab", GameplayCamera());
        Engine.AddResource("Game/Prefabs/Camera/MinimapCamera.prefab", MinimapCamera());
        MapCamera = Plain<MapCamera>("MapCamera").GetComponent<MapCamera>();
        MapCamera.GetComponent<Camera>().orthographicSize = 500f;
        Engine.AddResource("Start/Prefabs/MapCamera", MapCamera.gameObject);

        Object.DestroyImmediate(workshop);
    }

    static GameObject workshop;
    static List<AssetReference> networkPrefabs;

    /// <summary>Registers a network prefab at its address and under its asset id (the key of its AssetReference),
    /// and lists it for the network manager.</summary>
    static GameObject Network(string address, GameObject prefab)
    {
        string assetId = prefab.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw();
        Engine.AddResource(address, prefab);
        Engine.AddResource(assetId, prefab);
        networkPrefabs.Add(new AssetReference(assetId));
        return prefab;
    }

    /// <summary>A new prefab root (not awake until instantiated).</summary>
    static GameObject Root(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(workshop.transform, false);
        return go;
    }

    /// <summary>A child object under parent.</summary>
    static GameObject Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>A prefab whose root holds one component of the game (and the ones it requires).</summary>
    static GameObject Plain<T>(string name) where T : Component
    {
        GameObject go = Root(name);
        go.AddComponent<T>();
        return go;
    }

    /// <summary>A player controller prefab: the controller (with the parts it requires), the interactor through
    /// which its player enters and leaves seats and uses things, its employment (money and jobs) and its pet.</summary>
    static GameObject PlayerController<T>(string name) where T : PlayerController
    {
        GameObject go = Plain<T>(name);
        go.AddComponent<PlayerControllerInteractor>();
        go.AddComponent<PlayerControllerEmployment>();
        go.AddComponent<PlayerControllerPet>();
        return go;
    }

    /// <summary>The player's camera, with the rectangle of its screen-space canvas (three units in front, where a
    /// canvas bound to the camera lies).</summary>
    static GameObject GameplayCamera()
    {
        GameObject go = Plain<GameplayCamera>("GameplayCamera");
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.transform.SetParent(go.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 0f, 3f);
        go.GetComponent<GameplayCamera>().Set("canvasRectTransform", canvas.GetComponent<RectTransform>());
        return go;
    }

    /// <summary>The world map's camera (top-down), made for each player who opens the map.</summary>
    public static MapCamera MapCamera { get; private set; }

    /// <summary>The spectator camera a player toggles: the networked free camera with the camera focus that flies it.</summary>
    static GameObject FreeCamera()
    {
        GameObject go = Plain<FreeCamera>("FreeCamera");
        go.AddComponent<CameraFocusFree>();
        return go;
    }

    /// <summary>The minimap's camera, looking straight down (it follows its player from above).</summary>
    static GameObject MinimapCamera()
    {
        GameObject go = Plain<MinimapCamera>("MinimapCamera");
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        return go;
    }

    /// <summary>The bag the reward manager drops for money-bag pay: a body with a collider (a bank's trigger takes it
    /// in) and the money bag of the money-bag type, which brings the grabbable dynamic object.</summary>
    static GameObject MoneyBag()
    {
        GameObject go = Root("MoneyBag");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<MoneyBag>().Set("moneyType", MoneyType.MoneyBag);
        return go;
    }

    /// <summary>The name shown over a pet: the name tag and the text it writes the name into.</summary>
    static GameObject PetNameTag()
    {
        GameObject go = Plain<CharacterNameTag>("Pet_NameTag");
        go.GetComponent<CharacterNameTag>().Set("nameText", Child(go.transform, "Text").AddComponent<TMPro.TextMeshPro>());
        return go;
    }

    /// <summary>The NPC that rides in traffic vehicles: its body's animator and the point under it that sits on a
    /// seat.</summary>
    static GameObject NpcVehicle()
    {
        GameObject go = Plain<PlayerNPCVehicle>("NPC Vehicle");
        Child(go.transform, "Body").AddComponent<Animator>();
        GameObject bottom = Child(go.transform, "BottomSitdown");
        bottom.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        go.GetComponent<PlayerNPCVehicle>().Set("bottomSitdownTransform", bottom.transform);
        return go;
    }

    /// <summary>The player controller the freemode world's gamemode spawns for each player.</summary>
    public static FreemodePlayerController FreemodePlayerController { get; private set; }
}
