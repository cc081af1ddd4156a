/*
 * Cycles a set of lab lasers, one active at a time, and kills players who touch the active one.
 * Update runs only on the server after NetworkStart. It kills living players in the active laser's
 * trigger, sending each kill position for a one-shot zap sound, and every lazerChangeInterval
 * seconds it moves to the next laser and tells the other peers. SetActiveLazer_Internal runs on
 * every peer; it shows only the active laser's renderer and swaps the looping sound for that
 * laser's event. The room trigger records whether a local player is inside, which feeds the
 * sound's "InRoom" parameter.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-laser setup: the visible beam, the trigger that detects players in it, and an optional FMOD
/// event path for its loop.
/// </summary>
[Serializable]
public class LabLazerData
{
    public MeshRenderer renderer;
    public WobblyPlayerCharacterTrigger triggerSystem;
    [EventRef]
    public string sound;
}

public class LabLazer : HawkNetworkBehaviour
{
    #region Member Declared

    private byte RPC_CLIENT_SET_ACTIVE_LAZER;
    private byte RPC_CLIENT_ZAP;

    [SerializeField] private float lazerChangeInterval = 1.5f;
    [SerializeField] private LabLazerData[] lazers;
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField, EventRef] private string zapSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_Laser_Death";

    /// <summary>
    /// Index into lazers, stored as a byte because it is sent as one.
    /// </summary>
    private byte activeLazer;
    /// <summary>
    /// Time.time of the last laser change.
    /// </summary>
    private float time;

    private bool bInRoom;
    /// <summary>
    /// The current loop sound instance, replaced on each laser change and released in OnDestroy.
    /// </summary>
    private EventInstance laserSoundInstance;

    #endregion

    protected override void Awake()
    {
        base.Awake();

        characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
        characterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
    }

    #region Network

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE_LAZER = networkObject.RegisterRPC(ClientSetActiveLazer);
        RPC_CLIENT_ZAP = networkObject.RegisterRPC(ClientZap);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server runs Update; clients change lasers only through the RPC.
        this.enabled = networkObject.IsServer();
    }

    #endregion

    #region Monobehaviours

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (laserSoundInstance.isValid())
        {
            laserSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            laserSoundInstance.release();
        }
    }

    private void Update()
    {
        if (networkObject == null) return;

        List<PlayerCharacter> zappedCharacters = lazers[activeLazer].triggerSystem.GetOverlappingPlayers();
        // Players who are already dead are skipped, so a zap is sent and Kill is called only for
        // living ones.
        for (int i = zappedCharacters.Count - 1; i >= 0; i--)
        {
            if (zappedCharacters[i].IsDead() == false)
            {
                networkObject.SendRPC(RPC_CLIENT_ZAP, RPCRecievers.All, zappedCharacters[i].GetPlayerPosition());

                zappedCharacters[i].Kill(2.0f);
            }
        }

        // Example: with the default 1.5 s interval and three lasers, the active index goes 0, 1,
        // 2, 0 in 1.5 s steps.
        if (Time.time - time >= lazerChangeInterval)
        {
            time = Time.time;

            activeLazer = (byte)(activeLazer + 1);
            if (activeLazer >= lazers.Length) activeLazer = 0;

            // Sent to Others because the server applies the change itself on the next line.
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_LAZER, RPCRecievers.Others, activeLazer);

            SetActiveLazer_Internal(activeLazer);
        }
    }

    #endregion

    #region Overlapping

    private void OnLastLocalPlayerExit(PlayerCharacter character)
    {
        bInRoom = false;
    }

    private void OnFirstLocalPlayerEnter(PlayerCharacter character)
    {
        bInRoom = true;
    }

    private void InRoomChanged()
    {
        if (laserSoundInstance.isValid())
        {
            // Sends 1 when a local player is in the room and 0 when not.
            laserSoundInstance.setParameterByName("InRoom", Convert.ToSingle(bInRoom));
        }
    }
    #endregion

    #region RPCs

    private void ClientSetActiveLazer(HawkNetReader reader, HawkRPCInfo info)
    {
        byte newLazer = reader.ReadByte();

        SetActiveLazer_Internal(newLazer);
    }

    private void ClientZap(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 position = reader.ReadVector3();

        if (!string.IsNullOrEmpty(zapSound))
        {
            RuntimeManager.PlayOneShot(zapSound, position);
        }
    }

    #endregion

    private void SetActiveLazer_Internal(byte activeLazer)
    {
        this.activeLazer = activeLazer;

        for (int i = 0; i < lazers.Length; i++)
        {
            // Exactly one renderer is shown: the one at activeLazer.
            lazers[i].renderer.enabled = (activeLazer == i);
        }

        string newSoundPath = lazers[activeLazer].sound;
        // The previous loop is stopped and released at once, so two laser loops never overlap.
        if (laserSoundInstance.isValid())
        {
            laserSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            laserSoundInstance.release();
            laserSoundInstance.clearHandle();
        }

        // A laser with no sound path stays silent.
        if (!string.IsNullOrEmpty(newSoundPath))
        {
            laserSoundInstance = RuntimeManager.CreateInstance(newSoundPath);
            // The sound is placed at this object's position.
            laserSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));

            InRoomChanged();

            laserSoundInstance.start();
        }
    }
}
