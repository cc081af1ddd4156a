/*
 * Makes respawn options act like checkpoints. When an option becomes available, the player loses
 * every other option except those listed in stayAvaliable, so the player keeps the newest
 * checkpoint plus the permanent options. The server gives the permanent options to each controller
 * as soon as it is assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[Obsolete]
public class RespawnSystemCheckpoints : RespawnSystem
{
    [SerializeField]
    private List<RespawnOption> stayAvaliable = new List<RespawnOption>();

    protected override void Awake()
    {
        // Must happen before base.Awake, because the overlap pass in base.Awake can already reach
        // OnMakeAvaliable, which reads this list.
        if (stayAvaliable == null)
        {
            stayAvaliable = new List<RespawnOption>();
        }

        base.Awake();
    }

    /// <summary>
    /// The new index is already in the player's list here. Example: [0, 3, 5] with 3 permanent and
    /// 5 new removes 0, leaving [3, 5]. The loop runs backwards because MakeUnavaliable removes
    /// entries.
    /// </summary>
    protected override void OnMakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        List<int> playerMakeRespawnOptions = null;
        if (avaliablePlayerRespawnOptions.TryGetValue(playerController, out playerMakeRespawnOptions))
        {
            for (int i = playerMakeRespawnOptions.Count - 1; i >= 0; i--)
            {
                RespawnOption option = GetRespawnOption(playerMakeRespawnOptions[i]);
                if (option && respawnOption != option && !stayAvaliable.Contains(option))
                {
                    MakeUnavaliable(option, playerController);
                }
            }
        }

        base.OnMakeAvaliable(respawnOption, playerController);
    }

    protected override void OnMakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        base.OnMakeUnavaliable(respawnOption, playerController);
    }

    protected override void OnAssignedPlayerController(PlayerController playerController)
    {
        base.OnAssignedPlayerController(playerController);
        
        // networkObject can still be null when a controller is assigned, so the grant is skipped
        // then and only happens on the server.
        if (networkObject != null && networkObject.IsServer() && stayAvaliable != null)
        {
            foreach (RespawnOption option in stayAvaliable)
            {
                if (option)
                {
                    option.MakeAvaliable(playerController);
                }
            }
        }
    }

    protected override void OnUnassignedPlayerController(PlayerController playerController)
    {
        base.OnUnassignedPlayerController(playerController);
    }
}
