/*
 * Makes a held racket knock tennis balls away and play a strike sound whose ImpactVelocity
 * parameter follows the collision speed. The push is applied on whichever peer detects the
 * collision. The sound is started only from the server, which plays it locally and forwards the
 * impact value to the other peers by RPC.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TennisRacket : HawkNetworkSubBehaviour
{
    [SerializeField] private float forceMultipler = 5f;
    [SerializeField][EventRef] private string strikeSound;

    private float lastStrikeTime = 0f;

    private byte RPC_CLIENT_PLAY_STRIKE;

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_STRIKE = networkObject.RegisterRPC(ClientPlayStrike);
    }

    void OnCollisionEnter(Collision collision)
    {
        TennisBall tennisBall = collision.collider.GetComponent<TennisBall>();
        if (tennisBall)
        {
            DynamicObject dynamicObject = GetComponent<DynamicObject>();
            if (dynamicObject)
            {
                // A racket that has a DynamicObject reacts only while someone holds it; a racket
                // without that component always reacts.
                if (!dynamicObject.HasGrabbers())
                {
                    return;
                }
            }

            DynamicObject tennisBallDynamicObject = tennisBall.GetComponent<DynamicObject>();
            if (tennisBallDynamicObject)
            {
                Rigidbody rigidbody = tennisBallDynamicObject.GetRigidbody();
                if (rigidbody)
                {
                    if (collision.contactCount > 0)
                    {
                        ContactPoint contactPoint = collision.GetContact(0);

                        // The direction is not normalised, so the impulse grows with the distance
                        // from the contact point to the ball's centre: an offset of 0.03 with
                        // forceMultipler 5 gives an impulse of 0.15.
                        Vector3 forceDir = (rigidbody.position - contactPoint.point);
                        rigidbody.AddForce(forceDir * forceMultipler, ForceMode.Impulse);
                    }

                    // Allows at most one strike sound per half second, so a ball rattling against
                    // the racket does not retrigger the event on every contact.
                    if (Time.time - lastStrikeTime > 0.5f)
                    {
                        lastStrikeTime = Time.time;
                        Strike(collision.relativeVelocity.magnitude);
                    }
                }
            }
        }
    }

    private void Strike(float impact)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_STRIKE, RPCRecievers.Others, impact);
        Strike_Internal(impact);        
    }

    private void Strike_Internal(float impact)
    {
        if (!string.IsNullOrEmpty(strikeSound))
        {
            FMOD.Studio.EventInstance instance = RuntimeManager.CreateInstance(strikeSound);
            instance.setParameterByName("ImpactVelocity", impact);
            RuntimeManager.AttachInstanceToGameObject(instance, transform);
            instance.start();
            // Releasing right after start lets the one-shot finish playing and then free itself.
            instance.release();
        }
    }

    private void ClientPlayStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        Strike_Internal(reader.ReadSingle());
    }
}
