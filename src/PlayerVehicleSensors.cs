/*
 * Casts rays from sensor transforms placed around a vehicle to report obstacles ahead, behind and
 * at its four corners. The front check can run as a batched job. CheckSensors_Start fills six
 * RaycastCommands and schedules them. CheckSensors_Finish must then be called to complete the job,
 * pick the nearest forward hit, cache the results in fields and free the native arrays. The other
 * public methods run immediate Physics queries on the calling thread and return their answers
 * directly, and gizmo drawing runs both paths, colouring each sensor line red on a hit and yellow
 * otherwise.
 */
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

/// <summary>
/// Class to check around a player vehicle for various objects in the world.
/// </summary>
[ExecuteAlways]
[ExecuteInEditMode]
[DisallowMultipleComponent]
public class PlayerVehicleSensors : MonoBehaviour {
    /// <summary>
    /// Reach, in world units, of the straight front and back rays and of the batched straight rays.
    /// </summary>
    const float SensorForwardLength = 20f;
    /// <summary>
    /// Reach of the angled corner rays, both in the batch and in the immediate corner checks.
    /// </summary>
    const float SensorCornerLength = 8f;
    /// <summary>
    /// Sideways component added to the forward or backward unit vector for corner rays; since
    /// forward and right are perpendicular unit vectors, the tilt is atan(0.3), about 16.7 degrees.
    /// </summary>
    const float SensorCorner = 0.3f;
    /// <summary>
    /// Fraction of SensorForwardLength by which the left-to-right line check is pushed ahead of the
    /// front sensors: 20 * 0.02 = 0.4 units.
    /// </summary>
    const float SensorProtect = 0.02f;

    /// <summary>
    /// Collision mask for vehicle sensors
    /// </summary>
    static int Layermask;

    /// <summary>
    /// Mask for the straight front and back rays and for all six batched commands; being static,
    /// one value serves every instance, while Layermask is used by the single corner checks.
    /// </summary>
    static int Layermask_Forward;

    [Header("Sensors")]
    [SerializeField]
    Transform forwardCenterSensor;

    [SerializeField]
    Transform forwardLeftSensor;

    [SerializeField]
    Transform forwardRightSensor;

    [SerializeField]
    Transform forwardLeftCornerSensor;

    [SerializeField]
    Transform forwardRightCornerSensor;

    [SerializeField]
    Transform backCenterSensor;

    [SerializeField]
    Transform backLeftSensor;

    [SerializeField]
    Transform backRightSensor;

    [SerializeField]
    Transform backLeftCornerSensor;

    [SerializeField]
    Transform backRightCornerSensor;

    /// <summary>
    /// True from a schedule in CheckSensors_Start until CheckSensors_Finish or OnDestroy completes
    /// the job; it blocks a second schedule and tells those methods the native arrays are allocated
    /// and must be disposed.
    /// </summary>
    bool bCheckingSensors = false;
    JobHandle sensorsJobHandle;
    /// <summary>
    /// Six slots each: 0 is the left-to-right ray across the front, 1 to 3 the straight centre,
    /// left and right rays, 4 and 5 the left and right corner rays.
    /// </summary>
    NativeArray<RaycastHit> results;
    NativeArray<RaycastCommand> commands;

    /// <summary>
    /// Cached results of the last completed batch, handed back again by CheckSensors_Finish when no
    /// batch is pending; before any batch they read as no hit, distance float.MaxValue, null
    /// collider and zero point.
    /// </summary>
    bool bHasSomethingFront;
    bool bHasSomethingFrontCornerLeft;
    bool bHasSomethingFrontCornerRight;
    float frontDistance = float.MaxValue;
    Collider frontHitObject;
    Vector3 frontHitPoint = Vector3.zero;

    private void Awake()
    {
        // A zero value means not yet computed, so later instances skip GetMask; if none of the
        // named layers exist GetMask returns 0 and the lookup simply repeats on the next Awake.
        if (Layermask == 0)
            Layermask = LayerMask.GetMask("Vehicle", "World", "Building", "Default");

        if (Layermask_Forward == 0)
            Layermask_Forward = LayerMask.GetMask("Vehicle", "World", "Building", "Default");
    }

    private void OnDestroy()
    {
        // A pending job still reads and writes the native arrays, so it is completed before they
        // are disposed; TempJob allocations left undisposed are reported by Unity as leaks.
        if (bCheckingSensors)
        {
            sensorsJobHandle.Complete();

            results.Dispose();
            commands.Dispose();
        }
    }

    public void CheckSensors_Start()
    {
        // Only one batch may be in flight, because the same arrays stay allocated until
        // CheckSensors_Finish disposes them.
        if (bCheckingSensors)
            return;

        // Without all three front sensors nothing is scheduled and the flag stays false, so
        // CheckSensors_Finish just returns the cached values.
        if (!forwardLeftSensor || !forwardRightSensor || !forwardCenterSensor)
            return;

        bCheckingSensors = true;
        // TempJob memory is meant to be short-lived, so CheckSensors_Finish should follow within a
        // few frames.
        results = new NativeArray<RaycastHit>(6, Allocator.TempJob);
        commands = new NativeArray<RaycastCommand>(6, Allocator.TempJob);

        try
        {
            Vector3 sensorFL = forwardLeftSensor.transform.position;
            Vector3 sensorFR = forwardRightSensor.transform.position;
            Vector3 sensorFC = forwardCenterSensor.transform.position;
            Vector3 forward = transform.forward;

            // The normalized difference gives the direction and its magnitude the exact length, so
            // index 0 spans precisely from the left sensor to the right sensor and only hits
            // something lying across the front edge.
            Vector3 direction = sensorFR - sensorFL;
            commands[0] = new RaycastCommand(sensorFL, direction.normalized, direction.magnitude, Layermask_Forward);
            commands[1] = new RaycastCommand(sensorFC, forward, SensorForwardLength, Layermask_Forward);
            commands[2] = new RaycastCommand(sensorFL, forward, SensorForwardLength, Layermask_Forward);
            commands[3] = new RaycastCommand(sensorFR, forward, SensorForwardLength, Layermask_Forward);

            // transform.right is a unit vector, so this adds 0.3 units sideways for every unit
            // forward.
            Vector3 cornerOffset = transform.right * SensorCorner;
            // Points forward, tilted left for the left corner ray at index 4.
            Vector3 cornerDirection = forward - cornerOffset;

            commands[4] = new RaycastCommand(sensorFL, cornerDirection, SensorCornerLength, Layermask_Forward);

            // Mirrors index 4, tilting toward transform.right from the right sensor.
            cornerDirection = forward + cornerOffset;
            commands[5] = new RaycastCommand(sensorFR, cornerDirection, SensorCornerLength, Layermask_Forward);

            // Schedule the batch of raycasts
            sensorsJobHandle = RaycastCommand.ScheduleBatch(commands, results, 1, default(JobHandle));
        }
        catch (System.Exception ex)
        {
            // Passing the GameObject as context lets the log entry select the vehicle in the
            // editor.
            Debug.LogError(ex.ToString(), gameObject);
        }
    }

    public void CheckSensors_Finish(out bool bHasSomethingFront,
            out bool bHasSomethingFrontCornerLeft, out bool bHasSomethingFrontCornerRight,
            out float frontDistance, out Collider frontHitObject, out Vector3 frontHitPoint)
    {
        if (bCheckingSensors)
        {
            // Blocks until every raycast in the batch has finished, so results are valid to read.
            sensorsJobHandle.Complete();

            bCheckingSensors = false;

            // Fields are reset first so a batch with no front hits clears values left from the
            // previous batch.
            this.frontDistance = float.MaxValue;
            this.frontHitObject = null;
            this.frontHitPoint = Vector3.zero;

            // Index 0 seeds the nearest hit and indices 1 to 3 replace it only when strictly
            // closer, comparing the cross-ray distance and the forward distances as plain numbers.
            // Example: the cross ray hits at 1.2 and the centre ray at 3.0, so the cross-ray
            // collider stays with distance 1.2. A miss leaves the collider null, which Unity's
            // bool conversion treats as false.
            if (results[0].collider)
            {
                this.frontDistance = results[0].distance;
                this.frontHitObject = results[0].collider;
                this.frontHitPoint = results[0].point;
            }

            for (int idx = 1; idx < 4; ++idx)
            {
                if (results[idx].collider)
                {
                    if (results[idx].distance < this.frontDistance)
                    {
                        this.frontDistance = results[idx].distance;
                        this.frontHitObject = results[idx].collider;
                        this.frontHitPoint = results[idx].point;
                    }
                }
            }

            // Unity objects convert to bool, so this is true exactly when some front hit was
            // recorded.
            this.bHasSomethingFront = this.frontHitObject;

            // Corner results only report presence; their distances and points are not kept.
            this.bHasSomethingFrontCornerLeft = results[4].collider;

            this.bHasSomethingFrontCornerRight = results[5].collider;

            // Disposing here means every Start must be matched by one Finish before another Start
            // can schedule.
            results.Dispose();
            commands.Dispose();
        }

        // Outputs are copied from the fields, so a call with nothing pending repeats the last
        // completed answer.
        bHasSomethingFront = this.bHasSomethingFront;
        bHasSomethingFrontCornerLeft = this.bHasSomethingFrontCornerLeft;
        bHasSomethingFrontCornerRight = this.bHasSomethingFrontCornerRight;
        frontDistance = this.frontDistance;
        frontHitObject = this.frontHitObject;
        frontHitPoint = this.frontHitPoint;
    }

    /// <summary>
    /// Check for anything directly in front of the player vehicle OR the corners.
    /// </summary>
    public bool HasSomethingInFront(out float distance, out Collider hitObject, out Vector3 hitPoint)
    {
        bool bHasSomething = false;

        distance = float.MaxValue;
        hitObject = null;
        hitPoint = Vector3.zero;

        if (forwardCenterSensor && forwardLeftSensor && forwardRightSensor)
        {
            Vector3 forward = transform.forward;

            RaycastHit raycastHit;
            bool bRaycastHit = false;

            // The line check is pushed 0.4 units ahead of both front sensors.
            Vector3 start = forwardLeftSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Vector3 end = forwardRightSensor.transform.position + forward * SensorForwardLength * SensorProtect;

            bHasSomething |= bRaycastHit = Physics.Linecast(start, end, out raycastHit, Layermask_Forward, QueryTriggerInteraction.Ignore);
            // A line hit records distance 0, so none of the rays below can pass the strict
            // less-than test and the line's collider stays the nearest.
            if (bRaycastHit)
            {
                distance = 0;
                hitObject = raycastHit.collider;
                hitPoint = raycastHit.point;
            }

            // bRaycastHit holds this query's own result while bHasSomething accumulates over all
            // four; a ray replaces the kept hit only when strictly nearer, so ties keep the
            // earlier check in the order centre, left, right.
            bHasSomething |= bRaycastHit = Physics.Raycast(forwardCenterSensor.transform.position, forward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);
            if (bRaycastHit)
            {
                if(raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                    hitObject = raycastHit.collider;
                    hitPoint = raycastHit.point;
                }
            }

            bHasSomething |= bRaycastHit = Physics.Raycast(forwardLeftSensor.transform.position, forward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);
            if (bRaycastHit)
            {
                if (raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                    hitObject = raycastHit.collider;
                    hitPoint = raycastHit.point;
                }
            }

            bHasSomething |= bRaycastHit = Physics.Raycast(forwardRightSensor.transform.position, forward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore);
            if (bRaycastHit)
            { 
                if (raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                    hitObject = raycastHit.collider;
                    hitPoint = raycastHit.point;
                }
            }
        }

        return bHasSomething;
    }

    /// <summary>
    /// Casts straight back from the three rear sensors and returns the smallest hit distance;
    /// distance stays float.MaxValue when nothing is hit or any rear sensor is unassigned.
    /// </summary>
    public bool HasSomethingBehind(out float distance)
    {
        bool bHasSomething = false;

        distance = float.MaxValue;

        if (backCenterSensor && backLeftSensor && backRightSensor)
        {
            Vector3 backward = -transform.forward;

            RaycastHit raycastHit;
            bool bRaycastHit = false;

            // Hits on colliders under this vehicle's own transform count as misses, so the body is
            // never reported as behind itself; the && short-circuits, so the collider is read only
            // after a real hit.
            bHasSomething |= bRaycastHit = Physics.Raycast(backCenterSensor.transform.position, backward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform);
            if (bRaycastHit)
            {
                if (raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                }
            }

            bHasSomething |= bRaycastHit = Physics.Raycast(backLeftSensor.transform.position, backward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform);
            if (bRaycastHit)
            {
                if (raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                }
            }

            bHasSomething |= bRaycastHit = Physics.Raycast(backRightSensor.transform.position, backward, out raycastHit, SensorForwardLength, Layermask_Forward, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform);
            if (bRaycastHit)
            {
                if (raycastHit.distance < distance)
                {
                    distance = raycastHit.distance;
                }
            }
        }

        return bHasSomething;
    }

    /// <summary>
    /// One angled ray from the rear left corner sensor using Layermask; on a miss or with no
    /// sensor, distance is 0 rather than float.MaxValue, so callers must check the return value
    /// first.
    /// </summary>
    public bool HasSomethingBehindLeftCorner(out float distance)
    {
        if (backLeftCornerSensor)
        {
            Vector3 cornerOffset = transform.right * SensorCorner;
            // Straight back plus 0.3 along transform.right, about 16.7 degrees off the rear axis.
            Vector3 backward = -transform.forward + cornerOffset;

            RaycastHit raycastHit;
            if (Physics.Raycast(backLeftCornerSensor.transform.position, backward, out raycastHit, SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform))
            {
                distance = raycastHit.distance;
                return true;
            }
        }

        distance = 0;
        return false;
    }

    public bool HasSomethingBehindRightCorner(out float distance)
    {
        if (backRightCornerSensor)
        {
            Vector3 cornerOffset = transform.right * SensorCorner;
            // Straight back minus the 0.3 sideways component, mirroring the other rear corner.
            Vector3 backward = -transform.forward - cornerOffset;

            RaycastHit raycastHit;

            if (Physics.Raycast(backRightCornerSensor.transform.position, backward, out raycastHit, SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform))
            {
                distance = raycastHit.distance;
                return true;
            }
        }

        distance = 0;
        return false;
    }

    /// <summary>
    /// Immediate corner check cast from the dedicated corner sensor with Layermask, ignoring the
    /// vehicle's own colliders; batch index 4 instead starts at the front left sensor.
    /// </summary>
    public bool HasSomethingInFrontLeftCorner(out float distance)
    {
        if (forwardLeftCornerSensor)
        {
            Vector3 cornerOffset = transform.right * SensorCorner;
            Vector3 forward = transform.forward - cornerOffset;

            RaycastHit raycastHit;

            if (Physics.Raycast(forwardLeftCornerSensor.transform.position, forward, out raycastHit, SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform))
            {
                distance = raycastHit.distance;
                return true;
            }
        }

        distance = 0;
        return false;
    }

    /// <summary>
    /// Same as the front left corner check but tilted toward transform.right.
    /// </summary>
    public bool HasSomethingInFrontRightCorner(out float distance)
    {
        if (forwardRightCornerSensor)
        {
            Vector3 cornerOffset = transform.right * SensorCorner;
            Vector3 forward = transform.forward + cornerOffset;

            RaycastHit raycastHit;

            if (Physics.Raycast(forwardRightCornerSensor.transform.position, forward, out raycastHit, SensorCornerLength, Layermask, QueryTriggerInteraction.Ignore) && !raycastHit.collider.transform.IsChildOf(transform))
            {
                distance = raycastHit.distance;
                return true;
            }
        }

        distance = 0;
        return false;
    }

    #region Editor stuff
    /// <summary>
    /// ExecuteAlways lets this run in edit mode as well; each repaint schedules a batch that
    /// GizmoForward completes straight away, so the colours reflect current hits.
    /// </summary>
    private void OnDrawGizmos()
    {
        CheckSensors_Start();

        GizmoForward();
        GizmoBackward();
    }

    private void GizmoForward()
    {
        Vector3 forward = transform.forward;

        // Completes the batch just scheduled in OnDrawGizmos; if scheduling was skipped, the
        // previous cached result drives the colours.
        CheckSensors_Finish(out bool bGizmoHasSomething, out bool bGizmoHasSomethingFrontCornerLeft, out bool bGizmoHasSomethingFrontCornerRight, out float distance, out Collider hitObject, out Vector3 hitPoint);

        Gizmos.color = bGizmoHasSomething ? Color.red : Color.yellow;
        if (forwardCenterSensor)
            Gizmos.DrawLine(forwardCenterSensor.transform.position, forwardCenterSensor.transform.position + forward * SensorForwardLength);

        if (forwardLeftSensor)
            Gizmos.DrawLine(forwardLeftSensor.transform.position, forwardLeftSensor.transform.position + forward * SensorForwardLength);
        if (forwardRightSensor)
            Gizmos.DrawLine(forwardRightSensor.transform.position, forwardRightSensor.transform.position + forward * SensorForwardLength);

        // Drawn at the same 0.4-unit forward offset as the line check in HasSomethingInFront.
        if(forwardLeftSensor && forwardRightSensor)
        {
            Vector3 start = forwardLeftSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Vector3 end = forwardRightSensor.transform.position + forward * SensorForwardLength * SensorProtect;
            Gizmos.DrawLine(start, end);
        }

        // Corner lines use the same unnormalized tilted direction as the corner rays, scaled by
        // SensorCornerLength.
        Vector3 cornerOffset = transform.right * SensorCorner;

        if (forwardLeftCornerSensor)
        {
            Gizmos.color = bGizmoHasSomethingFrontCornerLeft ? Color.red : Color.yellow;
            Gizmos.DrawLine(forwardLeftCornerSensor.transform.position, forwardLeftCornerSensor.transform.position + (forward - cornerOffset) * SensorCornerLength);
        }

        if (forwardRightCornerSensor)
        {
            Gizmos.color = bGizmoHasSomethingFrontCornerRight ? Color.red : Color.yellow;
            Gizmos.DrawLine(forwardRightCornerSensor.transform.position, forwardRightCornerSensor.transform.position + (forward + cornerOffset) * SensorCornerLength);
        }
    }

    private void GizmoBackward()
    {
        Vector3 backward = -transform.forward;

        // The three straight rear lines share one colour from the combined rear check; each corner
        // line then sets its own.
        Gizmos.color = HasSomethingBehind(out float distance) ? Color.red : Color.yellow;

        if(backCenterSensor)
            Gizmos.DrawLine(backCenterSensor.transform.position, backCenterSensor.transform.position + backward * SensorForwardLength);

        if(backLeftSensor)
            Gizmos.DrawLine(backLeftSensor.transform.position, backLeftSensor.transform.position + backward * SensorForwardLength);
        
        if(backRightSensor)
            Gizmos.DrawLine(backRightSensor.transform.position, backRightSensor.transform.position + backward * SensorForwardLength);

        Vector3 cornerOffset = transform.right * SensorCorner;

        if (backLeftCornerSensor)
        {
            Gizmos.color = HasSomethingBehindLeftCorner(out distance) ? Color.red : Color.yellow;
            Gizmos.DrawLine(backLeftCornerSensor.transform.position, backLeftCornerSensor.transform.position + (backward + cornerOffset) * SensorCornerLength);
        }

        if (backRightCornerSensor)
        {
            Gizmos.color = HasSomethingBehindRightCorner(out distance) ? Color.red : Color.yellow;
            Gizmos.DrawLine(backRightCornerSensor.transform.position, backRightCornerSensor.transform.position + (backward - cornerOffset) * SensorCornerLength);
        }
    }

    #endregion 
}
