/*
 * Swaps a mesh's shared material among a configured list and mirrors the chosen index into an FMOD
 * "Environment" parameter on a linked WobblySoundEmitter. The server applies an index through
 * SetMaterialIndex, then an RPC carries the byte to clients, which apply it through the same
 * internal path. The emitter is found by GUID through GUIDComponentManager, either at once or
 * through a deferred assigned callback. Its onPlay event then re-applies currentIndex each time
 * the sound starts.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;
using STOP_MODE = FMOD.Studio.STOP_MODE;

public class GreenScreen : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_MATERIAL_INDEX;

    [SerializeField]
    private Material[] materials;

    [SerializeField]
    private MeshRenderer meshRenderer;

    [SerializeField]
    private string wobblySoundEmitterGUIDStr;

    /// <summary>
    /// Last applied index, read by OnSoundEmitterPlay, so it is the value the sound parameter
    /// receives.
    /// </summary>
    private byte currentIndex;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_MATERIAL_INDEX = networkObject.RegisterRPC(ClientSetMaterialIndex);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        UpdateWobblySoundEmitterIndex();
    }

    public void SetMaterialIndex(byte index)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            SetMaterialIndex_Internal(index);

            // Sent to server and clients; the server has already applied it above, and
            // ClientSetMaterialIndex skips it there.
            networkObject.SendRPC(RPC_CLIENT_SET_MATERIAL_INDEX, true, RPCRecievers.ServerAndClients, index);
        }
    }

    private void SetMaterialIndex_Internal(byte index)
    {
        if (materials == null)
        {
            return;
        }

        // Stored before the range check, so an index with no matching material still reaches the
        // sound parameter while the renderer keeps its old material.
        currentIndex = index;
        if (index >= 0 && index < materials.Length)
        {
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = materials[index];
            }
        }

        UpdateWobblySoundEmitterIndex();
    }

    private void UpdateWobblySoundEmitterIndex()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance && Guid.TryParse(wobblySoundEmitterGUIDStr, out Guid guid))
        {
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (component)
            {
                OnSoundEmitterAssigned(component);
            }
            else
            {
                // Removing before adding keeps one registration when this runs at NetworkStart and
                // again on each material change.
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnSoundEmitterAssigned);
                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, OnSoundEmitterAssigned);
            }
        }
    }

    private void OnSoundEmitterAssigned(GUIDComponent component)
    {
        if (Guid.TryParse(wobblySoundEmitterGUIDStr, out Guid guid) && UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Unhooks the callback once the emitter is found, so it fires at most once per
            // registration.
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnSoundEmitterAssigned);
        }

        var emitter = component.GetComponent<WobblySoundEmitter>();
        if (emitter)
        {
            emitter.onPlay -= OnSoundEmitterPlay;
            emitter.onPlay += OnSoundEmitterPlay;

            // Applies the index to a sound that may already be playing, not only to later plays.
            OnSoundEmitterPlay(emitter);
        }
    }

    private void OnSoundEmitterPlay(WobblySoundEmitter soundEmitter)
    {
        var instance = soundEmitter.GetEventInstance();
        if (instance.isValid())
        {
            instance.setParameterByName("Environment", currentIndex);
        }
    }

    private void ClientSetMaterialIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetMaterialIndex_Internal(reader.ReadByte());
    }
}
