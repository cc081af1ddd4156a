/// <summary>
/// Server-driven door that rotates its Rigidbody between closedAngle and openAngle about
/// axisRotation, relative to a base rotation captured in Awake. Toggle, Set and SetOpen work only
/// on the server and only while no move is running. Each accepted call stores the new state and
/// starts a coroutine. The coroutine sends clients the open flag for a sound, then slerps the
/// rigidbody toward the target in fixed steps over moveTime seconds. Clients receive the sound RPC
/// but run no movement here.
/// </summary>
[UnityEngine.RequireComponent(typeof (UnityEngine.Rigidbody))]
public class ToggleDoor : HawkNetworking.HawkNetworkBehaviour, IWobblySetBool
{
  [UnityEngine.SerializeField]
  private UnityEngine.Vector3 axisRotation = UnityEngine.Vector3.right;
  [UnityEngine.SerializeField]
  private float openAngle = 90f;
  [UnityEngine.SerializeField]
  private float closedAngle;
  [UnityEngine.SerializeField]
  private float moveTime = 1f;
  [UnityEngine.SerializeField]
  private bool bIsOpen;
  [UnityEngine.SerializeField]
  [FMODUnity.EventRef]
  private string openSound;
  [UnityEngine.SerializeField]
  [FMODUnity.EventRef]
  private string closeSound;
  private byte RPC_CLIENT_PLAY_DOOR_SOUND;
  private UnityEngine.Coroutine movingCoroutine;
  private UnityEngine.Quaternion startRotation;

  protected override void Awake()
  {
    base.Awake();
    // If the door starts open, the open rotation is undone so startRotation is always the
    // zero-angle basis: a door placed at 90 degrees with openAngle 90 gets a basis at 0 degrees.
    if (this.bIsOpen)
      this.startRotation = this.transform.localRotation * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.AngleAxis(this.openAngle, this.axisRotation));
    else
      this.startRotation = this.transform.localRotation;
  }

  protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    this.RPC_CLIENT_PLAY_DOOR_SOUND = networkObject.RegisterRPC(new HawkNetworking.HawkNetworkObject.RPCCallback(this.ClientPlayDoorSound));
  }

  public void Toggle() => this.SetOpen(!this.bIsOpen);

  public void Set(bool bValue) => this.SetOpen(bValue);

  public void SetOpen(bool bIsOpen)
  {
    if (this.networkObject == null || !this.networkObject.IsServer())
      return;
    // StartCoroutine runs the coroutine up to its first yield before returning, so the field holds
    // the running coroutine for the whole move, and calls made during a move are dropped without
    // changing bIsOpen.
    if (this.movingCoroutine != null)
      return;
    this.bIsOpen = bIsOpen;
    this.movingCoroutine = this.StartCoroutine(this.MovingEnumerator());
  }

  private System.Collections.IEnumerator MovingEnumerator()
  {
    if (this.networkObject == null || !this.networkObject.IsServer())
      yield break;
    this.movingCoroutine = null;
    UnityEngine.WaitForFixedUpdate fixedUpdate = new UnityEngine.WaitForFixedUpdate();
    // The target is built in local space and then converted to world space by the parent's
    // rotation, because Rigidbody.rotation is a world-space value.
    UnityEngine.Quaternion targetRotation = this.startRotation * UnityEngine.Quaternion.AngleAxis(this.bIsOpen ? this.openAngle : this.closedAngle, this.axisRotation);
    if (this.transform.parent)
      targetRotation = this.transform.parent.rotation * targetRotation;
    UnityEngine.Rigidbody doorRigidbody = this.GetComponent<UnityEngine.Rigidbody>();
    float startTime = UnityEngine.Time.time;
    UnityEngine.Quaternion startRotation = doorRigidbody.rotation;
    // The open flag is the payload; ClientPlayDoorSound reads it to pick the open or close sound.
    this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_DOOR_SOUND, HawkNetworking.RPCRecievers.Clients, this.bIsOpen);
    if (doorRigidbody)
    {
      float t = 0.0f;
      // Loops until t passes 1. Slerp clamps t, so with moveTime 1 a step at 1.02 seconds lands
      // exactly on the target and then exits.
      while (t <= 1f)
      {
        yield return fixedUpdate;
        t = (UnityEngine.Time.time - startTime) / this.moveTime;
        doorRigidbody.MoveRotation(UnityEngine.Quaternion.Slerp(startRotation, targetRotation, t));
      }
    }
    this.movingCoroutine = null;
  }

  private void ClientPlayDoorSound(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
  {
    // Reads the flag written by the server in MovingEnumerator; an empty or null event path plays
    // nothing.
    if (reader.ReadBoolean())
    {
      if (this.openSound == null || this.openSound.Length <= 0)
        return;
      FMODUnity.RuntimeManager.PlayOneShot(this.openSound, this.transform.position);
    }
    else
    {
      if (this.closeSound == null || this.closeSound.Length <= 0)
        return;
      FMODUnity.RuntimeManager.PlayOneShot(this.closeSound, this.transform.position);
    }
  }
}
