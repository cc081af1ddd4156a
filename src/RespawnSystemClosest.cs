/*
 * Replaces the base choice with the option whose respawn point is closest to the player's current
 * position. Squared distances avoid a square root while keeping the same order. On a tie, the
 * first option in the list wins. If the player has no transform, nothing is requested and the
 * method returns false.
 */
using System.Collections.Generic;
using UnityEngine;

public class RespawnSystemClosest : RespawnSystem
{
    protected override bool HandleRespawning_SystemChoose(PlayerController playerController, List<RespawnOption> respawnOptions)
    {
        Transform playerTranform = playerController.GetPlayerTransform();
        if (playerTranform)
        {
            Vector3 playerPosition = playerTranform.position;
            float lowestDistance = float.MaxValue;
            RespawnOption lowestOption = null;

            foreach (RespawnOption option in respawnOptions)
            {
                if (option)
                {
                    float distance = (option.GetRespawnPointPosition() - playerPosition).sqrMagnitude;
                    if (distance < lowestDistance)
                    {
                        lowestDistance = distance;
                        lowestOption = option;
                    }
                }
            }

            if (lowestOption)
            {
                playerController.ClientRequestRespawn(lowestOption.GetIndex());

                return true;
            }
        }

        return false;
    }
}
