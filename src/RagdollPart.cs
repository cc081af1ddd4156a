/*
 * Per-bone ragdoll component that configures its rigidbody, forwards collisions to movement code
 * and counts the hands holding it. The first-grab and last-release hooks and events fire once per
 * grab session. Unless bParent is set, the part snaps back to its start local position after
 * drifting 0.3 units or more.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class RagdollPart : MonoBehaviour, IGrabInteract, IExplode {
  
  /// <summary>
  /// Squared so it compares directly with sqrMagnitude; 0.3 units becomes 0.09.
  /// </summary>
  private const float MaxResetDistanceSqr = 0.3f * 0.3f;

  [NonSerialized]
  public Action<RagdollPart, RagdollHandJoint> onGrabbed;

  [NonSerialized]
  public Action<RagdollPart, RagdollHandJoint> onReleased;

  [NonSerialized]
  public Action<RagdollPart, PlayerCharacter> onFirstGrabbed;

  [NonSerialized]
  public Action<RagdollPart, PlayerCharacter> onLastReleased;

  [SerializeField]
  private int solver = 255;

  [SerializeField]
  private bool bParent;

  protected PlayerCharacter playerCharacter;
  protected PlayerCharacterMovement playerCharacterMovement;
  protected RagdollAnimTarget animTarget;

  protected new Rigidbody rigidbody;

  private float defaultMass;

  private Vector3 startPosition;

  private List<RagdollHandJoint> handJointGrabbing = new();

  private bool bGrabable = true;

  private void Awake() {
    rigidbody = GetComponent<Rigidbody>();

    playerCharacter = GetComponentInParent<PlayerCharacter>();
    playerCharacterMovement = GetComponentInParent<PlayerCharacterMovement>();

    animTarget = GetComponent<RagdollAnimTarget>();

    startPosition = transform.localPosition;

    if (rigidbody) {
      rigidbody.solverIterations = solver;
      defaultMass = rigidbody.mass;
      rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }
  }

  private void OnCollisionEnter(Collision collision) {
    if (playerCharacterMovement) {
      playerCharacterMovement.OnRagdollCollisionEnter(this, collision);
    }
  }

  private void Update() {
    // Purges destroyed hands; if that empties the list, the release fires with a null character.
    int removed = handJointGrabbing.RemoveAll(x => !x);
    if (handJointGrabbing.Count == 0 && removed > 0) {
      OnLastRelease();
      onLastReleased?.Invoke(this, null);
    }
  }

  private void LateUpdate() {
    if (!bParent) {
      if ((transform.localPosition - startPosition).sqrMagnitude >= MaxResetDistanceSqr) {
        ResetPose();
      }
    }
  }

  public void Explode(ExplodeData data) {
    data.ApplyForce(rigidbody);
  }

  protected virtual void OnFirstGrab() { }

  protected virtual void OnLastRelease() { }

  /// <summary>
  /// The first-grab hook fires before the hand is added, while the count is still zero.
  /// </summary>
  public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint) {
    onGrabbed?.Invoke(this, handJoint);

    if (handJointGrabbing.Count == 0) {
      OnFirstGrab();
      onFirstGrabbed?.Invoke(this, character);
    }

    handJointGrabbing.Add(handJoint);
  }

  public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint) {
    onReleased?.Invoke(this, handJoint);
    handJointGrabbing.Remove(handJoint);

    if (handJointGrabbing.Count == 0) {
      OnLastRelease();
      onLastReleased?.Invoke(this, character);
    }
  }

  /// <summary>
  /// Moves the rigidbody along with the transform so physics continues from the reset position.
  /// </summary>
  public void ResetPose() {
    if (!bParent) {
      transform.localPosition = startPosition;
      rigidbody.position = transform.position;
    }
  }

  public virtual bool IsGrabable() {
    return bGrabable;
  }

  public void SetGrabable(bool bGrabable) {
    this.bGrabable = bGrabable;
  }

  public void DefaultMass() {
    if (rigidbody) {
      rigidbody.mass = defaultMass;
    }
  }

  public void SetMass(float mass) {
    if (rigidbody) {
      rigidbody.mass = mass;
    }
  }

  public PlayerCharacter GetPlayerCharacter() {
    return playerCharacter;
  }

  public Rigidbody GetRigidbody() {
    return rigidbody;
  }
}
