/*
 * Stores a science package on a networked prop and shows the matching liquid, ore and vegetable
 * meshes for it. Only the server can start a change: SetSciencePackage sends the package to every
 * client over an RPC and applies it locally. Each client applies it in ClientSetScience. The RPC
 * id is set when RPCs are registered, and networkObject is set at network start, so calls made
 * before then do nothing.
 */
using UnityEngine;
using HawkNetworking;
using System.Collections.Generic;

[RequireComponent(typeof(HawkNetworkBehaviour))]
[DisallowMultipleComponent]
public class MountainBaseScienceSmallContainer : MonoBehaviour
{
    /// <summary>
    /// Assigned in RegisterRPCs; SetSciencePackage uses it to reach ClientSetScience on the
    /// clients.
    /// </summary>
    private byte RPC_CLIENT_SET_SCIENCE;

    [SerializeField]
    private MeshFilter oreFilter;
    [SerializeField]
    private MeshFilter vegFilter;
    [SerializeField]
    private MeshFilter liquidFilter;
    [SerializeField]
    private List<ScienceLiquidMeshData> liquidMeshDatas;
    [SerializeField]
    private List<ScienceOreMeshData> oreMeshDatas;
    [SerializeField]
    private List<ScienceVegitableMeshData> vegitableMeshDatas;

    private HawkNetworkObject networkObject;

    private SciencePackage sciencePackage;

    private void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        networkBehaviour.networkStart.AddCallback(NetworkStart);
        networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_SCIENCE = networkObject.RegisterRPC(ClientSetScience);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void ClientSetScience(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the package before sending it, so a copy of the broadcast
        // arriving here is ignored rather than applied twice.
        if (networkObject.IsServer())
        {
            return;
        }

        SciencePackage package = reader.ReadSubHawkMessage<SciencePackage>();

        SetSciencePackage_Internal(package);
    }

    public void SetSciencePackage(SciencePackage package)
    {
        // Stays null until NetworkStart runs, so earlier calls are dropped, as are calls made on a
        // client.
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_SCIENCE, true, RPCRecievers.All, package.SerializeNonAlloc());

        SetSciencePackage_Internal(package);
    }

    public void SetScienceColor(Color color)
    {
        PropColour propColour = GetComponent<PropColour>();
        if (propColour)
        {
            propColour.SetPrimaryColour(color, true);
        }
    }

    private void SetSciencePackage_Internal(SciencePackage package)
    {
        sciencePackage = package;

        // Each list is searched for the first entry whose science value equals the matching field
        // of the package.
        ScienceLiquidMeshData liquidMesh = liquidMeshDatas.Find(x => package.scienceLiquid == x.science);
        ScienceOreMeshData oreMesh = oreMeshDatas.Find(x => package.scienceOre == x.science);
        ScienceVegitableMeshData vegMesh = vegitableMeshDatas.Find(x => package.scienceVegitable == x.science);

        // Each filter is optional; when a filter is not assigned, that part keeps its current
        // mesh.
        if (liquidFilter)
		{
            liquidFilter.sharedMesh = liquidMesh.mesh;
        }

        if (oreFilter) 
		{ 
            oreFilter.sharedMesh = oreMesh.mesh;
        }

        if (vegFilter)
		{ 
            vegFilter.sharedMesh = vegMesh.mesh;
        }
    }

    /// <summary>
    /// Returns the last package applied on this machine; the UFO mission scripts compare it against
    /// their recipe fields.
    /// </summary>
    public SciencePackage GetSciencePackage()
    {
        return sciencePackage;
    }
}
