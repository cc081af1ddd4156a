/*
 * Networked music player: an FMOD playlist event whose "MusicPlaylist" parameter selects the
 * track, with on/off state and track index driven by the server. SetOn and the Next/Previous calls
 * only act on the server. On/off is applied locally and sent with a timestep, while index changes
 * are applied only through the RPC handler. SetOn_Internal creates and starts the event instance
 * when turned on and stops, releases and clears it when turned off.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using STOP_MODE = FMOD.Studio.STOP_MODE;

public class HIFISystem : HawkNetworkBehaviour
{
    private const string MusicParamter = "MusicPlaylist";

    [SerializeField]
    [EventRef]
    private string playlistSound = "event:/Objects/Objects_Mansion_Hifi_Playlist";

    [SerializeField]
    private int maxPlaylistIndex = 20;

    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField]
    private int minPlaylistIndex = 0;

    [SerializeField]
    private int currentIndex = 0;

    [SerializeField]
    private bool bOn;

    [SerializeField]
    private bool bTriggerCue = false;

    [SerializeField]
    private BaseParticle onParticle;

    private byte RPC_CLIENT_SET_ON;

    private byte RPC_CLIENT_SET_PLAYLIST_INDEX;

    private EventInstance instance;

    /// <summary>
    /// Timestep of the newest on/off RPC applied here; older or equal ones are dropped.
    /// </summary>
    private ulong onTimestep = 0L;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Applies the serialized bOn at start, so a player set on in the inspector starts playing.
        SetOn_Internal(bOn);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetOn));
        RPC_CLIENT_SET_PLAYLIST_INDEX = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetPlayListIndex));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (instance.isValid())
        {
            instance.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // Keeps min no greater than max and current within them; e.g. min 5, max 3, current 10
        // become min 3, current 3.
        if (minPlaylistIndex > maxPlaylistIndex)
        {
            minPlaylistIndex = maxPlaylistIndex;
        }

        if (currentIndex > maxPlaylistIndex)
        {
            currentIndex = maxPlaylistIndex;
        }
        else if (currentIndex < minPlaylistIndex)
        {
            currentIndex = minPlaylistIndex;
        }
    }

    public void NextMusic()
    {
        // Wraps forward: with min 0 and max 20, index 20 goes to 0.
        int nextIndex = currentIndex + 1;
        if (nextIndex > maxPlaylistIndex)
        {
            nextIndex = minPlaylistIndex;
        }

        SetPlaylistIndex(nextIndex);
    }

    public void PreviousMusic()
    {
        // Wraps backward: with min 0 and max 20, index 0 goes to 20.
        int nextIndex = currentIndex - 1;
        if (nextIndex < minPlaylistIndex)
        {
            nextIndex = maxPlaylistIndex;
        }

        SetPlaylistIndex(nextIndex);
    }

    private void SetPlaylistIndex(int index)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (currentIndex == index)
        {
            return;
        }

        if (!IsIndexValid(index))
        {
            return;
        }

        // The server does not set currentIndex here; the change lands through
        // ClientSetPlayListIndex when the RPC is handled. The index travels as one byte, matching
        // ReadByte on receipt.
        networkObject.SendRPC(RPC_CLIENT_SET_PLAYLIST_INDEX, true, RPCRecievers.All, (byte)index);
    }

    private void SetPlaylistIndex_Internal(int index)
    {
        if (!IsIndexValid(index))
        {
            return;
        }

        // Kept even while off, so the next instance created in SetOn_Internal starts on this
        // track.
        currentIndex = index;

        if (instance.isValid())
        {
            instance.setParameterByName(MusicParamter, index);
        }
    }

    private bool IsIndexValid(int index)
    {
        if (index < minPlaylistIndex || index > maxPlaylistIndex)
        {
            Debug.LogError("Playlist index is out of range " + index + " min: " + minPlaylistIndex + "  max: " + maxPlaylistIndex);
            return false;
        }

        return true;
    }

    public void ToggleOn()
    {
        SetOn(!bOn);
    }

    public void SetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bOn == bOn)
        {
            return;
        }

        // The timestep is written before the flag, matching the read order in ClientSetOn.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.ServerAndClients, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);

        SetOn_Internal(bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        if (bOn)
        {
            if (!instance.isValid())
            {

                instance = WobblySoundRoomManager.CreateInstance(soundRoom, playlistSound);
                instance.set3DAttributes(transform.position.To3DAttributes());
                instance.setParameterByName(MusicParamter, currentIndex);
                instance.start();
            }

            if (onParticle)
            {
                onParticle.Play();
            }
        }
        else
        {
            if (instance.isValid())
            {
                if (bTriggerCue)
                {
                    instance.triggerCue();
                }
                else
                {
                    instance.stop(STOP_MODE.ALLOWFADEOUT);
                }

                // Released and its handle cleared so isValid turns false and the next turn-on
                // creates a fresh instance.
                WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);

                instance.clearHandle();
            }

            if (onParticle)
            {
                onParticle.Stop();
            }
        }
    }

    private void ClientSetPlayListIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        int index = reader.ReadByte();

        SetPlaylistIndex_Internal(index);
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        // E.g. after applying timestep 100, an RPC stamped 90 or 100 is ignored, so an older
        // toggle cannot undo a newer one. The flag is read only once this check passes.
        if (onTimestep >= timestep)
        {
            return;
        }

        onTimestep = timestep;

        SetOn_Internal(reader.ReadBoolean());
    }
}
