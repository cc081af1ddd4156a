using UnityEngine;

/// <summary>
/// A camera shot from this transform that turns to look at a target, which may move.
/// </summary>
public class CameraFocusLookAt : CameraFocusTransition
{
    [SerializeField]
    private Transform lookAtTarget;

    /// <summary>
    /// True once the camera has moved in and turned onto the target.
    /// </summary>
    public bool HasFinishedSmoothing()
    {
        return GetTransitionProgress() >= 1.0f;
    }

    protected override Quaternion GetTargetRotation()
    {
        if (lookAtTarget)
        {
            Vector3 direction = lookAtTarget.position - transform.position;
            if (direction.sqrMagnitude > 0.0f)
            {
                return Quaternion.LookRotation(direction);
            }
        }

        return base.GetTargetRotation();
    }
}
