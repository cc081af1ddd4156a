/*
 * Steps a bag through a list of meshes, one per server call. The server sends each mesh index to
 * the other peers and applies it locally, with a particle effect. Once the list is used up, the
 * next call fires onSuccessfullyEmpied and vanishes the bag.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class ConstructionResourceBag : HawkNetworkSubBehaviour
{
    public const int MaxUses = 2;

    public Action<ConstructionResourceBag> onSuccessfullyEmpied;

    private byte RPC_CLIENT_SET_MESH_INDEX;

    [SerializeField]
    private Mesh[] nextMeshes;

    [SerializeField]
    private BaseParticle nextMeshParticlePrefab;
    [SerializeField]
    private Transform nextMeshParticleTransform;

    /// <summary>
    /// Index of the next mesh to show; only the server advances it.
    /// </summary>
    private byte nextMeshIndex;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_MESH_INDEX = networkObject.RegisterRPC(ClientSetMeshIndex);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ServerNextResourceMesh()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // With 2 meshes, the first two calls show meshes 0 and 1, and the third call empties the
        // bag. With no mesh list at all, the first call empties it.
        if(nextMeshes == null || nextMeshIndex >= nextMeshes.Length)
        {
            onSuccessfullyEmpied?.Invoke(this);
            VanishComponent.VanishAndDestroy(gameObject);
            return;
        }

        // The index is sent before it is incremented, so clients show the same mesh the server
        // applies on the next line.
        networkObject.SendRPC(RPC_CLIENT_SET_MESH_INDEX, true, RPCRecievers.AllButOwner, nextMeshIndex);

        SetMeshIndex_Internal(nextMeshIndex);

        nextMeshIndex++;
    }

    /// <summary>
    /// Clients read the one-byte index that ServerNextResourceMesh sent; the server ignores the RPC
    /// because it already applied the index itself.
    /// </summary>
    private void ClientSetMeshIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        byte meshIndex = reader.ReadByte();

        SetMeshIndex_Internal(meshIndex);
    }

    /// <summary>
    /// Swaps the shared mesh on this object's MeshFilter, when present, and plays the particle
    /// effect at the particle transform's pose.
    /// </summary>
    private void SetMeshIndex_Internal(byte meshIndex)
    {
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        if (meshFilter && nextMeshes != null && nextMeshes.Length > 0)
        {
            meshFilter.sharedMesh = nextMeshes[meshIndex];
        }

        if (nextMeshParticleTransform && nextMeshParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(nextMeshParticlePrefab, nextMeshParticleTransform.position, nextMeshParticleTransform.rotation, 1f, SoundRoom.None);
        }
    }
}
