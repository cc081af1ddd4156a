using System;
using System.Reflection;
using Rewired;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

public class SingletonTests : GameTest
{
    // A prefab as Resources holds it: its components are not woken.
    static GameObject AddPrefab(string path, Type component)
    {
        GameObject prefab = new GameObject(path);
        prefab.SetActive(false);
        prefab.AddComponent(component);
        Engine.AddResource(path, prefab);
        prefab.SetActive(true);
        return prefab;
    }

    // A Resources load still pending at an earlier test's Engine.Reset never completes, so the singleton's
    // static state would wait for it for the rest of the process; forget it, as a new process would.
    static void ForgetPendingLoad<T>() where T : Component
    {
        typeof(UnitySingleton<T>).GetField("bLoadingAsync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(UnitySingleton<T>).GetField("onLoadedAsync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void SaveManagerLoadsThePromptsCanvasFromItsResourcesPrefabOnce()
    {
        ForgetPendingLoad<UIPromptsCanvas>();
        GameObject prefab = AddPrefab("Prefabs/UI/Prompts-Canvas", typeof(UIPromptsCanvas));
        SaveGameManager.TouchInstance();
        Assert.False(UIPromptsCanvas.InstanceExists);

        Engine.Step(5);

        UIPromptsCanvas canvas = UIPromptsCanvas.GetRawInstance();
        Assert.True(canvas);
        Assert.NotSame(prefab, canvas.gameObject);
        Assert.Single(Object.FindObjectsOfType<UIPromptsCanvas>());
        Assert.Equal("DontDestroyOnLoad", canvas.gameObject.scene.name);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConstantEventSystemIsFoundInTheSceneElseAddedToANewGameObject(bool bInScene)
    {
        if (bInScene)
            new GameObject("Scene Events").AddComponent<ConstantEventSystem>();
        Assert.False(UnitySingleton<ConstantEventSystem>.InstanceExists);
        Assert.Equal(bInScene ? 1 : 0, Object.FindObjectsOfType<ConstantEventSystem>().Length);

        ConstantEventSystem instance = UnitySingleton<ConstantEventSystem>.Instance;

        Assert.Single(Object.FindObjectsOfType<ConstantEventSystem>());
        Assert.Equal(bInScene ? "Scene Events" : "ConstantEventSystem", instance.name);
        Assert.Same(instance, UnitySingleton<ConstantEventSystem>.Instance);
    }

    [Fact]
    public void GameInstanceIsInstantiatedFromItsPrefabAndASecondOneIsDestroyed()
    {
        AddPrefab("Prefabs/Utils/Rewired Input Manager", typeof(InputManager));
        GameObject prefab = AddPrefab("Prefabs/GameInstance", typeof(GameInstance));

        GameInstance first = GameInstance.Instance;
        Assert.NotSame(prefab, first.gameObject);
        Engine.Step(1);

        GameInstance second = new GameObject("Second GameInstance").AddComponent<GameInstance>();
        Engine.Step(1);

        Assert.False(second);
        Assert.True(first);
        Assert.Same(first, GameInstance.Instance);
    }
}
