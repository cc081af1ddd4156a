/*
 * Knocks golf balls away when a held club collides with them, and plays a strike sound on every
 * peer. The collision handler has no server check, so the impulse is added on any peer that
 * reports the collision. On the server it also sends the collision speed to observers, who feed it
 * into the same FMOD sound that the server plays locally.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
///
/// Causes golf club form to send force to any golf balls it collides with
///
/// </summary>
[DisallowMultipleComponent]
public class GolfClub : HawkNetworkSubBehaviour
{
    [SerializeField] 
    private float forceMultipler = 1f;

    
    [SerializeField, EventRef] 
    private string strikeSound = "event:/Objects/Golf/Objects_Golf_StrikeBall";

    private float lastStrikeTime;
    private byte RPC_CLIENT_PLAY_STRIKE;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_STRIKE = networkObject.RegisterRPC(ClientPlayStrike);
    }

    private void OnCollisionEnter(Collision collision)
    {
        GolfBall golfBall = collision.collider.GetComponentElseParent<GolfBall>();
        
        if (!golfBall)
            return;

        // A club with no DynamicObject is not filtered by grab state.
        DynamicObject clubDynamicObject = GetComponent<DynamicObject>();
        
        //Ignore if this golf club is not being grabbed
        if (clubDynamicObject && !clubDynamicObject.HasGrabbers())
            return;

        DynamicObject golfBallDynamicObject = golfBall.GetComponent<DynamicObject>();
        if (golfBallDynamicObject)
        {
            
            Rigidbody rigidbody = golfBallDynamicObject.GetRigidbody();
            if (rigidbody)
            {
                if (collision.contactCount > 0)
                {
                    var contact = collision.GetContact(0);
                
                    // The impulse points from the contact point to the ball's centre, so its size
                    // is the contact distance times forceMultipler: a contact 0.05 units from the
                    // centre with a multiplier of 1 gives an impulse of 0.05.
                    var vectorToCenter = rigidbody.position - contact.point;
                    rigidbody.AddForce(vectorToCenter * forceMultipler,ForceMode.Impulse);
                }
                
                if (Time.time - lastStrikeTime > 0.5f) //Make sure we're not calling strike twice with the same and near impact
                {
                    lastStrikeTime = Time.time;
                    Strike(collision.relativeVelocity.magnitude);
                }
            }
        }
    }
    
    private void Strike(float impact)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;
        
        
        // The server plays its own sound through Strike_Internal below; observers receive the
        // impact speed as the RPC's float argument.
        networkObject.SendRPC(RPC_CLIENT_PLAY_STRIKE, RPCRecievers.Observers, impact);
        
        Strike_Internal(impact);
    }

    private void Strike_Internal(float impact)
    {
        if (!string.IsNullOrEmpty(strikeSound))
        {
            EventInstance fmodInstance = RuntimeManager.CreateInstance(strikeSound);
        
            fmodInstance.setParameterByName("ImpactVelocity", impact);
        
            // Attaching the instance to the club's transform makes the sound follow the club;
            // releasing it right after start lets FMOD free the instance once it finishes playing.
            RuntimeManager.AttachInstanceToGameObject(fmodInstance, transform);
        
            fmodInstance.start();
            fmodInstance.release();
        }
    }

    private void ClientPlayStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        float impact = reader.ReadSingle();
        
        Strike_Internal(impact);
    }
    
}
