/*
 * PropColour variant that takes its colour from a serialized palette and replicates the palette
 * index rather than the colour. On network start the server, unless this object replaced another,
 * defers a random pick, applies it locally without sending the colour, and sends the index
 * instead. Clients map the received index through their own palette. On replacement, the index is
 * forwarded to the replacing object, which is flagged so it skips its own pick.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class PropColourSelection : PropColour
{
    private byte RPC_CLIENT_SET_SELECTED_INDEX;
    [SerializeField]
    private Color[] colors;

    /// <summary>
    /// A byte index, so only the first 256 palette entries can be addressed.
    /// </summary>
    private byte selectedIndex;
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if(networkObject.IsServer() && !bHasBeenReplaced)
        {
            // The pick is deferred, so the object's existence and the replaced flag are checked
            // again inside once it runs.
            PerFrameManager.Run(() =>
            {
                if (this && gameObject)
                {
                    if (colors != null && colors.Length > 0)
                    {
                        if (!bHasBeenReplaced)
                        {
                            // Range with int bounds excludes the upper bound: a palette of 4
                            // colours yields 0 to 3.
                            byte colourIndex = (byte)UnityEngine.Random.Range(0, colors.Length);
                            SetPrimaryColour(colors[colourIndex], false);
                            selectedIndex = colourIndex;
                            networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_INDEX, true, RPCRecievers.ServerPlus, colourIndex);
                        }
                    }
                }
            });
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SELECTED_INDEX = networkObject.RegisterRPC(ClientSetSelectedIndex);
    }
    
    protected override void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour foundNetworkBehaviour = replacementObject.GetNetworkBehaviour();

        if (foundNetworkBehaviour)
        {
            PropColourSelection propColour = foundNetworkBehaviour.GetComponent<PropColourSelection>();

            if (propColour)
            {
                // Flagging first makes the replacing object's own deferred random pick skip
                // itself.
                propColour.MarkHasBeenReplaced();
                
                if (propColour.networkObject != null && propColour.networkObject.IsServer())
                {
                    // Sent through the replacing object's network object with this component's RPC
                    // id, carrying this object's index.
                    propColour.networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_INDEX, true, RPCRecievers.ServerPlus, selectedIndex);
                }
            }
        }
    }

    private void ClientSetSelectedIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        selectedIndex = reader.ReadByte();

        // An index past the end of the palette leaves the colour unchanged.
        if (colors.Length > 0 && colors.Length > selectedIndex)
        {
            SetPrimaryColour(colors[selectedIndex], false);
        }
    }
}
