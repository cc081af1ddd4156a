/*
 * Fades out and removes a networked water object. On the server, StopFlowingWater broadcasts the
 * fade time, runs the fade locally and schedules the network object's destruction 0.2s after the
 * fade ends. Clients run the same fade when the RPC arrives, and the handler returns early on the
 * server so it does not fade twice.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class PuzzleCoinWater : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_STOP_FLOWING_WATER;
    
    [SerializeField] private MeshRenderer[] waterRenderers;
    [SerializeField] private string shaderAlphaPropertyName;
    [SerializeField] private BaseParticle[] particles;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_STOP_FLOWING_WATER = networkObject.RegisterRPC(ClientStopFlowingWater);
    }

    public void StopFlowingWater(float hideTime)
    {
        // Only the server may start the hide; clients follow through the RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        networkObject.SendRPC(RPC_CLIENT_STOP_FLOWING_WATER, true, RPCRecievers.Everyone, hideTime);
        
        Hide_Internal(hideTime);
        
        networkObject.Destroy(hideTime + .2f);
    }

    private void Hide_Internal(float hideTime)
    {
        StartCoroutine(HideWater_Internal(hideTime));
    }

    private IEnumerator HideWater_Internal(float hideTime)
    {
        float time = Time.time;
        float perc = 0f;

        List<Material> materials = new List<Material>();
        for (int i = 0; i < waterRenderers.Length; i++)
        {
            if (waterRenderers[i])
            {
                // Renderer.material returns a per-renderer material instance, so the alpha change
                // affects only these renderers.
                materials.Add(waterRenderers[i].material);
            }
        }

        for (int i = 0; i < particles.Length; i++)
        {
            if (particles[i])
            {
                particles[i].Stop();
            }
        }

        // Alpha falls from 1 toward 0 over hideTime. With hideTime 2, one second in gives perc 0.5
        // and alpha 0.5; the last step can pass 1, leaving alpha slightly below 0.
        while (perc <= 1f)
        {
            yield return null;
            perc = (Time.time - time) / hideTime;

            for (int i = 0; i < materials.Count; i++)
            {
                materials[i].SetFloat(shaderAlphaPropertyName, 1f - perc);
            }
        }
    }
    
    private void ClientStopFlowingWater(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        
        float hideTime = reader.ReadSingle();
        
        Hide_Internal(hideTime);
    }
}
