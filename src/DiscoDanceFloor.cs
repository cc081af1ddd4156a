/*
 * Runs a shared dance floor made of several player slots, each with its own tile grid, on a
 * networked object. Enter seats a player controller in the first free slot, spawns its character
 * at that slot's spawn point and sends the owning client the slot index for its camera. Exit, or
 * the destruction of the controller's player, frees the slot and respawns the character outside.
 * StartMusic starts the FMOD track and, on the server, a coroutine that streams the shared success
 * value to clients. Grid tile events are re-raised through the public callbacks, and the collider
 * border is raised with the first player in and dropped when the last one leaves.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DiscoDanceFloor : HawkNetworkBehaviour
{
    #region RPCS
    private byte RPC_CLIENT_SET_COLLIDER_BORDER_ENABLED = 0;
    private byte RPC_CLIENT_SET_PLAYER_CHARACTER_CAMERA = 0;
    private byte RPC_CLIENT_SEND_UPDATE_PACKET = 0;
    private byte RPC_CLIENT_PLAY_APPLAUSE;
    private byte RPC_CLIENT_PLAY_BOO;
    private byte RPC_CLIENT_PLAY_CONFETTI;
    #endregion

    #region Delegates
    /// <summary>
    /// The grid argument tells slots apart, since the same callbacks are re-raised for every slot's
    /// grid; timestep is the network timestep the grid read when the tile event happened.
    /// </summary>
    public delegate void GridTilePressedCallback(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, DiscoDanceFloorPressedState pressedState, ulong timestep);
    public delegate void GridTileMissedCallback(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, ulong timestep);

    public GridTilePressedCallback onGridTilePressedCallback;
    public GridTileMissedCallback onGridTileMissedCallback;

    /// <summary>
    /// Raised on the server by the streaming coroutine and on clients by each received packet, so
    /// roughly every 0.1 s while music plays.
    /// </summary>
    public Action<float> onDiscoSuccessValueChanged;
    #endregion

    [SerializeField] private BaseParticle confettiParticle;

    [SerializeField] private DiscoDanceFloorPlayer[] floorPlayers;
    [SerializeField] private PlayerCharacter playerCharacterPrefab;
    [SerializeField] private GameObject colliderBorder;
    [SerializeField] private WobblyPlayerCharacterTrigger playersTriggers;
    /// <summary>
    /// Used as a rotating queue: each respawn takes the first point and moves it to the end, so
    /// successive characters land on different points.
    /// </summary>
    [SerializeField] private List<PlayerCharacterSpawnPoint> outsideSpawnPoints;
    [SerializeField] private SoundRoomData soundRoom;
    [SerializeField] private NetworkBehaviourTrigger propDestroyerTrigger;

    /// <summary>
    /// inUseDic finds a controller's slot on Exit, while inUse holds the same slots as a list for
    /// the broadcast loops; Enter and Exit update both together.
    /// </summary>
    Dictionary<PlayerController, DiscoDanceFloorPlayer> inUseDic = new Dictionary<PlayerController, DiscoDanceFloorPlayer>();
    List<DiscoDanceFloorPlayer> inUse = new List<DiscoDanceFloorPlayer>();

    FMOD.Studio.EventInstance musicInstance;
    private FMOD.Studio.PARAMETER_ID musicInstance_DiscoSuccessValue;

    /// <summary>
    /// The server writes the success value here and streams it; clients overwrite it with every
    /// copy they receive.
    /// </summary>
    private DiscoUpdatePacket updatePacket;

    private Coroutine serverUpdatePacketCoroutine;

    #region Audio

    [SerializeField, FMODUnity.EventRef] private string applauseSound = "event:/Music/Music_DiscoJob_Applause";
    [SerializeField, FMODUnity.EventRef] private string booSound = "event:/Music/Music_DiscoJob_Boo";

    #endregion

    #region HawkNetworkBehaviour overrides
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_COLLIDER_BORDER_ENABLED = networkObject.RegisterRPC(ClientSetColliderBorderEnabled);
        RPC_CLIENT_SET_PLAYER_CHARACTER_CAMERA = networkObject.RegisterRPC(ClientSetPlayerCharacterCamera);
        RPC_CLIENT_SEND_UPDATE_PACKET = networkObject.RegisterRPC(ClientSendUpdatePacket);
        RPC_CLIENT_PLAY_APPLAUSE = networkObject.RegisterRPC(ClientPlayApplause);
        RPC_CLIENT_PLAY_BOO = networkObject.RegisterRPC(ClientPlayBoo);
        RPC_CLIENT_PLAY_CONFETTI = networkObject.RegisterRPC(ClientPlayConfetti);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        for (int i = 0; i < floorPlayers.Length; ++i)
        {
            if (floorPlayers[i].grid)
            {
                floorPlayers[i].grid.onFloorTilePressed += OnGridTilePressed;
                floorPlayers[i].grid.onFloorTileMissed += OnGridTileMissed;
            }
        }
    }
    #endregion

    #region Disco Music
    /// <summary>
    /// Returns at once while a track is still valid; EndMusic clears the handle so a later call can
    /// start again. offset becomes the timeline position in milliseconds, and the tile timings go
    /// to every slot's grid, seated or not.
    /// </summary>
    public void StartMusic(string eventString, ulong offset, float missedTimeSeconds, float prepareTimeSeconds)
    {
        if (musicInstance.isValid()) return;

        FMOD.Studio.EventDescription description = FMODUnity.RuntimeManager.GetEventDescription(eventString);
        description.getParameterDescriptionByName("DiscoSuccessValue", out FMOD.Studio.PARAMETER_DESCRIPTION discoSuccessValueDescription);
        this.musicInstance_DiscoSuccessValue = discoSuccessValueDescription.id;

        musicInstance = WobblySoundRoomManager.CreateInstance(soundRoom, eventString, 1);
        musicInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
        musicInstance.setTimelinePosition((int)offset);
        musicInstance.start();
        for (int i = 0; i < floorPlayers.Length; ++i)
        {
            floorPlayers[i].grid.Set(missedTimeSeconds, prepareTimeSeconds);
        }

        updatePacket.successValue = 0;
        if (networkObject.IsServer() && serverUpdatePacketCoroutine == null)
        {
            serverUpdatePacketCoroutine = StartCoroutine(ServerUpdatePacketCoroutine());
        }
    }

    /// <summary>
    /// Fades the track out, hands it back to the sound room manager and clears the handle so
    /// isValid turns false, then stops the server's streaming coroutine. The last success value
    /// stays in the packet until StartMusic resets it.
    /// </summary>
    public void EndMusic()
    {
        if (!musicInstance.isValid()) return;

        musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        WobblySoundRoomManager.ReleaseInstance(soundRoom, musicInstance);
        musicInstance.clearHandle();

        if (serverUpdatePacketCoroutine != null)
        {
            StopCoroutine(serverUpdatePacketCoroutine);
            serverUpdatePacketCoroutine = null;
        }
    }

    #endregion

    #region Applause

    /// <summary>
    /// Server-only; the RPC goes to All, so the host also plays the applause through
    /// ClientPlayApplause.
    /// </summary>
    public void ServerPlayApplause()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_APPLAUSE, RPCRecievers.All);
    }

    public void ServerPlayBoo()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_BOO, RPCRecievers.All);
    }

    private void PlayApplause_Internal()
    {
        if (!string.IsNullOrEmpty(applauseSound))
            WobblySoundRoomManager.PlayOneShot(soundRoom, applauseSound, transform.position);
    }

    private void PlayBoo_Internal()
    {
        if (!string.IsNullOrEmpty(booSound))
            WobblySoundRoomManager.PlayOneShot(soundRoom, booSound, transform.position);
    }

    #endregion

    public void SetAllInUseGridActive(bool bActive)
    {
        for (int i = 0; i < inUse.Count; ++i)
        {
            inUse[i].grid.ServerSetGridActive(bActive);
        }
    }

    /// <summary>
    /// Polls every frame and, once at least 0.1 s have passed, sends the packet unreliably to every
    /// peer except the host. It then applies the packet locally, because the host does not receive
    /// that RPC. At 60 fps this is about every sixth frame; the timer restarts from the sending
    /// frame, so lateness is not made up.
    /// </summary>
    private IEnumerator ServerUpdatePacketCoroutine()
    {
        const float UpdateIntervalSeconds = 0.1f;

        float time = Time.time;
        while (true)
        {
            yield return null;

            if (Time.time - time >= UpdateIntervalSeconds)
            {
                time = Time.time;

                networkObject.SendRPCUnreliable(RPC_CLIENT_SEND_UPDATE_PACKET, RPCRecievers.NotHost, updatePacket.SerializeNonAlloc());
                OnUpdatedPacket(updatePacket);
            }
        }
    }

    #region Confetti
    public void ServerPlayConfetti()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_CONFETTI, RPCRecievers.All);
    }
    #endregion

    /// <summary>
    /// Only stores the value; clients and the music get it on the next tick of the streaming
    /// coroutine.
    /// </summary>
    public void ServerSetDiscoSuccessValue(float value)
    {
        updatePacket.successValue = value;
    }

    /// <summary>
    /// Sets the music parameter only while a track is valid, but notifies listeners either way.
    /// </summary>
    private void OnUpdatedPacket(DiscoUpdatePacket updatePacket)
    {
        if (musicInstance.isValid())
        {
            musicInstance.setParameterByID(musicInstance_DiscoSuccessValue, updatePacket.successValue);
        }

        onDiscoSuccessValueChanged?.Invoke(updatePacket.successValue);
    }

    /// <summary>
    /// Unsubscribes from each seated controller that still exists, because a destroyed Unity object
    /// tests false. Any track is stopped immediately instead of faded.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        foreach (KeyValuePair<PlayerController, DiscoDanceFloorPlayer> kvp in inUseDic)
        {
            if (kvp.Key)
            {
                UnassignControllerCallbacks(kvp.Key);
            }
        }
        inUseDic.Clear();

        if (musicInstance.isValid())
        {
            musicInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, musicInstance);
        }
    }

    /// <summary>
    /// Every seated slot's grid gets the same tile index and timesteps, so all active players share
    /// the pattern.
    /// </summary>
    public void ServerSetLit(bool bLit, int tileid, ulong litTimestep, ulong startTimestep)
    {
        for (int i = 0; i < inUse.Count; ++i)
        {
            inUse[i].grid.ServerSetLit(bLit, tileid, litTimestep, startTimestep);
        }
    }

    private void OnGridTilePressed(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, DiscoDanceFloorPressedState pressedState, ulong timestep)
    {
        onGridTilePressedCallback?.Invoke(grid, tile, pressedState, timestep);
    }

    private void OnGridTileMissed(DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, ulong timestep)
    {
        onGridTileMissedCallback?.Invoke(grid, tile, timestep);
    }

    #region Enter / Exit
    /// <summary>
    /// Returns false if the prefab or controller is missing, if the controller is already seated or
    /// if no slot is free. Otherwise it seats the controller in the first free slot and returns
    /// true.
    /// </summary>
    public bool Enter(PlayerController playerController)
    {
        if (playerCharacterPrefab && playerController)
        {
            if (inUseDic.ContainsKey(playerController)) return false;

            for (int i = 0; i < floorPlayers.Length; ++i)
            {
                // The spawn callback sends this slot index to the client, so the index is captured
                // in its own variable.
                int indexCopy = i;
                DiscoDanceFloorPlayer floorPlayer = floorPlayers[indexCopy];
                if (floorPlayer.IsFree())
                {
                    floorPlayer.controllerInUse = playerController;

                    inUseDic.Add(playerController, floorPlayer);
                    inUse.Add(floorPlayer);

                    floorPlayer.grid.ServerSetGridActive(true);

                    if (propDestroyerTrigger)
                    {
                        propDestroyerTrigger.DestroyAll();
                    }

                    BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                    if (gamemode && floorPlayer.spawnPoint)
                    {
                        // Once the character exists, the callback turns its customs off and sends
                        // the slot index and the character's network id to the character's owner.
                        gamemode.SpawnPlayerCharacter(playerController, (playerCharacter) =>
                        {
                            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                            if (characterCustomize)
                            {
                                characterCustomize.SetAllowCustoms(this, false);
                            }

                            networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_CHARACTER_CAMERA, playerCharacter.networkObject.GetOwner(), (byte)indexCopy, playerCharacter.networkObject.GetNetworkID());
                        }, floorPlayer.spawnPoint, true, playerCharacterPrefab);
                    }

                    // Only the first seated player changes anything here, because the border call
                    // returns when the border is already on.
                    ServerSetColliderBorderEnabled(true);

                    AssignControllerCallbacks(playerController);

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Does nothing for a controller that is not seated. Otherwise it frees the slot, respawns the
    /// character at the next outside point and, after the last player leaves, drops the border.
    /// </summary>
    public void Exit(PlayerController playerController)
    {
        if (playerController && inUseDic.TryGetValue(playerController, out DiscoDanceFloorPlayer floorPlayer))
        {
            floorPlayer.controllerInUse = null;

            UnassignControllerCallbacks(playerController);

            if (outsideSpawnPoints.Count > 0)
            {
                // With points [A, B, C], the character spawns at A and the list becomes [B, C, A].
                PlayerCharacterSpawnPoint spawnPoint = outsideSpawnPoints[0];
                BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                if (gamemode && spawnPoint)
                {
                    gamemode.SpawnPlayerCharacter(playerController, null, spawnPoint);
                    outsideSpawnPoints.RemoveAt(0);

                    outsideSpawnPoints.Add(spawnPoint);
                }
            }

            // Remove is checked so the list, the grid and the border change only when this call
            // actually took the controller out.
            if (inUseDic.Remove(playerController))
            {
                inUse.Remove(floorPlayer);

                floorPlayer.grid.ServerSetGridActive(false);

                if (inUseDic.Count == 0)
                {
                    ServerSetColliderBorderEnabled(false);
                }
            }
        }
    }

    private void AssignControllerCallbacks(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;
    }

    private void UnassignControllerCallbacks(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;
    }

    private void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        Exit(playerController);
    }
    #endregion

    public bool HasFreeSlot()
    {
        for (int i = 0; i < floorPlayers.Length; ++i)
        {
            if (floorPlayers[i].IsFree())
            {
                return true;
            }
        }
        return false;
    }

    public uint GetMaxFloors()
    {
        return (uint)floorPlayers.Length;
    }

    /// <summary>
    /// Returns when the border is already in the requested state, judged by activeInHierarchy.
    /// Turning it on first respawns each character overlapping the player trigger at the next
    /// outside point in rotation. The object itself is switched by ClientSetColliderBorderEnabled,
    /// which also runs on the host.
    /// </summary>
    private void ServerSetColliderBorderEnabled(bool bEnabled)
    {
        if (!colliderBorder)
        {
            return;
        }

        if (colliderBorder.activeInHierarchy == bEnabled) return;

        if (bEnabled && outsideSpawnPoints.Count > 0 && playersTriggers)
        {
            BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
            if (gamemode)
            {
                var overlapPlayers = playersTriggers.GetOverlappingPlayers();
                foreach (var overlapPlayer in overlapPlayers)
                {
                    if (overlapPlayer)
                    {
                        PlayerCharacterSpawnPoint spawnPoint = outsideSpawnPoints[0];
                        gamemode.SpawnPlayerCharacter(overlapPlayer.GetPlayerController(), null, spawnPoint);
                        outsideSpawnPoints.RemoveAt(0);

                        outsideSpawnPoints.Add(spawnPoint);
                    }
                }
            }
        }
        networkObject.SendRPC(RPC_CLIENT_SET_COLLIDER_BORDER_ENABLED, true, RPCRecievers.ClientsAndHost, bEnabled);
    }

    #region Client RPCs
    private void ClientPlayConfetti(HawkNetReader reader, HawkRPCInfo info)
    {
        if (confettiParticle)
        {
            confettiParticle.Play();
        }
    }

    private void ClientPlayBoo(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayBoo_Internal();
    }

    private void ClientPlayApplause(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayApplause_Internal();
    }

    /// <summary>
    /// Replaces the local packet with the server's copy and applies it; because sends are
    /// unreliable, a lost packet is simply superseded by the next one.
    /// </summary>
    private void ClientSendUpdatePacket(HawkNetReader reader, HawkRPCInfo info)
    {
        updatePacket = updatePacket.Deserialize(reader.ReadBytesAndSize());

        OnUpdatedPacket(updatePacket);
    }

    /// <summary>
    /// Accepted only from the host. The character may not exist on this client yet, so the camera
    /// move waits for its network object. It then snaps the camera focus to the slot's camera
    /// transform if the index is in range.
    /// </summary>
    private void ClientSetPlayerCharacterCamera(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        byte floorIndex = reader.ReadByte();
        uint networkObjectID = reader.ReadUInt32();

        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(networkObjectID, (playerCharacter) =>
        {
            if (playerCharacter && floorIndex >= 0 && floorIndex < floorPlayers.Length)
            {
                DiscoDanceFloorPlayer floor = floorPlayers[floorIndex];

                CameraFocus cameraFocus = playerCharacter.GetCameraFocus();
                if (cameraFocus && floor.cameraTransform)
                {
                    cameraFocus.transform.SetPositionAndRotation(floor.cameraTransform.transform.position, floor.cameraTransform.transform.rotation);
                }
            }
        }));
    }

    /// <summary>
    /// Accepted only from the host; the border object is switched only here.
    /// </summary>
    private void ClientSetColliderBorderEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        bool bEnabled = reader.ReadBoolean();
        if (colliderBorder) colliderBorder.SetActive(bEnabled);
    }
    #endregion
}
