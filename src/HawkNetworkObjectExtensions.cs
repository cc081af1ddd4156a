/*
 * Sends one RPC per listed controller, addressed to that controller's network owner. When
 * bPassControllerid is set, the controller's network ID is also passed, ahead of args.
 */
using System.Collections.Generic;
using HawkNetworking;

public static class HawkNetworkObjectExtensions
{
    public static void SendRPC(this HawkNetworkObject networkObject, byte rpc, List<PlayerController> controllers, bool bPassControllerid = false, params object[] args)
    {
        if (bPassControllerid)
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                networkObject.SendRPC(rpc, controllers[i].networkObject.GetOwner(), controllers[i].networkObject.GetNetworkID(), args);
            }
        }
        else
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                networkObject.SendRPC(rpc, controllers[i].networkObject.GetOwner(), args);
            }
        }
    }
}
