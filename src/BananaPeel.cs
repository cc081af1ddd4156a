/*
 * Makes a networked banana peel knock over the first player character that walks into it. The
 * trigger handler throws the character's ragdoll along its horizontal movement direction. It then
 * tells every peer through an RPC to play a slip effect facing that way and hide the peel, and
 * schedules the network object's destruction one second later. The RPC acts only when the host
 * sent it.
 */
#region

using HawkNetworking;
using UnityEngine;

#endregion

public class BananaPeel : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC id assigned in NetworkStart; it is only valid after registration.
    /// </summary>
    private byte RPC_CLIENT_TRIGGER;

    [SerializeField]
    private BaseParticleInstance slipParticleInstance;

    /// <summary>
    /// Latched on the first character touch so later overlaps are ignored, even when that character
    /// has no movement component.
    /// </summary>
    private bool bTriggered;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (bTriggered)
        {
            return;
        }

        var playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            bTriggered = true;

            var playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
            if (playerCharacterMovement)
            {
                var playerCharacterVelocity = playerCharacterMovement.GetVelocity();
                // Example: velocity (4, -1, 0) becomes (4, 0, 0), giving direction (1, 0, 0).
                // After y is set to 2 and the vector is scaled by 1.5, the ragdoll velocity is (6,
                // 3, 0).
                playerCharacterVelocity.y = 0;

                var direction = playerCharacterVelocity;
                direction.y = 0;
                direction.Normalize();

                playerCharacterVelocity.y = 2;

                var playerBody = playerCharacterMovement.GetPlayerBody();
                if (playerBody)
                {
                    playerBody.SetRagdollVelocity(playerCharacterVelocity * 1.5f);
                }

                var ragdollController = playerCharacter.GetRagdollController();
                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                }

                networkObject.SendRPC(RPC_CLIENT_TRIGGER, RPCRecievers.All, direction);
                networkObject.Destroy(1f);
            }
        }
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores the RPC unless the host sent it.
        if (!info.sender.IsHost)
        {
            return;
        }

        var direction = reader.ReadVector3();

        // Takes a particle from slipParticleInstance, plays it facing the slip direction, then
        // calls Push on the instance.
        var slipParticle = slipParticleInstance.Pop();

        if (slipParticle)
        {
            slipParticle.transform.forward = direction;
            slipParticle.Play();

            slipParticleInstance.Push();
        }

        // Hides the peel on each receiver right away; the network destroy scheduled by the sender
        // removes it later.
        gameObject.SetActive(false);
    }
}
