/*
 * Holds an ordered list of cave wall stages and lets the server step through them one at a time.
 * The server increments currentIndex and sends the new index to itself and to remote clients. Each
 * receiver that accepts a host-sent index hides every stage, shows the chosen one and plays its
 * sound and particle. Clients never change currentIndex, so only the server's copy tracks
 * progress.
 */
using System;
using UnityEngine;

/// <summary>
/// One stage: the object shown while it is current, an optional FMOD event played at that object,
/// and an optional particle.
/// </summary>
[Serializable]
public class PuzzleZiplineCaveWallData
{
    public GameObject wallGameObject;

    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    public string wallChangeSound;

    public BaseParticle particle;
}

public class PuzzleZiplineCaveWall : HawkNetworking.HawkNetworkBehaviour
{
    [UnityEngine.SerializeField]
    private PuzzleZiplineCaveWallData[] walls;

    [UnityEngine.SerializeField]
    private SoundRoomData soundRoomData;

    /// <summary>
    /// Index of the stage last advanced to on the server. It starts at 0, and advancing stops once
    /// it reaches walls.Length.
    /// </summary>
    private int currentIndex = 0;

    private byte RPC_CLIENT_SET_WALL_INDEX;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_WALL_INDEX = networkObject.RegisterRPC(ClientSetWallIndex);
    }

    public bool ServerNextWall()
    {
        if (currentIndex >= walls.Length)
        {
            return false;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return false;
        }

        currentIndex++;

        // The server is among the receivers so that the host applies the stage through the same
        // handler as clients. The index is sent as a byte.
        networkObject.SendRPC(RPC_CLIENT_SET_WALL_INDEX, true, HawkNetworking.RPCRecievers.Server | HawkNetworking.RPCRecievers.RemoteClients, (byte)currentIndex);

        return true;
    }

    public bool IsNextWallAvaliable()
    {
        // no more walls
        if (currentIndex >= walls.Length)
        {
            return false;
        }

        // is not the server
        if (networkObject == null || !networkObject.IsServer())
        {
            return false;
        }

        return true;
    }

    private void SetWallIndex_Internal(int index)
    {
        // Out-of-range indexes, including one equal to walls.Length, leave every wall unchanged.
        if (index < 0 || index >= walls.Length)
        {
            return;
        }

        // disable all children
        for (int i = 0; i < walls.Length; ++i)
        {
            if (walls[i].wallGameObject)
            {
                walls[i].wallGameObject.SetActive(false);
            }
        }

        // find the wall to enabled
        GameObject wallGameObject = walls[index].wallGameObject;

        if (wallGameObject)
        {
            wallGameObject.SetActive(true);

            // play sound
            if (!string.IsNullOrEmpty(walls[index].wallChangeSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoomData, walls[index].wallChangeSound, wallGameObject.transform.position);
            }
        }

        // play particle
        BaseParticle particle = walls[index].particle;

        if (particle)
        {
            particle.Play();
        }
    }

    private void ClientSetWallIndex(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Only an index sent by the host is applied.
        if (!info.sender.IsHost)
        {
            return;
        }

        byte index = reader.ReadByte();

        SetWallIndex_Internal(index);
    }
}
