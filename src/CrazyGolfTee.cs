/*
 * Seats a golf ball on the tee when the server sees it enter the trigger, and holds it still for a
 * second before giving it back to players. activeBall blocks any other ball while a placement
 * runs. The Placement coroutine disables grabbing, snaps and freezes the ball, tells all peers to
 * play the placement sound, then restores physics and grabbing and clears activeBall.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class CrazyGolfTee : HawkNetworkBehaviour
{
    [SerializeField]
    private Transform placementTransform;
    
    [SerializeField, EventRef]
    private string placementSound = "event:/Objects/Golf/Objects_Golf_BallOnTee";

    private byte RPC_CLIENT_ON_PLACEMENT;

    private GolfBall activeBall;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_ON_PLACEMENT = networkObject.RegisterRPC(ClientOnPlacement);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
    }

    private void OnTriggerEnter(Collider other)
    {
        if (activeBall)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;
        
        GolfBall golfBall = other.GetComponent<GolfBall>();

        if (!golfBall)
            return;

        activeBall = golfBall;
        
        StartCoroutine(Placement(other, golfBall));
    }
    
    private IEnumerator Placement(Collider other, GolfBall golfBall)
    {
        Rigidbody golfBallRigidbody = golfBall.GetComponent<Rigidbody>();
        
        GrabStat grabStat = golfBall.GetComponent<GrabStat>();

        if (golfBallRigidbody && placementTransform)
        {
            if (grabStat)
            {
                grabStat.SetIsGrabbable(false);
                grabStat.ForceUngrabAll();
            }

            Transform t = golfBallRigidbody.transform;
            // Lifts the ball by half the height of the collider that entered, so it sits on the
            // placement point; both the rigidbody and the transform are set so the move shows on
            // the transform at once as well as in physics.
            golfBallRigidbody.position = t.position = placementTransform.position + (Vector3.up * other.bounds.extents.y);
            golfBallRigidbody.velocity = Vector3.zero;
            golfBallRigidbody.angularVelocity = Vector3.zero;
            
            golfBallRigidbody.Sleep();
            golfBallRigidbody.isKinematic = true;
        }
        
        // Sent for every placement, including one where the rigidbody or placement point is
        // missing.
        networkObject.SendRPC(RPC_CLIENT_ON_PLACEMENT, RPCRecievers.All);

        yield return new WaitForSeconds(1f);

        if (golfBallRigidbody)
        {
            golfBallRigidbody.isKinematic = false;
        }

        if (grabStat)
        {
            grabStat.SetIsGrabbable(true);
        }

        // Keeps the tee blocked for another 0.1 seconds after the ball is freed, so any trigger in
        // that window is ignored.
        yield return new WaitForSeconds(0.1f);
        
        activeBall = null;
    }

    private void ClientOnPlacement(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(placementSound))
            RuntimeManager.PlayOneShot(placementSound, transform.position);
    }
}
