/*
 * Loads a fixed set of shared game assets through Addressables once, when the singleton wakes, and
 * hands them out through getters. Awake starts the Load coroutine, which runs LoadBaseGame: that
 * starts every asset request at once, each with its own Completed handler, then waits on all of
 * them. Each handler either stores a prefab component or data asset in a field, or calls Register
 * on the loaded asset without keeping it. After all requests finish and one more frame passes,
 * bLoaded is set and queued AwaitLoad callbacks run once, so callers should go through AwaitLoad
 * or IsLoaded before reading the getters.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class PersistentContentManager : UnitySingleton<PersistentContentManager>
{
    /// <summary>
    /// Callbacks queued by AwaitLoad while loading is still running; Load invokes them once and
    /// then sets this to null, so no subscriber is kept after that.
    /// </summary>
    public Action onLoaded;

    /// <summary>
    /// Prefab and data references filled by the Completed handlers below. Each stays null if its
    /// load does not succeed or, for prefabs, if the loaded root object has no matching component.
    /// </summary>
    PlayerController playerControllerPrefab;
    PlayerCharacter playerCharacterPrefab;
    PlayerNPCVehicle playerNPCVehiclePrefab;

    DynamicObject playerNPCDynamicVehiclePrefab;
    ClothingScriptableObject npcClothingData;

    StaticRewardData staticRewardData;
    MiscDataScriptableObject miscData;
    ClothingScriptableObject unlockDefaultClothing;

    BaseGameState baseGameState;
    PointingArrow pointingArrowPrefab;
    UIPlayerBasedGameplayPlayerCharacterCam gameplayPlayerCharacterCamPrefab;

    GameplayCamera gameplayCameraPrefab;

    /// <summary>
    /// Set only at the end of Load, after every request has finished, whether or not each one
    /// succeeded.
    /// </summary>
    bool bLoaded = false;

    protected override void Awake() {
        base.Awake();

        // Loads only when no instance is registered yet or this one is the registered instance, so
        // a duplicate component does not start a second round of asset loads.
        if (!UnitySingleton<PersistentContentManager>.GetRawInstance() || UnitySingleton<PersistentContentManager>.GetRawInstance() == this) {
            StartCoroutine(Load());
        }
    }

    /// <summary>
    /// Runs the callback at once if loading has finished; otherwise adds it to onLoaded so it runs
    /// with the others when Load completes. Adding the same delegate twice before then makes it run
    /// twice.
    /// </summary>
    public void AwaitLoad(Action onLoaded) {
        if (IsLoaded()) {
            onLoaded?.Invoke();
        }
        else {
            this.onLoaded += onLoaded;
        }
    }

    IEnumerator Load() {
        // Nested coroutine: Unity resumes here only after LoadBaseGame has waited on every handle.
        yield return LoadBaseGame();

        // Waits one extra frame before marking the content as loaded.
        yield return null;

        bLoaded = true;

        // bLoaded is already true here, so a callback that calls AwaitLoad runs its argument
        // immediately instead of adding it to the list that is about to be cleared.
        onLoaded?.Invoke();
        onLoaded = null;
    }
    IEnumerator LoadBaseGame() {
        // All sixteen requests are started before the first yield, so they load in parallel; each
        // Completed handler stores or registers its asset when that load finishes, independent of
        // the waiting order below.
        var clothingHandle = Addressables.LoadAssetAsync<ClothingScriptableObject>("Game/ScriptableObject/Data/AllClothes.asset");
        clothingHandle.Completed += OnClothingLoaded;

        var networkHandle = Addressables.LoadAssetAsync<WobblyNetworkBehavioursData>("Game/RegisteredBehaviours.asset");
        networkHandle.Completed += OnRegisteredNetworkLoaded;

        var controllerHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/Controllers/PlayerController.prefab");
        controllerHandle.Completed += OnPlayerControllerLoaded;

        var characterHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/Characters/PlayerCharacter.prefab");
        characterHandle.Completed += OnPlayerCharacterLoaded;

        var npcVehicleHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/NPC/NPC Vehicle.prefab");
        npcVehicleHandle.Completed += OnPlayerNPCVehicleLoaded;

        var petHandle = Addressables.LoadAssetAsync<PetsScriptableObject>("Game/ScriptableObject/Data/AllPets.asset");
        petHandle.Completed += OnPetsLoaded;

        var npcClothesHandle = Addressables.LoadAssetAsync<ClothingScriptableObject>("Game/ScriptableObject/Data/NPCClothes.asset");
        npcClothesHandle.Completed += OnNPCClothesLoaded;

        var staticRewardHandle = Addressables.LoadAssetAsync<StaticRewardData>("Game/ScriptableObject/Data/StaticRewardData.asset");
        staticRewardHandle.Completed += OnStaticRewardDataLoaded;

        var miscDataHandle = Addressables.LoadAssetAsync<MiscDataScriptableObject>("Game/ScriptableObject/Data/MiscData.asset");
        miscDataHandle.Completed += OnMiscdDataLoaded;

        var rewardHandle = Addressables.LoadAssetAsync<RewardScriptableObject>("Game/ScriptableObject/Data/AllRewards.asset");
        rewardHandle.Completed += OnRewardScriptableObjectLoaded;

        var defaultClothesHandle = Addressables.LoadAssetAsync<ClothingScriptableObject>("Game/ScriptableObject/Data/DefaultClothes.asset");
        defaultClothesHandle.Completed += OnDefaultClothesLoaded;

        var baseGameStateHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/GameState/BaseGameState.prefab");
        baseGameStateHandle.Completed += OnBaseGameStateLoaded;
        var pointingArrowHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Job/PointingArrow.prefab");
        pointingArrowHandle.Completed += OnPointingArrowLoaded;

        var gameplayPlayerCharacterCamPrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/UI/PlayerBasedUI/Gameplay/PlayerCharacterCam.prefab");
        gameplayPlayerCharacterCamPrefabHandle.Completed += OnGameplayPlayerCharacterCamPrefabLoaded;

        var gameplayCameraPrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Camera/GameplayCamera.prefab");
        gameplayCameraPrefabHandle.Completed += OnGameplayCameraPrefabLoaded;

        var npcDynamicVehiclePrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/NPC/NPC World Vehicle Rigidbody.prefab");
        npcDynamicVehiclePrefabHandle.Completed += OnNPCVehicleDynamicPrefabLoaded;

        // Yielding an AsyncOperationHandle suspends the coroutine until that operation is done.
        // Waiting in this fixed order still ends when the slowest load ends, because a handle that
        // finished earlier passes straight through, and a failed handle does not stop the
        // sequence.
        yield return clothingHandle;
        yield return networkHandle;
        yield return controllerHandle;
        yield return characterHandle;
        yield return npcVehicleHandle;
        yield return petHandle;
        yield return npcClothesHandle;
        yield return staticRewardHandle;
        yield return miscDataHandle;
        yield return rewardHandle;
        yield return defaultClothesHandle;
        yield return baseGameStateHandle;
        yield return pointingArrowHandle;
        yield return gameplayPlayerCharacterCamPrefabHandle;
        yield return gameplayCameraPrefabHandle;
        yield return npcDynamicVehiclePrefabHandle;

    }

    /// <summary>
    /// Prefab handlers share one pattern: on success take the named component from the loaded
    /// prefab's root object; on failure leave the field null, with nothing logged.
    /// </summary>
    void OnGameplayCameraPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            gameplayCameraPrefab = operationHandle.Result.GetComponent<GameplayCamera>();
        }
    }
    void OnGameplayPlayerCharacterCamPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            gameplayPlayerCharacterCamPrefab = operationHandle.Result.GetComponent<UIPlayerBasedGameplayPlayerCharacterCam>();
        }
    }
    void OnPointingArrowLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            pointingArrowPrefab = operationHandle.Result.GetComponent<PointingArrow>();
        }
    }
    void OnBaseGameStateLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            baseGameState = operationHandle.Result.GetComponent<BaseGameState>();
        }
    }
    /// <summary>
    /// Registration handlers call Register on the loaded asset and keep no reference to it in this
    /// class; on failure nothing is registered.
    /// </summary>
    void OnPetsLoaded(AsyncOperationHandle<PetsScriptableObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            operationHandle.Result.Register();
        }
    }
    void OnClothingLoaded(AsyncOperationHandle<ClothingScriptableObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            operationHandle.Result.Register();
        }
    }
    void OnRegisteredNetworkLoaded(AsyncOperationHandle<WobblyNetworkBehavioursData> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            operationHandle.Result.Register();
        }
    }
    void OnPlayerControllerLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            playerControllerPrefab = operationHandle.Result.GetComponent<PlayerController>();
        }
    }
    void OnPlayerCharacterLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            playerCharacterPrefab = operationHandle.Result.GetComponent<PlayerCharacter>();
        }
    }
    void OnPlayerNPCVehicleLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            playerNPCVehiclePrefab = operationHandle.Result.GetComponent<PlayerNPCVehicle>();
        }
    }

    /// <summary>
    /// Data-asset handlers keep the loaded asset itself rather than a component of it.
    /// </summary>
    void OnNPCClothesLoaded(AsyncOperationHandle<ClothingScriptableObject> operationHandle) {      
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            npcClothingData = operationHandle.Result;
        }
    }
    void OnStaticRewardDataLoaded(AsyncOperationHandle<StaticRewardData> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            staticRewardData = operationHandle.Result;
        }
    }
    void OnMiscdDataLoaded(AsyncOperationHandle<MiscDataScriptableObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            miscData = operationHandle.Result;
        }
    }
    void OnRewardScriptableObjectLoaded(AsyncOperationHandle<RewardScriptableObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            operationHandle.Result.Register();
        }
    }
    void OnDefaultClothesLoaded(AsyncOperationHandle<ClothingScriptableObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            unlockDefaultClothing = operationHandle.Result;
        }
    }
    void OnNPCVehicleDynamicPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle) {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded) {
            playerNPCDynamicVehiclePrefab = operationHandle.Result.GetComponent<DynamicObject>();
        }
    }

    /// <summary>
    /// True once Load has finished; individual assets may still be null if their loads failed.
    /// </summary>
    public bool IsLoaded() {
        return bLoaded;
    }
    /// <summary>
    /// Hands the unlocker to the default clothing asset; if that asset never loaded, or was
    /// destroyed, since the check uses Unity's object truthiness, only an error is logged.
    /// </summary>
    public void UnlockDefaultClothing(PlayerControllerUnlocker unlocker) {
        if (unlockDefaultClothing) {
            unlockDefaultClothing.Unlock(unlocker);
        }
        else {
            Debug.LogError($"No default clothing asset");
        }

    }
    /// <summary>
    /// Getters return whatever the handlers stored, which is null before loading ends or when the
    /// matching load failed.
    /// </summary>
    public GameplayCamera GetGameplayCameraPrefab() {
        return gameplayCameraPrefab;
    }
    public PlayerController GetDefaultPlayerControllerPrefab() {
        return playerControllerPrefab;
    }
    public PlayerCharacter GetDefaultPlayerCharacterPrefab() {
        return playerCharacterPrefab;
    }
    public PlayerNPCVehicle GetDefaultPlayerNPCVehiclePrefab() {
        return playerNPCVehiclePrefab;
    }
    public ClothingScriptableObject GetNPCClothing() {
        return npcClothingData;
    }
    public StaticRewardData GetStaticRewardData() {
        return staticRewardData;
    }
    public MiscDataScriptableObject GetMiscData() {
        return miscData;
    }
    public BaseGameState GetBaseGameState() {
        return baseGameState;
    }
    public PointingArrow GetPointingArrowPrefab() {
        return pointingArrowPrefab;
    }
    public DynamicObject GetNPCDynamicVehiclePrefab() {
        return playerNPCDynamicVehiclePrefab;
    }

    public UIPlayerBasedGameplayPlayerCharacterCam GetBasedGameplayPlayerCharacterCamPrefab() {
        return gameplayPlayerCharacterCamPrefab;
    }
}
