/*
 * Steers a golf ball along a preset route after it enters a trigger moving roughly forward at a
 * moderate speed. NetworkStart hooks the trigger's enter event, which filters the ball by grab
 * state, direction and speed, records its rigidbody in activeBodies and starts a coroutine. That
 * coroutine pushes the body toward each child of pointParent in child order, one physics step at a
 * time, and removes the body from activeBodies when the route ends, times out or the body is
 * destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;


/// <summary>
/// 
/// auto adjust a golf balls force in the last seconds
/// 
/// </summary>
public class CrazyGolfForceAdjustment : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Largest angle in degrees allowed between the ball's velocity and the trigger's forward axis;
    /// with 90, a ball moving sideways passes and one moving straight back (180) is ignored.
    /// </summary>
    [SerializeField]
    private float allowedAngle = 90f;
    [SerializeField] 
    private float minVelocity = 10f;
    [SerializeField] 
    private float maxVelocity = 50f;
    /// <summary>
    /// Size of the force applied toward the current route point on every physics step, with the
    /// default force mode, so it accelerates the body rather than setting its speed.
    /// </summary>
    [SerializeField] 
    private float adjustedVelocity = 60f;
    
    [SerializeField] 
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private Transform pointParent;

    
    /// <summary>
    /// Bodies currently being steered; a ball already in this list is not started on the route
    /// again.
    /// </summary>
    private readonly List<Rigidbody> activeBodies = new();
    
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if (colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }
    
    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider other)
    {
        GolfBall golfBall = other.GetComponentElseParent<GolfBall>();
        
        if (!golfBall)
            return;

        if (golfBall.GetComponent<GrabStat>().IsPlayersGrabbing())
            return;
        
        Rigidbody rigidbody = golfBall.GetComponent<Rigidbody>();
        
        if (!rigidbody)
            return;
        
        Vector3 velocity = rigidbody.velocity;

        float angle = Vector3.Angle(velocity.normalized, colliderTrigger.transform.forward);

        if (angle > allowedAngle || angle < 0)
        {
            return;
        }

        float magnitude = velocity.magnitude;
        
        // Both bounds are inclusive: with the defaults, a speed of 10 or 50 passes and 50.1 is
        // ignored.
        if (magnitude < minVelocity || magnitude > maxVelocity)
            return;

        if (activeBodies.Contains(rigidbody))
            return;
        
        activeBodies.Add(rigidbody);
        
        StartCoroutine(UpdateObject(rigidbody));
    }

    private IEnumerator UpdateObject(Rigidbody rigidbody)
    {
        if (!pointParent)
            yield break;
        
        int i = 0;
        int pointParentSize = pointParent.childCount;

        float velocityMag = adjustedVelocity;

        WaitForFixedUpdate fixedUpdate = new();
        
        // Each outer pass targets one route point; leaving the inner loop without a timeout moves
        // i on to the next child.
        while (rigidbody && i < pointParentSize)
        {
            Vector3 targetPosition = pointParent.GetChild(i).position;
            
            float pointStartTime = Time.time;
            
            float distanceFromTarget;

            bool bTimedOut = false;
                
            while (true)
            {
                yield return fixedUpdate;

                if (!rigidbody)
                    break;
                
                distanceFromTarget = Vector3.Distance(targetPosition, rigidbody.position);

                // A point counts as reached within 2 units; each point also gets 2 seconds, after
                // which the whole route is abandoned rather than moving on.
                if (distanceFromTarget <= 2f)
                    break;
                
                float elapsedTime = Time.time - pointStartTime;
                    
                if (elapsedTime >= 2f)
                {
                    bTimedOut = true;
                    break;
                }
                    
                // The direction is recomputed each step from the current position, so the push
                // keeps turning toward the point as the ball drifts.
                Vector3 force = (targetPosition - rigidbody.position).normalized * velocityMag;
                
                rigidbody.AddForce(force);
            }

            if (bTimedOut)
                break;
            
            i++;
        }

        activeBodies.Remove(rigidbody);
    }
    
    private void OnDrawGizmos()
    {
        if (!colliderTrigger)
            return;

        Vector3 position = colliderTrigger.transform.position;

        // Draws two unit-length lines from the trigger, each turned by half of allowedAngle about
        // the trigger's up axis, then a cyan line through the route points in child order.
        float halfAngle = allowedAngle / 2;

        Vector3 p1 = position + Quaternion.AngleAxis(halfAngle, colliderTrigger.transform.up) * colliderTrigger.transform.forward;
        Vector3 p2 = position + Quaternion.AngleAxis(-halfAngle, colliderTrigger.transform.up) * colliderTrigger.transform.forward;
        
        Gizmos.color = Color.blue;
        Gizmos.DrawLine(position, p1);
        Gizmos.DrawLine(position, p2);

        if (pointParent && pointParent.childCount > 0)
        {
            Gizmos.color = Color.cyan;

            Vector3 lastPosition = pointParent.GetChild(0).position;
            
            foreach (Transform child in pointParent)
            {
                Gizmos.DrawLine(lastPosition, child.position);
                lastPosition = child.position;
            }
        }
    }
}
