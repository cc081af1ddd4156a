/*
 * Runs a fan that, on the server, pushes overlapping players (ragdolling them) and the rigidbodies
 * of networked objects in the trigger on every physics step. Its on or off state goes to clients
 * through a buffered RPC that drives the fan animator. The component's enabled flag gates
 * FixedUpdate, and Set updates both the flag and the animation.
 */
using HawkNetworking;
using UnityEngine;

public class LabVentFan : HawkNetworkBehaviour, IWobblySetBool
{
    /// <summary>
    /// Scales the push direction; with a forward of (0,0,1) the change is (0,0.5,1)×10 = (0,5,10)
    /// velocity per FixedUpdate.
    /// </summary>
    private const float Fan_Force = 10.0f;

    private byte RPC_CLIENT_SET_ON;

    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private NetworkBehaviourTrigger behaviourTrigger;
    [SerializeField]
    private Animator fanAnimator;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Disabled on clients so FixedUpdate never runs there; the server stays enabled until Set
        // changes it.
        enabled = networkObject.IsServer();
    }

    private void FixedUpdate()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        var characters = characterTrigger.GetOverlappingPlayers();
        for (int i = 0; i < characters.Count; i++)
        {
            var character = characters[i];

            if (character)
            {
                // Push body
                var characterMovement = character.GetPlayerCharacterMovement();
                if (characterMovement)
                {
                    // VelocityChange ignores mass and is applied on every step the player
                    // overlaps, so the push builds up over time.
                    characterMovement.AddForceToBody((Vector3.up * 0.5f + characterTrigger.transform.forward) * Fan_Force, ForceMode.VelocityChange);
                }

                // Ragdoll
                var ragdoll = character.GetRagdollController();
                if (ragdoll)
                {
                    ragdoll.Ragdoll();
                }
            }
        }

        // Network Behaviours
        var networkBehaviours = behaviourTrigger.GetNetworkBehaviours();
        // Reverse iteration lets destroyed entries be removed without skipping others.
        for (int i = networkBehaviours.Count - 1; i >= 0; i--)
        {
            var networkBehaviour = networkBehaviours[i];
            if (networkBehaviour)
            {
                // GetComponentInChildren also searches the object itself.
                var childRigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
                childRigidbody.AddForce((Vector3.up * 0.5f + behaviourTrigger.transform.forward) * Fan_Force, ForceMode.VelocityChange);
            }
            else
            {
                networkBehaviours.RemoveAt(i);
            }
        }
    }

    public void Set(bool bValue)
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        // AllBuffered, so clients that join later also receive the latest on or off state.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, bValue);

        enabled = bValue;
        Set_Internal(bValue);
    }

    private void Set_Internal(bool bValue)
    {
        if (fanAnimator)
        {
            fanAnimator.SetBool("bOn", bValue);
        }
    }

    public void Toggle()
    {
        
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state in Set, so it skips the echo.
        if (networkObject.IsServer()) return;

        var bValue = reader.ReadBoolean();
        Set_Internal(bValue);
    }
}
