/*
 * A networked lab lamp whose on/off state is changed only on the server. SetLightOn applies the
 * state locally, then sends it to clients through the RPC registered in RegisterRPCs, and each
 * client applies the same change through SetLightOn_Internal.
 */
using HawkNetworking;
using UnityEngine;

public class LabLamp : HawkNetworkBehaviour
{
    #region Member Declared

    private byte RPC_CLIENT_SET_LIGHT_ON;

    [SerializeField] private MeshRenderer lightRenderer;
    [SerializeField] private Light light;
    [SerializeField] private Material lightMaterial_Unlit;
    [SerializeField] private Material lightMaterial_lit;

    private bool bOn;

    #endregion

    #region Network

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_LIGHT_ON = networkObject.RegisterRPC(ClientSetLightOn);
    }

    #endregion

    #region RPCs

    private void ClientSetLightOn(HawkNetReader reader, HawkRPCInfo info)
    {
        SetLightOn_Internal(reader.ReadBoolean());
    }

    #endregion

    #region Accessors

    public void SetLightOn(bool bOn)
    {
        if (networkObject == null || networkObject.IsServer() == false) return;
        SetLightOn_Internal(bOn);

        // Sent with AllBuffered receivers after the server has already applied the state itself.
        networkObject.SendRPC(RPC_CLIENT_SET_LIGHT_ON, true, RPCRecievers.AllBuffered, bOn);
    }

    private void SetLightOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        if (lightRenderer)
        {
            // Swaps the shared material between its lit and unlit versions; the Light object is
            // active only while the lamp is on.
            lightRenderer.sharedMaterial = bOn ? lightMaterial_lit : lightMaterial_Unlit;
        }

        if (light)
        {
            light.gameObject.SetActive(bOn);
        }
    }

    /// <summary>
    /// Flips the cached state; like SetLightOn, it has no effect off the server.
    /// </summary>
    public void Toggle()
    {
        SetLightOn(!bOn);
    }

    #endregion
}
