using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

public class FrameworkTests : GameTest
{
    [Fact]
    public void PerFrameManagerRunsQueuedActionsInItsNextUpdateAndAFailingOneDoesNotStopTheRest()
    {
        var ran = new List<string>();
        PerFrameManager.Run(() => ran.Add("first"));
        PerFrameManager.Run(() => throw new InvalidOperationException("failing action"));
        PerFrameManager.Run(() =>
        {
            ran.Add("second");
            PerFrameManager.Run(() => ran.Add("queued while running"));
        });
        Assert.Empty(ran);

        Engine.Step(1);
        Assert.Equal(new[] { "first", "second" }, ran);
        Assert.Contains(exceptions, e => e.Contains("failing action"));

        Engine.Step(1);
        Assert.Equal(new[] { "first", "second", "queued while running" }, ran);
    }

    [Fact]
    public void AddressablesManagerSharesOneLoadPerReferenceAndTheLastUserReleasesIt()
    {
        GameObject asset = new GameObject("Asset");
        string guid = Guid.NewGuid().ToString("N");
        Engine.AddResource(guid, asset);
        AssetReference reference = new AssetReference(guid);
        var loaded = new List<Object>();

        AddressablesManager.LoadAssetAsync_Fix(reference, loaded.Add);
        AddressablesManager.LoadAssetAsync_Fix(reference, loaded.Add);
        Assert.Equal(new Object[] { asset, asset }, loaded);

        AddressablesManager.ReleaseAssetAsync_Fix(reference);
        Assert.True(reference.IsValid());
        AddressablesManager.ReleaseAssetAsync_Fix(reference);
        Assert.False(reference.IsValid());

        AddressablesManager.LoadAssetAsync_Fix(reference, loaded.Add);
        Assert.Same(asset, loaded[2]);
    }

    [Fact]
    public void GetComponentElseParentPrefersTheObjectsOwnComponentElseTheNearestParents()
    {
        GameObject root = new GameObject("Root");
        Rigidbody rootBody = root.AddComponent<Rigidbody>();
        GameObject middle = new GameObject("Middle");
        middle.transform.SetParent(root.transform);
        Rigidbody middleBody = middle.AddComponent<Rigidbody>();
        GameObject leaf = new GameObject("Leaf");
        leaf.transform.SetParent(middle.transform);

        Assert.Same(middleBody, leaf.GetComponentElseParent<Rigidbody>());
        Assert.Same(middleBody, middle.GetComponentElseParent<Rigidbody>());
        Assert.Same(rootBody, root.transform.GetComponentElseParent<Rigidbody>());
        Assert.Null(leaf.GetComponentElseParent<Collider>());
    }

    [Fact]
    public void ThreadManagerRunsActionsInOrderOnABackgroundThreadThatEndsWithIt()
    {
        var ran = new List<int>();
        var done = new ManualResetEventSlim();
        int mainThread = Environment.CurrentManagedThreadId;
        ThreadManager.Run(() => ran.Add(Environment.CurrentManagedThreadId == mainThread ? -1 : 1));
        ThreadManager.Run(() => { ran.Add(2); done.Set(); });

        Engine.Step(1);
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { 1, 2 }, ran);

        ThreadManager manager = ThreadManager.GetRawInstance();
        Thread thread = (Thread)typeof(ThreadManager).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
        Assert.True(thread.IsBackground);
        Object.Destroy(manager.gameObject);
        Engine.Step(1);
        Assert.Empty(exceptions);
        Assert.True(thread.Join(5000));
    }

    [Fact]
    public void SaveManagerWritesSaveDataUnderTheDataFolderAndReadsItBack()
    {
        SaveGameManager manager = SaveGameManager.Instance;
        SaveOptionsData options = new SaveOptionsData();
        options.Default();
        options.MusicVolume = 0.25f;
        manager.Save(options, "Options", "/Settings/");

        Guid mission = Guid.NewGuid();
        SaveSlotInfoData slot = new SaveSlotInfoData();
        slot.SetSaveSlot(2);
        slot.missionData = new SaveMissionData();
        slot.missionData.Complete(mission);
        SavePlayerPersistentData player = new SavePlayerPersistentData();
        player.PostLoad();
        player.MiscData.money = 123;
        slot.playerPersistentDatas[0] = player;
        slot.Save_Internal();

        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Save/DEVELOPER/Settings/Options.sav")));
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Save/DEVELOPER/GameSaves/SaveSlot_2/MissionData.sav")));

        SaveOptionsData loadedOptions = null;
        manager.Load<SaveOptionsData>(x => loadedOptions = x, "Options", "/Settings/");
        Assert.Equal(0.25f, loadedOptions.MusicVolume);

        SaveSlotInfoData loadedSlot = null;
        SaveSlotInfoData reread = new SaveSlotInfoData();
        reread.SetSaveSlot(2);
        reread.Load_Internal(x => loadedSlot = x);
        Assert.Same(reread, loadedSlot);
        Assert.True(loadedSlot.missionData.IsCompleted(mission));
        Assert.Equal(123, loadedSlot.GetPlayerPersistentData(0).MiscData.money);
    }

    [Fact]
    public void SaveManagerNeitherLoadsNorSavesWithoutASteamClient()
    {
        SaveGameManager manager = SaveGameManager.Instance;
        manager.LoadAll();
        manager.ForceSaveNextFrame();
        manager.SaveAll();

        Assert.Null(manager.GetSaveInfoData());
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "Save")));
    }
}
