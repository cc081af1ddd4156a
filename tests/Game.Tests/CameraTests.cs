using System;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Cameras and what they show: the gameplay camera following, zooming and shaking, one per local player in split
/// screen, handed between focuses (vehicles, the free camera, camera rooms); the map and the minimap with their icons
/// and waypoint line; per-player visibility, vanishing, occlusion, tunnels and the lights near a rendering camera.
/// </summary>
public class CameraTests : GameTest
{
    /// <summary>
    /// Compares by distance rather than per component: it passes when the points are closer than
    /// the tolerance (0.001 by default), and a failure prints both vectors.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, was {actual}");

    // The freemode world's player (the start's controller prefab, with its interactor and its UI), spawned by the
    // world's gamemode once the host is up, in a world holding what world adds.
    static PlayerController FreemodePlayer(Action world = null)
    {
        Prefabs.Register();
        // The default host player is destroyed, and one step lets the destroy take effect, so the
        // controller returned at the end is the one the gamemode spawns.
        Object.Destroy(HostPlayer(0).gameObject);
        Engine.Step(1);
        // The world callback runs after the old player is gone but before the gamemode is added,
        // so whatever it adds (map, icon renderers) already exists when the new player and its UI
        // are built.
        world?.Invoke();
        GameObject spawn = new GameObject("PlayerStartSpawnPoint");
        Add<FreemodeGamemode>("FreemodeGamemode", ("playerStartSpawnPoint", spawn.AddComponent<PlayerCharacterSpawnPoint>()),
            ("playerControllerPrefab", Prefabs.FreemodePlayerController));
        // Thirty steps give the gamemode time to spawn its player; the player is then found as the
        // first local controller of the GameInstance singleton.
        Engine.Step(30);
        return UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
    }

    static void Press(string action)
    {
        // Held for two steps and released for two, so code that polls each frame sees both the
        // press and the release before the next input.
        ReInput.players.GetPlayer(0).SetButton(action, true);
        Engine.Step(2);
        ReInput.players.GetPlayer(0).SetButton(action, false);
        Engine.Step(2);
    }

    static BoxCollider Box(string name, string layer, Vector3 position, Vector3 size, bool trigger = false)
    {
        GameObject go = new GameObject(name);
        // The layer names used by the tests (World, Building, Tunnel, Default) are the ones the
        // camera and tunnel code masks on, so a box on another layer would be ignored by those
        // checks.
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    // The vertices a mesh holds (the stand-in keeps them; nothing draws them). A threaded bake lands a few frames on.
    static Vector3[] Vertices(Mesh mesh, bool wait = false)
    {
        // With wait set, it polls up to 400 times, sleeping 5 ms and stepping one frame each time,
        // until the mesh has vertices (at most about 2 s of sleep). Without wait it reads once, so
        // an empty array means nothing has been baked yet.
        for (int i = 0; wait && i < 400 && Get<Vector3[]>(mesh, "vertexList").Length == 0; i++)
        {
            System.Threading.Thread.Sleep(5);
            Engine.Step(1);
        }
        return Get<Vector3[]>(mesh, "vertexList");
    }

    // The world map: its camera prefab (an orthographic view of half a kilometre) starting high above the middle.
    static WobblyMap Map()
    {
        GameObject mapCameraPrefab = new GameObject("MapCamera");
        mapCameraPrefab.AddComponent<Camera>().orthographicSize = 500f;
        Engine.AddResource("MapCamera", mapCameraPrefab);
        Transform above = new GameObject("MapStart").transform;
        above.SetPositionAndRotation(new Vector3(0f, 1000f, 0f), Quaternion.Euler(90f, 0f, 0f));
        // The prefab is handed over as its MapCamera component, and the start point is 1000 up
        // with a 90° pitch, looking straight down.
        return Add<WobblyMap>("WobblyMap", ("mapCameraPrefab", mapCameraPrefab.AddComponent<MapCamera>()), ("cameraStartTransform", above));
    }

    [Fact]
    public void TheCameraStaysBehindTheCharacterAndComesInFrontOfAWallBetweenThem()
    {
        PlayerController player = HostPlayerWithCharacter();
        // Only the World layer blocks the camera, so the wall below must be on that layer.
        Set(player.GetGameplayCamera(), "cameraCollideMask", (LayerMask)LayerMask.GetMask("World"));
        Transform camera = player.GetGameplayCamera().transform;
        Vector3 focus = player.GetPlayerTransform().position + new Vector3(0f, 0.5f, 0f);
        // At rest, the camera is 5 back along its view from a focus half a unit above the
        // character.
        Near(focus - camera.forward * 5f, camera.position);

        // The wall's centre is 2 behind the focus and it is 1 thick, so its face is 1.5 back. A
        // 15° downward view rises 1.5·tan 15° ≈ 0.40 by then, and the camera ends at z −1.5 + 0.51
        // = −0.99 at that height.
        Box("Wall", "World", focus + new Vector3(0f, 0f, -2f), new Vector3(10f, 10f, 1f));
        Engine.Step(1);

        // Where the view line meets the wall's face, then the near plane's distance off it.
        Near(focus + new Vector3(0f, 1.5f * Mathf.Tan(15f * Mathf.Deg2Rad), -1.5f + 0.51f), camera.position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ZoomInputNarrowsTheViewToItsLimitAndSavesItButNotWhileGameplayInputIsOff()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameplayCamera camera = player.GetGameplayCamera();
        Player input = ReInput.players.GetPlayer(0);

        input.SetAxis("FovZoom", 1f);
        Engine.Step(120);
        // After 120 steps of zoom input, the FOV has stopped at FOV_MIN (one decimal), and the
        // player settings hold the same value, so the zoom is saved as it changes.
        Assert.Equal(GameplayCamera.FOV_MIN, camera.GetFOV(), 1);
        Assert.Equal(camera.GetFOV(), player.GetPlayerSettings().Fov);

        // The test object itself is passed as the owner of the disable. Zooming out for 60 steps
        // then leaves the FOV at the minimum.
        player.GetPlayerControllerInputManager().DisableGameplayInput(this);
        input.SetAxis("FovZoom", -1f);
        Engine.Step(60);
        Assert.Equal(GameplayCamera.FOV_MIN, camera.GetFOV(), 1);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AShakeMovesTheCameraOnlyWhileItRendersAndSettlesAfterItsTime()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameplayCamera camera = player.GetGameplayCamera();
        Vector3 rendered = default;
        // onPreCull records where the camera is at the moment it renders, which can differ from
        // where its transform rests between frames.
        camera.onPreCull += c => rendered = c.transform.position;
        // A fixed random seed makes the shake offset repeatable from run to run.
        UnityEngine.Random.InitState(1);

        player.ShakeCamera(new CameraShakeSettings { duration = 0.5f, pow = 1f, buildUpTime = 0.25f });
        Engine.Step(20);
        Vector3 rest = camera.transform.position;
        camera.GetCamera().Render();
        // After 20 steps into a 0.5 s shake with a 0.25 s build-up, the rendered position is more
        // than 0.01 off, yet the transform is back at rest after Render. The offset is applied
        // only around the render.
        Assert.True(Vector3.Distance(rest, rendered) > 0.01f);
        Assert.Equal(rest, camera.transform.position);

        // Thirty more steps end the shake, so the rendered position and the resting one are equal.
        Engine.Step(30);
        camera.GetCamera().Render();
        Assert.Equal(camera.transform.position, rendered);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void EachLocalPlayerGetsACameraAndAViewportOfTheSplitScreen()
    {
        Prefabs.Register();
        GameObject uiCameraPrefab = new GameObject("UICamera");
        Engine.AddResource("UICamera", uiCameraPrefab);
        // The gameplay camera prefab is given a UI camera prefab, so each player's camera gets a
        // UI camera whose rect can be checked against it.
        Set(Resources.Load<GameObject>("Game/Prefabs/Camera/GameplayCamera.prefab").GetComponent<GameplayCamera>(), "uiCameraPrefab", uiCameraPrefab.AddComponent<UICamera>());
        PlayerController first = HostPlayerWithCharacter();
        PlayerController second = LocalPlayer(1);
        Camera one = first.GetGameplayCamera().GetCamera(), two = second.GetGameplayCamera().GetCamera();
        UICamera secondUI = second.GetGameplayCamera().GetUICamera();
        // The default split stacks the views: player one has the top half (y from 0.5), player two
        // the bottom.
        Assert.Equal(new Rect(0f, 0.5f, 1f, 0.5f), one.rect);
        Assert.Equal(new Rect(0f, 0f, 1f, 0.5f), two.rect);
        Assert.Equal(two.rect, secondUI.GetCamera().rect);
        // Each view draws its own player's layer, not the other's, and has its own listener.
        int layerOne = LayerMask.NameToLayer("Player1"), layerTwo = LayerMask.NameToLayer("Player2");
        Assert.Equal((1 << layerOne, 0), (one.cullingMask & (1 << layerOne), one.cullingMask & (1 << layerTwo)));
        Assert.Equal((0, 1 << layerTwo), (two.cullingMask & (1 << layerOne), two.cullingMask & (1 << layerTwo)));
        // Listener numbers follow the player index, so each view hears from its own player's
        // position.
        Assert.Equal((0, 1), (one.GetComponent<FMODUnity.StudioListener>().ListenerNumber, two.GetComponent<FMODUnity.StudioListener>().ListenerNumber));

        // Changing the saved split mode and firing the apply-settings callback lays the views side
        // by side, left and right halves. The second UI camera follows its gameplay camera.
        Set(SaveGameManager.Instance, "optionData", new SaveOptionsData { splitScreenMode = SplitscreenMode.Vertical });
        SaveGameManager.onApplySettings();
        Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), one.rect);
        Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), two.rect);
        Assert.Equal(two.rect, secondUI.GetCamera().rect);

        // When the second player goes, the first view takes the whole screen, and the second UI
        // camera is destroyed, so Unity's null check on it is false.
        Object.Destroy(second.gameObject);
        Engine.Step(1);
        Assert.Equal(new Rect(0f, 0f, 1f, 1f), one.rect);
        Assert.False(secondUI);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheFreeCameraFliesWhereThePlayerLooksAndHandsTheCameraBackWhenLeft()
    {
        PlayerController player = FreemodePlayer();
        GameplayCamera camera = player.GetGameplayCamera();
        CameraFocus characterFocus = camera.GetCameraFocus();
        Player input = ReInput.players.GetPlayer(0);

        Press("FreeCameraSelect");
        // The press swaps in a new CameraFocusFree. The character's focus object is kept for the
        // return.
        CameraFocusFree free = Assert.IsType<CameraFocusFree>(camera.GetCameraFocus());
        Vector3 start = camera.transform.position;
        input.SetAxis("FreeCameraForward", 1f);
        Engine.Step(60);
        input.SetAxis("FreeCameraForward", 0f);
        Engine.Step(1);
        // A second at 5 units a second, the held key's axis read as 50 per second of frames.
        Near(start + camera.transform.forward * (5f * 50f / 60f), camera.transform.position);
        // The free focus object travels with the camera, so the camera's position is the focus's
        // own.
        Near(camera.transform.position, free.transform.position);

        // A second press restores the very same character focus and destroys the free one.
        Press("FreeCameraSelect");
        Assert.Same(characterFocus, camera.GetCameraFocus());
        Assert.False(free);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TwoLocalPlayersInOneVehicleEachOrbitItWithTheirOwnCamera()
    {
        PlayerController first = HostPlayerWithCharacter();
        PlayerController second = LocalPlayer(1);
        // The second local player needs its own character before it can be given a focus.
        second.ServerSpawnPlayerCharacter(CharacterPrefab());
        Engine.Step(30);
        CameraFocusVehicle focus = new GameObject("Car").AddComponent<CameraFocusVehicle>();

        // Both players focus the same vehicle: the first camera uses the focus itself, and the
        // second gets a separate focus on the same GameObject, so each camera keeps its own orbit.
        first.SetOwnerCameraFocus(focus);
        second.SetOwnerCameraFocus(focus);
        CameraFocus secondFocus = second.GetGameplayCamera().GetCameraFocus();
        Assert.Same(focus, first.GetGameplayCamera().GetCameraFocus());
        Assert.NotSame(focus, secondFocus);
        Assert.Same(focus.gameObject, secondFocus.gameObject);

        ReInput.players.GetPlayer(1).SetAxis("LookDeltaX", 1f);
        Engine.Step(10);
        // Look input from player 1 turns only the second camera. The first stays at yaw 0 (to
        // three places), and the second passes 10° within 10 steps.
        Assert.Equal(0f, first.GetGameplayCamera().transform.eulerAngles.y, 3);
        Assert.True(second.GetGameplayCamera().transform.eulerAngles.y > 10f);

        // Going back to the previous focus destroys only the second player's copy, and the first
        // camera keeps the shared focus.
        second.SetOwnerCameraFocusPrevious();
        Engine.Step(1);
        Assert.False(secondFocus);
        Assert.Same(focus, first.GetGameplayCamera().GetCameraFocus());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AnObjectHiddenFromOnePlayerIsLeftOutOfThatPlayersViewOnly()
    {
        PlayerController first = HostPlayerWithCharacter();
        PlayerController second = LocalPlayer(1);
        GameObject sign = new GameObject("Sign");
        MeshRenderer renderer = sign.AddComponent<MeshRenderer>();
        PlayerVisibilityRenderer visibility = sign.AddComponent<PlayerVisibilityRenderer>();
        Engine.Step(1);

        // Hiding from one player switches forceRenderingOff around each camera's render: off while
        // the first camera draws, on while the second does. Each flag is read straight after its
        // Render, so it shows what the last camera left.
        visibility.Hide(second);
        first.GetGameplayCamera().GetCamera().Render();
        Assert.False(renderer.forceRenderingOff);
        second.GetGameplayCamera().GetCamera().Render();
        Assert.True(renderer.forceRenderingOff);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void VanishingPutsAnObjectAwayInAPuffAndBringsItBackThenDestroysIt()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        // A particle manager and a Puff prefab with a particle system are set up so that the
        // vanish can spawn and play its puff.
        new GameObject("ParticleManager").AddComponent<ParticleManager>();
        GameObject puffPrefab = new GameObject("Puff");
        puffPrefab.AddComponent<ParticleSystem>();
        BaseParticle puff = puffPrefab.AddComponent<BaseParticle>();
        Engine.AddResource("Puff", puffPrefab);
        GameObject box = new GameObject("Crate");
        box.SetActive(false);
        box.transform.position = new Vector3(3f, 0f, 0f);
        box.AddComponent<StaticObject>();
        Set(box.AddComponent<VanishComponent>(), "vanishParticlePrefab", puff);
        // The crate is built inactive and switched on only after its components and the particle
        // field are in place, so their enable logic runs with everything set.
        box.SetActive(true);
        Engine.Step(1);

        VanishComponent.Vanish(box);
        Assert.False(box.activeSelf);
        // Vanish turns the object off and plays exactly one puff at the object's position.
        // Reappear turns it back on.
        BaseParticle played = Assert.Single(Object.FindObjectsOfType<BaseParticle>());
        Assert.True(played.IsPlaying());
        Assert.Equal(box.transform.position, played.transform.position);
        VanishComponent.Reappear(box);
        Assert.True(box.activeSelf);

        VanishComponent.VanishAndDestroy(box);
        // Without a given time, the crate still exists after 110 steps and is gone by 130.
        Engine.Step(110);
        Assert.True(box);
        Engine.Step(20);
        Assert.False(box);
        Assert.Empty(exceptions);
    }

    // Debris put away (here by a vanish) before its timed vanish-and-destroy is up, or already away when it is asked,
    // is still destroyed when its time is up.
    [Fact]
    public void ATimedVanishAndDestroyStillDestroysAnObjectPutAwayBeforeItsTimeIsUp()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        GameObject Crate()
        {
            GameObject go = new GameObject("Crate");
            go.SetActive(false);
            go.AddComponent<StaticObject>();
            go.AddComponent<VanishComponent>();
            go.SetActive(true);
            return go;
        }
        GameObject hiddenLater = Crate(), hiddenBefore = Crate();
        Engine.Step(1);

        VanishComponent.VanishAndDestroy(hiddenLater, 1f);
        VanishComponent.Vanish(hiddenBefore);
        VanishComponent.VanishAndDestroy(hiddenBefore, 1f);
        Engine.Step(30);
        // Thirty steps in, hiddenLater is put away as well, and neither object is destroyed yet.
        // By 70 steps both are gone, so the 1-unit timer runs out in between whether the object
        // was away first or later.
        VanishComponent.Vanish(hiddenLater);
        Assert.True(hiddenLater);
        Assert.True(hiddenBefore);
        Engine.Step(40);

        Assert.False(hiddenLater);
        Assert.False(hiddenBefore);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ALampOnAMovableObjectLightsOnlyWhileACameraNearItRenders()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameplayCamera camera = player.GetGameplayCamera();
        Light Lamp(Vector3 position)
        {
            GameObject go = new GameObject("Lamp");
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<StaticObject>();
            go.AddComponent<WorldDynamicObject>();
            // Each lamp is marked not baked, so it is not treated as a baked light.
            Set(go.AddComponent<DynamicLight>(), "bBaked", false);
            go.SetActive(true);
            return go.GetComponent<Light>();
        }
        Light near = Lamp(new Vector3(20f, 0f, 20f)), far = Lamp(new Vector3(500f, 0f, 0f));
        Engine.Step(1);
        bool nearLit = false, farLit = true;
        // onPreRender captures both lamps' enabled flags while the camera is drawing.
        camera.onPreRender += c => (nearLit, farLit) = (near.enabled, far.enabled);

        // Outside the render the near lamp is off. During it, the lamp 20 along x and z (about 28
        // from the origin) is on and the one 500 away is off, and it is switched off again
        // afterwards.
        Assert.False(near.enabled);
        camera.GetCamera().Render();
        Assert.True(nearLit);
        Assert.False(farLit);
        Assert.False(near.enabled);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Rows: no wall and no tunnels give None, and a Building-layer wall between the camera and the
    /// car gives Half. The car in tunnel 1 gives Full with the camera in none (0 means none), as
    /// does the car in tunnel 1 with the camera in tunnel 2 and no wall.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0, OcclusionType.None)]
    [InlineData(true, 0, 0, OcclusionType.Half)]
    [InlineData(true, 1, 0, OcclusionType.Full)]
    [InlineData(false, 1, 2, OcclusionType.Full)]
    public void AnObjectIsOccludedByABuildingBetweenItAndTheCameraOrByBeingInAnotherTunnel(bool wall, byte objectTunnel, byte cameraTunnel, OcclusionType expected)
    {
        Add<OcclusionManager>("OcclusionManager");
        PlayerController player = HostPlayerWithCharacter();
        Vector3 cameraPosition = player.GetGameplayCamera().transform.position;
        GameObject go = new GameObject("Car");
        go.SetActive(false);
        go.transform.position = new Vector3(0f, 1f, 20f);
        go.AddComponent<StaticObject>();
        go.AddComponent<Rigidbody>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        go.AddComponent<TunnelComponent>();
        OcclusionComponent occlusion = go.AddComponent<OcclusionComponent>();
        go.SetActive(true);
        if (wall)
            Box("House", "Building", new Vector3(0f, 1f, 10f), new Vector3(10f, 10f, 1f));
        TunnelTrigger Tunnel(byte id, Vector3 position)
        {
            BoxCollider trigger = Box("Tunnel " + id, "Tunnel", position, new Vector3(4f, 4f, 4f), true);
            TunnelTrigger tunnel = trigger.gameObject.AddComponent<TunnelTrigger>();
            Set(tunnel, "tunnelid", id);
            return tunnel;
        }
        if (objectTunnel != 0)
        {
            TunnelTrigger tunnel = Tunnel(objectTunnel, go.transform.position);
            // The car's tunnel is entered through an explicit contact. The camera's tunnel is only
            // placed at the camera, so the camera has to pick it up during the ten steps.
            Engine.BeginContact(tunnel.GetComponent<Collider>(), body);
        }
        if (cameraTunnel != 0)
            Tunnel(cameraTunnel, cameraPosition);
        Engine.Step(10);

        Assert.Equal(expected, occlusion.GetOcclusionType());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheMapShowsTheWorldFromAboveOverThePlayerZoomsOutToItsLimitAndClosesBackToTheGame()
    {
        // The world holds the map and, as the island does, the renderer of the icons the map tells of.
        PlayerController player = FreemodePlayer(() =>
        {
            Map();
            Add<MinimapIconRenderer>("MinimapIconRenderer");
        });
        GameplayCamera gameplayCamera = player.GetGameplayCamera();
        UIPlayerBasedMapCanvas canvas = player.GetPlayerBasedUI().GetMapCanvas();
        // The player is moved first, so the map opens over this point and not over the spawn.
        player.GetPlayerTransform().position = new Vector3(40f, 1f, -30f);

        Press("Map");
        MapCamera map = Get<MapCamera>(canvas, "mapCamera");
        // The map camera opens at the prefab's height (1000) over the player's x and z, with
        // orthographic size 100 instead of the prefab's 500, and the gameplay camera is switched
        // off while the map shows.
        Near(new Vector3(40f, 1000f, -30f), map.transform.position, 0.01f);
        Assert.Equal(100f, map.GetCamera().orthographicSize);
        Assert.False(gameplayCamera.GetCamera().enabled);

        ReInput.players.GetPlayer(0).SetAxis("MapZoom", -1f);
        Engine.Step(90);
        ReInput.players.GetPlayer(0).SetAxis("MapZoom", 0f);
        // Ninety steps of zoom-out input reach the 1000 limit and stop there.
        Assert.Equal(1000f, map.GetCamera().orthographicSize);

        Press("Map");
        // Closing the map destroys its camera and switches the gameplay camera back on.
        Assert.False(map);
        Assert.True(gameplayCamera.GetCamera().enabled);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheMinimapFollowsThePlayerFromHighAboveTurnsWithTheViewAndPinsAWaypointOffItToItsEdge()
    {
        MinimapIconRenderer icons = null;
        PlayerController player = FreemodePlayer(() =>
        {
            Add<MinimapCameraManager>("MinimapCameraManager");
            icons = Add<MinimapIconRenderer>("MinimapIconRenderer", ("defaultCategory", (MinimapCategory)127));
        });
        MinimapCamera minimap = player.GetMinimapCamera();
        Vector3 hips = player.GetPlayerTransform().position;
        // The minimap camera sits 1980 up, straight over the player's x and z.
        Near(new Vector3(hips.x, 1980f, hips.z), minimap.transform.position);

        ReInput.players.GetPlayer(0).SetAxis("LookDeltaX", 1f);
        Engine.Step(10);
        ReInput.players.GetPlayer(0).SetAxis("LookDeltaX", 0f);
        Engine.Step(120);
        float yaw = player.GetGameplayCamera().transform.eulerAngles.y;
        // Ten steps of look input turn the view past 10°. After 120 more steps the minimap's yaw
        // matches the gameplay camera's to one decimal.
        Assert.True(yaw > 10f);
        Assert.Equal(yaw, minimap.transform.eulerAngles.y, 1);

        // A waypoint just beyond the minimap's round edge (0.81 of the view from its middle), at 0.85.
        Camera camera = minimap.GetCamera();
        // Clip point (0.6, 0.6) is √(0.36 + 0.36) ≈ 0.85 from the middle. Using the ground's depth
        // under the player turns it back into a world point on that ground.
        Matrix4x4 viewProjection = camera.projectionMatrix * camera.worldToCameraMatrix;
        float groundDepth = viewProjection.MultiplyPoint(new Vector3(hips.x, 0f, hips.z)).z;
        Vector3 waypoint = viewProjection.inverse.MultiplyPoint(new Vector3(0.6f, 0.6f, groundDepth));
        player.ShowWaypoint(waypoint, null);
        Engine.Step(3);
        camera.Render();

        Vector3[] quad = Vertices(icons.GetComponent<MeshFilter>().sharedMesh, true);
        // The renderer bakes one icon quad (4 vertices). Its centre, projected back, is at 0.81,
        // pulled in to the edge from 0.85.
        Assert.Equal(4, quad.Length);
        Vector3 shown = viewProjection.MultiplyPoint((quad[0] + quad[1] + quad[2] + quad[3]) / 4f);
        Assert.Equal(0.81f, new Vector2(shown.x, shown.y).magnitude, 2);

        // The bake's thread is a background one (it never holds the program open), and it ends without an error when
        // the thread manager goes (.NET has no Thread.Abort).
        bool background = false;
        // The flag is set from the thread manager's thread. SpinUntil waits up to 5 s for it, and
        // a false result fails the test.
        ThreadManager.Run(() => background = System.Threading.Thread.CurrentThread.IsBackground);
        Assert.True(System.Threading.SpinWait.SpinUntil(() => background, 5000));
        Object.Destroy(ThreadManager.GetRawInstance().gameObject);
        Engine.Step(1);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheMapDrawsOnlyTheIconsOfShownCategoriesThatThePlayerMaySee()
    {
        MinimapIconRenderer icons = null;
        PlayerController player = FreemodePlayer(() =>
        {
            icons = Add<MinimapIconRenderer>("MinimapIconRenderer", ("defaultCategory", (MinimapCategory)127));
            Map();
        });
        MinimapIcon Icon(MinimapCategory category, float x)
        {
            GameObject go = new GameObject(category + " icon");
            go.transform.position = new Vector3(x, 0f, 0f);
            MinimapIcon icon = go.AddComponent<MinimapIcon>();
            icon.SetIcon(null, category);
            return icon;
        }
        // Rows: Shop at 10 shows, and Gameplay at 20 is hidden from this player. Jobs at 30 falls
        // under the hidden category, Jobs at 40 overrides that hiding, and Shop at 50 is hidden
        // globally. So only 10 and 40 remain.
        Icon(MinimapCategory.Shop, 10f);
        Icon(MinimapCategory.Gameplay, 20f).Hide(player);
        Icon(MinimapCategory.Jobs, 30f);
        Icon(MinimapCategory.Jobs, 40f).SetOverrideCategoryVisiblity(true);
        Icon(MinimapCategory.Shop, 50f).SetGlobalVisible(false);
        icons.HideCategory(player, MinimapCategory.Jobs);
        Engine.Step(3);

        WobblyMap.Instance.CreateMapCamera(player).GetCamera().Render();

        Vector3[] vertices = Vertices(icons.GetComponent<MeshFilter>().sharedMesh);
        List<float> shown = new List<float>();
        // Vertices 0 and 2 of each four-vertex quad average to the icon's x, rounded to two
        // places. The list is sorted so the draw order doesn't matter.
        for (int i = 0; i < vertices.Length; i += 4)
            shown.Add(MathF.Round((vertices[i].x + vertices[i + 2].x) / 2f, 2));
        shown.Sort();
        Assert.Equal(new[] { 10f, 40f }, shown);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheWaypointLineStartsAtThePlayersEndOfTheRouteAndShowsOnlyOnThatPlayersMap()
    {
        MinimapNavigationRenderer navigation = null;
        PlayerController player = FreemodePlayer(() =>
        {
            navigation = Add<MinimapNavigationRenderer>("Navigation", ("lineY", 100f));
            Map();
        });
        // The first waypoint line child (suffix _0) is the one fed below.
        Mesh line = navigation.transform.Find("Waypoint Line_0").GetComponent<MeshFilter>().sharedMesh;

        // The route the road navigation found to the player's waypoint, handed back to the renderer's callback.
        Get<RoadNavigationCalculate>(navigation, "callback")(line, new List<Vector3> { Vector3.zero, new Vector3(0f, 0f, 100f), new Vector3(100f, 0f, 100f) });
        // A line 8 wide along both legs at the line's height: from the player's end (z 0) to the waypoint (x 100).
        Assert.Equal(new Vector3(-4f, 100f, 0f), line.bounds.min);
        // Half the width, 4, widens each leg sideways: the z leg spans x −4 to 4 and the x leg z
        // 96 to 104. The ends are not extended, so x stops at 100 and z starts at 0.
        Assert.Equal(new Vector3(100f, 100f, 104f), line.bounds.max);

        WobblyMap.Instance.CreateMapCamera(player).GetCamera().Render();
        Renderer[] lines = navigation.GetComponentsInChildren<Renderer>();
        Assert.True(lines[0].enabled);
        // Rendering this player's map enables only the first line child, and any other children
        // stay off.
        Assert.All(lines[1..], x => Assert.False(x.enabled));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AVehicleStaysInATunnelUntilItLeavesTheLastOverlappingPartAndTheCameraInsideHearsTheTunnel()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameObject car = new GameObject("Car");
        car.SetActive(false);
        car.AddComponent<StaticObject>();
        car.AddComponent<Rigidbody>();
        BoxCollider body = car.AddComponent<BoxCollider>();
        TunnelComponent tunnel = car.AddComponent<TunnelComponent>();
        car.SetActive(true);
        TunnelTrigger Part(byte id, bool reverb, Vector3 position)
        {
            BoxCollider trigger = Box("Tunnel " + id, "Tunnel", position, new Vector3(6f, 6f, 6f), true);
            TunnelTrigger part = trigger.gameObject.AddComponent<TunnelTrigger>();
            Set(part, "tunnelid", id);
            Set(part, "bUseReverb", reverb);
            return part;
        }
        // Part 3 uses reverb and part 4 doesn't, so the reverb flag shows which part the car's
        // state came from.
        TunnelTrigger entrance = Part(3, true, new Vector3(0f, 0f, 50f)), inside = Part(4, false, new Vector3(0f, 0f, 56f));
        int entered = 0;
        tunnel.onEnterTunnel.AddCallback(() => entered++);

        Engine.BeginContact(entrance.GetComponent<Collider>(), body);
        Engine.BeginContact(inside.GetComponent<Collider>(), body);
        Engine.EndContact(entrance.GetComponent<Collider>(), body);
        // Entering 3, then 4, then leaving 3 keeps the car in tunnel 3 with reverb, and the enter
        // callback fires once, not once per part.
        Assert.Equal((true, true, (byte)3, 1), (tunnel.IsInTunnel(), tunnel.IsUseReverb(), tunnel.GetTunnelID(), entered));
        Engine.EndContact(inside.GetComponent<Collider>(), body);
        // Leaving the last part clears the state, and the id drops to 0.
        Assert.Equal((false, (byte)0), (tunnel.IsInTunnel(), tunnel.GetTunnelID()));

        GameplayCameraTunnel cameraTunnel = player.GetGameplayCamera().GetGameplayCameraTunnel();
        // The entrance is moved onto the camera, which then picks it up over ten steps and starts
        // playing the tunnel sound event.
        entrance.transform.position = player.GetGameplayCamera().transform.position;
        Engine.Step(10);
        Assert.Equal((true, (byte)3), (cameraTunnel.IsInTunnel(), cameraTunnel.GetCurrentTunnelID()));
        Get<FMOD.Studio.EventInstance>(cameraTunnel, "tunnelSoundEvent").getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state);
        Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, state);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheFirstCameraRoomEnteredTakesTheCameraUntilLeftThenTheNextOneStillEntered()
    {
        PlayerController player = HostPlayerWithCharacter();
        Transform camera = player.GetGameplayCamera().transform;
        Collider hips = player.GetPlayerTransform().GetComponent<Collider>();
        CameraRoomLookAt Room(string name, Vector3 stand)
        {
            // Each room is a 20-unit trigger box on the Default layer; its position is the
            // camera's stand point, 6 to one side and 3 up.
            BoxCollider trigger = Box(name, "Default", Vector3.zero, new Vector3(20f, 20f, 20f), true);
            trigger.transform.position = stand;
            return trigger.gameObject.AddComponent<CameraRoomLookAt>();
        }
        CameraRoomLookAt hall = Room("Hall", new Vector3(6f, 3f, 0f)), garage = Room("Garage", new Vector3(-6f, 3f, 0f));

        Engine.BeginContact(hall.GetComponent<Collider>(), hips);
        Engine.BeginContact(garage.GetComponent<Collider>(), hips);
        Engine.Step(1);
        // Both rooms are entered in the same frame, and the first contact, Hall, takes the camera:
        // it sits at the room's point and looks at the player.
        Assert.Equal(hall.transform.position, camera.position);
        Near((player.GetPlayerTransform().position - hall.transform.position).normalized, camera.forward);

        // Leaving Hall hands the camera to Garage, which is still entered. Leaving that as well
        // returns the camera to 5 back from the focus half a unit above the character.
        Engine.EndContact(hall.GetComponent<Collider>(), hips);
        Engine.Step(1);
        Assert.Equal(garage.transform.position, camera.position);
        Engine.EndContact(garage.GetComponent<Collider>(), hips);
        Engine.Step(1);
        Near(player.GetPlayerTransform().position + new Vector3(0f, 0.5f, 0f) - camera.forward * 5f, camera.position);
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(12f, 10f)]
    [InlineData(20f, 0f)]
    public void AFreeCameraKeptNearThePlayerIsPulledBackToItsReachOrOntoThePlayerWhenFarOut(float away, float kept)
    {
        PlayerController player = HostPlayerWithCharacter();
        player.SetOwnerCameraFocus(Add<CameraFocusFree>("Booth camera", ("bLockDistanceEnabled", true), ("lockDistance", 10f)));
        Transform camera = player.GetGameplayCamera().transform;
        Vector3 target = player.GetPlayerTransform().position;

        // With a lock distance of 10, a camera 12 back is pulled in to 10 on the same line, and
        // one 20 back is put onto the player.
        camera.position = target + new Vector3(0f, 0f, -away);
        Engine.Step(1);
        Near(target + new Vector3(0f, 0f, -kept), camera.position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheFreeCameraFlownAtAWallStopsShortOfIt()
    {
        PlayerController player = HostPlayerWithCharacter();
        Set(player.GetGameplayCamera(), "cameraCollideMask", (LayerMask)LayerMask.GetMask("World"));
        player.SetOwnerCameraFocus(Add<CameraFocusFree>("Free camera"));
        Transform camera = player.GetGameplayCamera().transform;
        Engine.Step(1);
        Vector3 start = camera.position;
        // The wall is turned with the camera, so its face is square to the flight path straight
        // ahead.
        Box("Wall", "World", start + camera.forward * 3f, new Vector3(10f, 10f, 1f)).transform.rotation = camera.rotation;

        ReInput.players.GetPlayer(0).SetAxis("FreeCameraForward", 1f);
        // After 120 steps of forward input, the camera has flown at the wall and been held there.
        Engine.Step(120);
        // The wall's face is 2.5 ahead: the camera stops the near plane's distance off it.
        Near(start + camera.forward * (2.5f - 0.51f), camera.position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WhenTheSplitScreenPartnerLeavesTheRemainingCameraGoesBackToTheSinglePlayerUnderwaterSound()
    {
        PlayerController first = HostPlayerWithCharacter();
        GameplayCameraWater water = first.GetGameplayCamera().GetComponent<GameplayCameraWater>();
        PlayerController second = LocalPlayer(1);
        // With a second local player, the water effect holds the split-screen underwater event.
        // Once that player is destroyed and a step passes, it switches back to the single-player
        // one.
        Assert.Equal("event:/Ambience/Amb_2D_Underwater_Splitscreen", Get<string>(water, "underwaterSound"));

        Object.Destroy(second.gameObject);
        Engine.Step(1);
        Assert.Equal("event:/Ambience/Amb_2D_Underwater", Get<string>(water, "underwaterSound"));
        Assert.Empty(exceptions);
    }
}
