/*
 * On the server, toggles a water jet on and off at a fixed period and tells every peer by RPC to
 * start or stop its particle effect. While the jet is on, every rigidbody in the trigger is pushed
 * along the particle's forward direction, and any ragdoll it belongs to is knocked out.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;

public class PuzzleWaterShooter : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_ON;

    [SerializeField]
    private float offsetTime;
    [SerializeField]
    private BaseParticle particle;
    [SerializeField]
    private RigidbodyTriggerEvent rigidbodyTrigger;
    [SerializeField]
    private float toggleSeconds = 3;
    [SerializeField]
    private float force = 10f;
    [SerializeField]
    private float forceOffsetTime;

    bool bOn;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetOn));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Without both the trigger and the particle, the server loop never starts and the shooter
        // stays off.
        if(networkObject.IsServer() && rigidbodyTrigger && particle)
        {
            StartCoroutine(ServerUpdate());
        }
    }

    private IEnumerator ServerUpdate()
    {
        bool bCurrentState = false;

        // Shifting the start lets shooters with the same period fire out of step: with offsetTime
        // 1 and toggleSeconds 3, the jet first switches on at 4 seconds and off at 7.
        float time = Time.time + offsetTime;

        while (true)
        {
            yield return null;

            if(Time.time - time >= toggleSeconds)
            {
                time = Time.time;
                bCurrentState = !bCurrentState;
                networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, new object[] { bCurrentState });
            }

            if (bCurrentState)
            {
                // The push begins forceOffsetTime after switching on, so the force trails the
                // visual by that delay.
                if(Time.time - time >= forceOffsetTime)
                {
                    var rigidbodies = rigidbodyTrigger.GetRigidbodies();
                    for (int i = 0; i < rigidbodies.Count; i++)
                    {
                        var rb = rigidbodies[i];
                        if (rb)
                        {
                            // Acceleration mode ignores mass, and the force is added once per
                            // rendered frame, so the total push depends on frame rate.
                            rb.AddForce(particle.transform.forward * force, ForceMode.Acceleration);

                            RagdollController ragdollController = rb.GetComponentInParent<RagdollController>();
                            if (ragdollController)
                            {
                                ragdollController.Knockout();
                            }
                        }
                    }
                }
            }
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (particle)
        {
            bOn = reader.ReadBoolean();

            if (bOn)
            {
                particle.Play();
            }
            else
            {
                particle.Stop();
            }
        }
    }
}
