using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A fixed camera shot: once focused, the camera moves from where it was to this transform over
/// the duration, eased by the curve, and stays there.
/// </summary>
public class CameraFocusTransition : CameraFocus
{
    [SerializeField]
    private float duration = 1.0f;

    [SerializeField]
    private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);

    /// <summary>
    /// Set by SetToCamera for the focus it hands out; read when the gameplay camera takes it.
    /// </summary>
    private bool bSnap;

    private bool bSnapped;
    private float startTime;
    private Vector3 startPosition;
    private Quaternion startRotation = Quaternion.identity;

    /// <summary>
    /// Puts this shot on every controller's camera at once, so a caller that does not wait still
    /// switches the camera. bSnap cuts straight to it instead of moving there. With bImmediate the
    /// returned coroutine waits until the camera has arrived; without it, it ends at once and the
    /// caller times the rest with GetDuration.
    /// </summary>
    public IEnumerator SetToCamera(IEnumerable<PlayerController> controllers, bool bSnap = false, bool bImmediate = true)
    {
        this.bSnap = bSnap;
        foreach (PlayerController playerController in controllers)
        {
            if (playerController)
            {
                playerController.SetOwnerCameraFocus(this);
            }
        }
        this.bSnap = false;

        return WaitForTransition(bImmediate && !bSnap ? duration : 0.0f);
    }

    private IEnumerator WaitForTransition(float seconds)
    {
        if (seconds > 0.0f)
        {
            yield return new WaitForSeconds(seconds);
        }
    }

    public float GetDuration()
    {
        return duration;
    }

    public override void OnFocus(GameplayCamera gameplayCamera)
    {
        base.OnFocus(gameplayCamera);

        bSnapped = bSnap;
        startTime = Time.time;
        startPosition = gameplayCamera.transform.position;
        startRotation = gameplayCamera.transform.rotation;
    }

    public override void UpdateCamera(GameplayCamera camera)
    {
        float t = transitionCurve.Evaluate(GetTransitionProgress());

        camera.transform.SetPositionAndRotation(
            Vector3.Lerp(startPosition, transform.position, t),
            Quaternion.Slerp(startRotation, GetTargetRotation(), t));
    }

    /// <summary>
    /// 0 when focused, 1 once the camera has arrived.
    /// </summary>
    protected float GetTransitionProgress()
    {
        if (bSnapped || duration <= 0.0f)
        {
            return 1.0f;
        }

        return Mathf.Clamp01((Time.time - startTime) / duration);
    }

    protected virtual Quaternion GetTargetRotation()
    {
        return transform.rotation;
    }
}
