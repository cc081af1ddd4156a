/*
 * Handles a wrecking ball's impacts and echoes their effects to all peers. Touching a
 * ConstructionDestructable through the trigger destroys it with the ball's rigidbody velocity. At
 * most every 0.2 s it also broadcasts the destructible's network id, so clients play a random hit
 * particle there. Solid collisions broadcast the impact speed for a sound at most every 0.25 s and
 * shove another vehicle horizontally away from the ball center. Both paths run only once
 * networkObject is set.
 */
using HawkNetworking;
using FMODUnity;
using UnityEngine;

public class WreckingBall : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_DESTRUCTABLE_HIT;
    private byte RPC_CLIENT_HIT;

    [SerializeField] [EventRef] private string impactSound = "event:/Impacts/Impacts_WreckingBall";
    [SerializeField] private BaseParticle[] hitParticles;
    [SerializeField] private Transform wreckingBallCenter;

    private float lastDestructableHitTime;
    private float lastHitTime;
    private PlayerVehicle playerVehicle;
    private Rigidbody rigidbody;
    
    private float lastVehicleCollideTime;
    private PlayerVehicle previousVehicle;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerVehicle = gameObject.GetComponentElseParent<PlayerVehicle>();
        rigidbody = GetComponent<Rigidbody>();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DESTRUCTABLE_HIT = networkObject.RegisterRPC(ClientDestructableHit);
        RPC_CLIENT_HIT = networkObject.RegisterRPC(ClientHit);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (networkObject != null)
        {
            ConstructionDestructable destructable = other.GetComponentElseParent<ConstructionDestructable>();

            if (destructable && destructable.IsDestructable() && !destructable.IsDestructed())
            {
                Rigidbody rb = gameObject.GetComponentElseParent<Rigidbody>();
                // Destruction itself is not throttled; only the effects RPC below is.
                destructable.Destruct(rb.velocity);

                if (Time.time - lastDestructableHitTime >= 0.2f)
                {
                    lastDestructableHitTime = Time.time;

                    // Clients find the destructible by this network id to place the particle.
                    networkObject.SendRPCUnreliable(RPC_CLIENT_DESTRUCTABLE_HIT, RPCRecievers.All, destructable.networkObject.GetNetworkID());   
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject != null)
        {
            // Ignores contact with the body this ball belongs to, whose children include this
            // component.
            if (collision.collider.attachedRigidbody && collision.collider.attachedRigidbody.GetComponentInChildren<WreckingBall>() == this)
            {
                return;
            }
            
            // Destructibles are handled by the trigger path instead.
            if (collision.collider.GetComponentElseParent<ConstructionDestructable>())
            {
                return;
            }
            
            if (collision.contactCount > 0)
            {
                if (Time.time - lastHitTime >= 0.25f)
                {
                    lastHitTime = Time.time;

                    networkObject.SendRPCUnreliable(RPC_CLIENT_HIT, RPCRecievers.All, collision.relativeVelocity.magnitude);
                }

                // push another vehicle
                PlayerVehicle vehicle = collision.collider.GetComponentElseParent<PlayerVehicle>();

                if (vehicle && vehicle != playerVehicle && wreckingBallCenter)
                {
                    // The same vehicle is pushed at most once per 0.5 s; a different vehicle is
                    // pushed at once.
                    if (previousVehicle != vehicle || Time.time - lastVehicleCollideTime >= 0.5f)
                    {
                        lastVehicleCollideTime = Time.time;
                        previousVehicle = vehicle;

                        Rigidbody vehicleRigidbody = vehicle.GetComponent<Rigidbody>();

                        if (vehicleRigidbody && rigidbody)
                        {
                            // Direction from the ball center to the first contact, scaled by
                            // impact speed and then flattened; e.g. offset (1,1,0) at speed 10
                            // gives (7.07,7.07,0), then (7.07,0,0), so contacts above or below
                            // push less.
                            Vector3 direction = (collision.GetContact(0).point - wreckingBallCenter.position).normalized * collision.relativeVelocity.magnitude;
                            direction.y = 0;

                            // Replaces the vehicle's velocity outright rather than adding to it.
                            vehicleRigidbody.velocity = direction;
                        }
                    }
                }
            }
        }
    }

    //-------------------------------------------------------
    // Clients

    private void ClientDestructableHit(HawkNetReader reader, HawkRPCInfo info)
    {
        // The network id is read only when there are particles to show.
        if (hitParticles.Length > 0)
        {
            uint networkId = reader.ReadUInt32();
            HawkNetworkBehaviour behaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkId);

            if (behaviour)
            {
                int index = Random.Range(0, hitParticles.Length);
                ParticleManager.Instance.PopPlayPush(hitParticles[index], behaviour.transform.position, behaviour.transform.rotation);
            }
        }
    }

    private void ClientHit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(impactSound) == false)
        {
            float velocity = reader.ReadSingle();
            FMOD.Studio.EventInstance impactInstance = RuntimeManager.CreateInstance(impactSound);

            impactInstance.set3DAttributes(RuntimeUtils.To3DAttributes(wreckingBallCenter.position));
            impactInstance.setParameterByName("ImpactVelocity", velocity);
            impactInstance.start();
            // Releasing right after start lets FMOD free the one-shot instance once it finishes
            // playing.
            impactInstance.release();
        }
    }
}
