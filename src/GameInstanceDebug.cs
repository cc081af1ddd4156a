/*
 * Draws a debug overlay with Unity's immediate-mode GUI: a version line, network statistics, game
 * statistics and transform-sync buffer figures. These are stacked top to bottom in a 1920x1080
 * design space that is scaled to the screen. Update refreshes the smoothed FPS and the heap
 * strings, while packet counts arrive through two WobblyNetworkManager events subscribed in
 * OnEnable and dropped in OnDisable. OnGUI only reads this cached state. Each section moves a
 * shared y position down by every label's measured height, and the shared GUIStyle's font size is
 * set again before each section because the section methods change it.
 */
using HawkNetworking;
using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

public class GameInstanceDebug : MonoBehaviour
{
    /// <summary>
    /// Shared by every label and mutated between sections, so whatever font size was set last
    /// carries into the next label.
    /// </summary>
    private GUIStyle style = new GUIStyle();
    /// <summary>
    /// Design resolution that every position and font size is written against; OnGUI scales it to
    /// the real screen.
    /// </summary>
    private Vector2 nativeSize = new Vector2(1920, 1080);
    /// <summary>
    /// One-pixel half-transparent black texture that Label draws behind each line of text.
    /// </summary>
    private Texture2D background;

    /// <summary>
    /// Exponentially smoothed frame time in seconds, from unscaled time.
    /// </summary>
    private float deltaTime = 0.0f;
    private int fps;

    /// <summary>
    /// Time.time of the last FPS refresh, so the shown FPS changes at most once per second.
    /// </summary>
    private float fpsTime = 0.0f;

    /// <summary>
    /// Formatted in Update so that OnGUI, which can run several times a frame, only concatenates
    /// them.
    /// </summary>
    private string usedHeapStr = "";
    private string heapMaxStr = "";

    /// <summary>
    /// Latest per-second counts pushed by the network manager; they stay zero if no manager existed
    /// when OnEnable ran.
    /// </summary>
    private ulong totalPackets;
    private ulong reliablePackets;
    private ulong unreliablePackets;

    private ulong totalBatchedPackets;
    private ulong reliableBatchedPackets;
    private ulong unreliableBatchedPackets;

    private void Awake()
    {
        background = new Texture2D(1, 1);
        background.name = "Game Instance Background";
        background.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));

        style.normal.textColor = Color.white;
    }

    private void OnEnable()
    {
        // Subscribes only if a manager instance is present at enable time; there is no retry
        // later.
        if(WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondUpdated += OnPacketsTotalPerSecondUpdated;
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondBatchedUpdated += OnPacketsTotalPerSecondBatchedUpdated;
        }
    }

    private void OnDisable()
    {
        // Unsubscribes only while the manager still exists.
        if(WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondUpdated -= OnPacketsTotalPerSecondUpdated;
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondBatchedUpdated -= OnPacketsTotalPerSecondBatchedUpdated;
        }
    }

    private void Update()
    {
        UpdateFPS();
        HeapMemoryUpdate();
    }

    private void OnGUI()
    {
        // Maps the 1920x1080 layout onto the actual screen; for example, at 3840x2160 the scale is
        // 2, so the label at (10,10) draws at (20,20) at twice the size.
        Vector3 scale = new Vector3((float)Screen.width / nativeSize.x, (float)Screen.height / nativeSize.y, 1);
        GUI.matrix = Matrix4x4.TRS(new Vector3(0, 0, 0), Quaternion.identity, scale);

        style.fontSize = 20;
        Vector2 size;
        Vector2 myPosition = new Vector2(10, 10);
        // When SteamClient.AppId is 420 the version line is prefixed with "Pirate-", otherwise it
        // has no prefix.
        string appIdString = ((int)SteamClient.AppId == 420) ? "Pirate-" : "";
        string appDetails = appIdString + GameInstanceBuildData.versionString + "-" + GameInstanceBuildData.versionHash;
        Label(myPosition, Application.productName + " " + appDetails, style, out size);
        myPosition.y += size.y + 30;

        style.fontSize = 30;
        Network(ref myPosition);

        // size still holds the version label's height here, because Network and Game measure into
        // their own locals, so each gap is that height plus 30.
        myPosition.y += size.y + 30;

        style.fontSize = 30;
        Game(ref myPosition);

        myPosition.y += size.y + 30;

        style.fontSize = 30;
        Label(myPosition, "--TRANSFORM SYNC--", style, out size);
        myPosition.y += size.y;

        style.fontSize = 20;
        HawkMasterTransformSync masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
        if(masterTransformSync)
        {
            Label(myPosition, "SYNCED COUNT: " + masterTransformSync.GetSyncCount() + " / " + masterTransformSync.GetIteratorCount(), style, out size);
            myPosition.y += size.y;
            Label(myPosition, "SYNCED BYTES: " + masterTransformSync.GetServerSentBytes(), style, out size);
            myPosition.y += size.y;

            InterpolationBuffer<WorldTransformsSyncMessage> interpolationBuffer = masterTransformSync.GetInterpolationBuffer();
            if (interpolationBuffer != null)
            {
                Label(myPosition, "BUFFER MIN: " + interpolationBuffer.GetMinBuffer(), style, out size);
                myPosition.y += size.y;
                Label(myPosition, "BUFFER MAX: " + interpolationBuffer.GetMaxBuffer(), style, out size);
                myPosition.y += size.y;
                Label(myPosition, "BUFFER INITIAL FILL: " + interpolationBuffer.GetInitalFill(), style, out size);
                myPosition.y += size.y;
                Label(myPosition, "BUFFER COUNT: " + interpolationBuffer.Count, style, out size);
                myPosition.y += size.y;
            }
        }

        // GUI.matrix is global GUI state, so it is restored to keep other OnGUI drawing unscaled.
        GUI.matrix = Matrix4x4.identity;
    }

    /// <summary>
    /// Draws the game section: FPS, traffic count, heap, physics rate, one sound-room line per
    /// player, and tunnel state for local players' cameras.
    /// </summary>
    private void Game(ref Vector2 position)
    {
        Vector2 size;
        Label(position, "--GAME--", style, out size);
        position.y += size.y;

        // The header was drawn at the caller's size of 30; the remaining lines use 20.
        style.fontSize = 20;
        Label(position, "FPS: " + fps, style, out size);
        position.y += size.y;

        // Traffic
        if(UnitySingleton<TrafficManager>.Instance)
        {
            Label(position, "TRAFFIC COUNT: " + UnitySingleton<TrafficManager>.Instance.GetTrafficCount(), style, out size);
            position.y += size.y;
        }

        Label(position, "HEAP: " + usedHeapStr + " / " + heapMaxStr + " (GB)", style, out size);
        position.y += size.y;

        // Fixed updates per second; a fixedDeltaTime of 0.02 shows 50.
        Label(position, "PHYSICS TICK: " + (1f / Time.fixedDeltaTime), style, out size);
        position.y += size.y;

        // One line per player in each sound room, skipping characters that are gone or have no
        // controller.
        foreach (KeyValuePair<SoundRoom, List<PlayerCharacter>> pair in UnitySingleton<WobblySoundRoomManager>.Instance.GetPlayersInRoom())
        {
            List<PlayerCharacter> players = pair.Value;
            for(int i = 0; i < players.Count; i++)
            {
                PlayerCharacter playerCharacter = players[i];
                if (playerCharacter)
                {
                    PlayerController playerController = playerCharacter.GetPlayerController();
                    if(playerController)
                    {
                        Label(position, playerController.GetPlayerName() + "_SoundRoom: " + pair.Key, style, out size);
                        position.y += size.y;
                    }
                }
            }  
        }

        // Camera Data
        foreach(PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
        {
            // Only local controllers are listed, since the camera tunnel state is read from their
            // gameplay cameras.
            if(playerController && playerController.IsLocal())
            {
                GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
                if(gameplayCamera)
                {
                    GameplayCameraTunnel gameplayCameraTunnel = gameplayCamera.GetGameplayCameraTunnel();
                    if(gameplayCameraTunnel)
                    {
                        Label(position, playerController.GetPlayerName() + " IsInTunnel: " + gameplayCameraTunnel.IsInTunnel() + " |   TunnelID: " + gameplayCameraTunnel.GetCurrentTunnelID(), 
                            style, out size);
                        position.y += size.y;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Draws the network section from the manager's live values plus the cached packet counts. The
    /// last label does not move position, so the caller's gap after this section follows its top
    /// edge.
    /// </summary>
    private void Network(ref Vector2 position)
    {
        Vector2 size;
        Label(position, "--NETWORK--", style, out size);
        position.y += size.y;

        style.fontSize = 20;
        Label(position, "IS HOST: " + WobblyNetworkManager.Instance.IsServer(), style, out size);
        position.y += size.y;

        Label(position, "SENT BYTES: " + WobblyNetworkManager.Instance.GetOutBytesPerSecond(), style, out size);
        position.y += size.y;

        Label(position, "RECIEVED BYTES: " + WobblyNetworkManager.Instance.GetInBytesPerSecond(), style, out size);
        position.y += size.y;

        Label(position, "PING: " + HawkNetworkManager.DefaultInstance.GetPing(), style, out size);
        position.y += size.y;

        Label(position, "OBJECT COUNT: " + HawkNetworkManager.DefaultInstance.GetNetworkObjects().Count, style, out size);
        position.y += size.y;

        Label(position, "OBJECT PEND COUNT: " + HawkNetworkManager.DefaultInstance.GetPendNetworkObjects().Count, style, out size);
        position.y += size.y;

        Label(position, "PACKET COUNT (SEC): " + totalPackets, style, out size);
        position.y += size.y;

        Label(position, "PACKET RELIABLE COUNT (SEC): " + reliablePackets, style, out size);
        position.y += size.y;

        Label(position, "PACKET UNRELIABLE COUNT (SEC): " + unreliablePackets, style, out size);
        position.y += size.y;

        Label(position, "BATCHED PACKET COUNT (SEC): " + totalBatchedPackets, style, out size);
        position.y += size.y;

        Label(position, "BATCHED PACKET RELIABLE COUNT (SEC): " + reliableBatchedPackets, style, out size);
        position.y += size.y;

        Label(position, "BATCHED PACKET UNRELIABLE COUNT (SEC): " + unreliableBatchedPackets, style, out size);
    }

    /// <summary>
    /// Measures the text with the given style first, so the backdrop box and the label share one
    /// rect that fits the text exactly; the measured size goes back to the caller for stacking.
    /// </summary>
    private void Label(Vector2 position, string text, GUIStyle style, out Vector2 size)
    {
        size = style.CalcSize(new GUIContent(text));
        Rect rect = new Rect(position.x, position.y, size.x, size.y);

        GUI.Box(rect, background);
        GUI.Label(rect, text, style);
    }

    /// <summary>
    /// Smooths frame time every frame but recomputes the displayed FPS only once Time.time has
    /// moved on by a second or more.
    /// </summary>
    private void UpdateFPS()
    {
        float newDeltaTime = Time.unscaledDeltaTime;
        // Moves a tenth of the way toward the new frame time; for example, at 0.016 with a 0.026
        // frame it becomes 0.017.
        deltaTime += (newDeltaTime - deltaTime) * 0.1f;
        if ((Time.time - fpsTime) >= 1f)
        {
            fpsTime = Time.time;
            // Truncates toward zero; a smoothed 0.0167 gives 59.88 and shows 59.
            fps = (int)(1f / deltaTime);
        }
    }

    /// <summary>
    /// Converts the profiler's byte counts to gigabytes by dividing by 1000 three times; the "max"
    /// shown is unused reserved plus reserved memory.
    /// </summary>
    private void HeapMemoryUpdate()
    {
        // The first division is on the long value, so it is integer division; for example,
        // 2,500,000,000 bytes becomes 2,500,000 and then 2500 and 2.5, which is shown as "2.50".
        float totalHeapReserved = Profiler.GetTotalAllocatedMemoryLong() / 1000;
        float totalHeapAvailable = (Profiler.GetTotalUnusedReservedMemoryLong() + Profiler.GetTotalReservedMemoryLong()) / 1000;
        totalHeapReserved = totalHeapReserved / 1000;
        totalHeapAvailable = totalHeapAvailable / 1000;
        totalHeapReserved = totalHeapReserved / 1000;
        totalHeapAvailable = totalHeapAvailable / 1000;
        usedHeapStr = string.Format("{0:f2}", totalHeapReserved);
        heapMaxStr = string.Format("{0:f2}", totalHeapAvailable);
    }

    /// <summary>
    /// Parameters shadow the fields, so "this." is needed to store the latest values for OnGUI to
    /// show.
    /// </summary>
    private void OnPacketsTotalPerSecondUpdated(ulong totalPackets, ulong reliablePackets, ulong unreliablePackets)
    {
        this.totalPackets = totalPackets;
        this.reliablePackets = reliablePackets;
        this.unreliablePackets = unreliablePackets;
    }

    private void OnPacketsTotalPerSecondBatchedUpdated(ulong totalPacketsBatched, ulong reliablePacketsBatched, ulong unreliablePacketsBatched)
    {
        this.totalBatchedPackets = totalPacketsBatched;
        this.reliableBatchedPackets = reliablePacketsBatched;
        this.unreliableBatchedPackets = unreliablePacketsBatched;
    }
}
