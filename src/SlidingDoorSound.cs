/// <summary>
/// Plays an FMOD event attached to this transform while the object moves, feeding its per-step
/// squared displacement into the "Speed" parameter. Each FixedUpdate compares the current position
/// with the previous one. When motion drops below the threshold, the instance is either cued or
/// stopped with fade-out, then released and cleared so the next movement creates a new one.
/// OnDestroy stops any live instance immediately.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class SlidingDoorSound : UnityEngine.MonoBehaviour
{
  [UnityEngine.SerializeField]
  [FMODUnity.EventRef]
  private string slidingDoorSound = "event:/Objects/Farm/Objects_BarnDoor";
  [UnityEngine.SerializeField]
  private bool bTriggerCue = true;
  private UnityEngine.Vector3 previousPosition;
  private FMOD.Studio.EventInstance slidingDoorEvent;

  private void Awake() => this.previousPosition = this.transform.position;

  private void OnDestroy()
  {
    if (!this.slidingDoorEvent.isValid())
      return;
    this.slidingDoorEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
    this.slidingDoorEvent.release();
  }

  private void FixedUpdate()
  {
    UnityEngine.Vector3 position = this.transform.position;
    float sqrMagnitude = (position - this.previousPosition).sqrMagnitude;
    // The threshold is 0.015 squared, so the object must move at least about 0.015 units in one
    // fixed step to count as moving.
    if (sqrMagnitude >= 0.00022500001f)
    {
      if (!this.slidingDoorEvent.isValid())
      {
        this.slidingDoorEvent = FMODUnity.RuntimeManager.CreateInstance(this.slidingDoorSound);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(this.slidingDoorEvent, this.transform);
        this.slidingDoorEvent.start();
      }
      // The squared distance is passed, not the distance: a 0.02-unit step sets Speed to 0.0004.
      this.slidingDoorEvent.setParameterByName("Speed", sqrMagnitude);
    }
    else if (this.slidingDoorEvent.isValid())
    {
      if (this.bTriggerCue)
      {
        // Triggers the event's cue so it can finish on its own, instead of stopping it.
        this.slidingDoorEvent.triggerCue();
      }
      else
      {
        this.slidingDoorEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
      }
      this.slidingDoorEvent.release();
      // Clearing the handle makes isValid false, so the next movement starts a fresh instance
      // rather than reusing the released one.
      this.slidingDoorEvent.clearHandle();
    }
    this.previousPosition = position;
  }
}
