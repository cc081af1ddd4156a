/*
 * Fires a row of fireworks one after another when the server asks, skipping any rocket that is
 * still hidden after a recent shot. The server picks an index and broadcasts it. Each receiver
 * hides that rocket, plays its particle and shows the rocket again after five seconds.
 */
using HawkNetworking;
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class FireWorkMachineFirework
{
    public MeshRenderer rocketRenderer;
    public BaseParticle rocketParticle;
}

public class FireWorkMachine : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SHOOT_FIREWORK;

    [SerializeField]
    private FireWorkMachineFirework[] fireworks;

    /// <summary>
    /// Next rocket to fire; it wraps to 0 once it passes the end of the array.
    /// </summary>
    private int nextIndex;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SHOOT_FIREWORK = networkObject.RegisterRPC(ClientShootFirework);
    }

    public void ServerShootNextFirework()
    {
        if (fireworks == null)
        {
            return;
        }

        if (fireworks.Length == 0)
        {
            return;
        }

        if (fireworks.Length <= nextIndex)
        {
            nextIndex = 0;
        }
        
        // The index is sent as a byte, so only indexes 0 to 255 arrive unchanged. If the chosen
        // rocket is hidden, the server searches from 0 for the first visible one and calls itself
        // again from there. For example, with rockets 0 and 2 visible and 1 hidden, a call at
        // index 1 fires rocket 0 and leaves nextIndex at 1. If every rocket is hidden, nothing
        // fires.
        if (fireworks[nextIndex].rocketRenderer.enabled)
        {
            networkObject.SendRPC(RPC_CLIENT_SHOOT_FIREWORK, RPCRecievers.All, (byte)nextIndex); nextIndex++;
        }
        else
        {
            for (int i = 0; i < fireworks.Length; i++)
            {
                if (fireworks[i].rocketRenderer && fireworks[i].rocketRenderer.enabled)
                {
                    nextIndex = i;
                    ServerShootNextFirework();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Shows the rocket again after five seconds, which makes it eligible to fire; the array bounds
    /// are checked again after the wait.
    /// </summary>
    IEnumerator ResetFirework(int index)
    {
        yield return new WaitForSeconds(5);

        if (fireworks == null)
        {
            yield break;
        }

        if (fireworks.Length == 0)
        {
            yield break;
        }

        if (fireworks.Length <= index)
        {
            yield break;
        }

        FireWorkMachineFirework firework = fireworks[index];
        if (firework.rocketRenderer)
        {
            firework.rocketRenderer.enabled = true;
        }
    }

    private void ClientShootFirework(HawkNetReader reader, HawkRPCInfo info)
    {
        int index = reader.ReadByte();
        if (fireworks == null)
        {
            return;
        }

        if (fireworks.Length == 0)
        {
            return;
        }

        if (fireworks.Length <= index)
        {
            return;
        }

        FireWorkMachineFirework firework = fireworks[index];
        if (firework.rocketRenderer)
        {
            firework.rocketRenderer.enabled = false;
        }

        if (firework.rocketParticle)
        {
            firework.rocketParticle.Play();
        }
        
        StartCoroutine(ResetFirework(index));
    }
}
