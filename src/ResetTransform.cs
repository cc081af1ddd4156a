/*
 * Remembers the world pose taken at Start and can snap the transform back to it. UpdateCheckDirty
 * samples at most once per interval and latches bIsDirty once the object has moved 1.5 units or
 * turned 1.5 degrees from that pose. ResetTransformToOrignal restores the pose and clears the
 * latch.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ResetTransform : MonoBehaviour
{
    private Vector3 orignalPosition;
    private Quaternion orignalRotation;

    /// <summary>
    /// Used both as a distance in world units and as an angle in degrees.
    /// </summary>
    private const float DIRTY_TOLERANCE = 1.5f;

    private const float CHECK_DIRTY_INTERVAL = 1f;

    private float dirtyTime = 0;
    private bool bIsDirty = false;

    private void Start()
    {
        orignalPosition = transform.position;
        orignalRotation = transform.rotation;
    }

    private void Update()
    {
    }

    private void UpdateCheckDirty()
    {
        if (bIsDirty)
        {
            return;
        }

        // dirtyTime holds the last sample time, so checks run once per CHECK_DIRTY_INTERVAL; a
        // reset also restarts this one-second wait.
        if ((Time.time - dirtyTime) >= CHECK_DIRTY_INTERVAL)
        {
            dirtyTime = Time.time;

            if (!bIsDirty && Vector3.Distance(transform.position, orignalPosition) >= DIRTY_TOLERANCE)
            {
                bIsDirty = true;
            }

            if (!bIsDirty && Quaternion.Angle(transform.rotation, orignalRotation) >= DIRTY_TOLERANCE)
            {
                bIsDirty = true;
            }
        }
    }

    public void ResetTransformToOrignal()
    {
        transform.SetPositionAndRotation(orignalPosition, orignalRotation);
        bIsDirty = false;
        dirtyTime = Time.time;
    }

    public void SetTransformOrignal(Vector3 position, Quaternion rotation)
    {
        orignalPosition = position;
        orignalRotation = rotation;
    }

    public Vector3 GetOrignalPosition()
    {
        return orignalPosition;
    }

    public Quaternion GetOrignalRotation()
    {
        return orignalRotation;
    }
}
