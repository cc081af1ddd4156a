/*
 * Alternates a set of mesh renderers between a default and a flash material every interval seconds
 * while running. SetRunning starts or stops the effect; on the server it also sends the new state
 * to clients, who apply it through the same method. Stopping always puts back the default
 * material.
 */
using HawkNetworking;
using UnityEngine;

public class FlashLightInterval : HawkNetworkBehaviour
{
    [Range(0.1f, 5.0f), SerializeField]
    private float interval = 1.0f;

    [SerializeField] private Material defaultMaterial;
    [SerializeField] private Material flashMaterial;
    [SerializeField] private MeshRenderer[] meshRenderers;
    
    /// <summary>
    /// When running, time holds the moment of the last toggle and bFlash the current material
    /// choice.
    /// </summary>
    private bool bRunning;
    private float time;
    private bool bFlash;

    private byte RPC_CLIENT_SET_RUNNING;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RUNNING = networkObject.RegisterRPC(ClientSetRunning);
    }

    private void Update()
    {
        if (!bRunning)
        {
            return;
        }

        // Example with interval 1: a toggle at t=5.0 means the next at the first frame at or after
        // t=6.0.
        if (Time.time - time >= interval)
        {
            time = Time.time;
            SetFlash(!bFlash);
        }
    }

    private void SetFlash(bool bFlash)
    {
        this.bFlash = bFlash;

        Material mat = bFlash ? flashMaterial : defaultMaterial;

        if (mat && meshRenderers != null)
        {
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                if (meshRenderers[i])
                {
                    // Setting sharedMaterial swaps the asset for each renderer directly; null
                    // renderers are skipped, and a missing material skips all.
                    meshRenderers[i].sharedMaterial = mat;
                }
            }
        }
    }
    
    public void SetRunning(bool bRunning)
    {
        // Resetting the timer makes the first toggle come a full interval after starting.
        time = Time.time;
        this.bRunning = bRunning;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_RUNNING, true, RPCRecievers.AndSelf, bRunning);
        }
        
        if (bRunning == false)
        {
            SetFlash(false);
        }
    }

    private void ClientSetRunning(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server set the state before sending, so it ignores its own broadcast (which would send
        // again).
        if (networkObject.IsServer()) { return; }
        SetRunning(reader.ReadBoolean());
    }
}
