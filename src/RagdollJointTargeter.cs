/*
 * Drives a ConfigurableJoint's target rotation each frame from another transform's local Euler
 * angles; each joint axis can read any source axis and flip its sign. StopTargeting zeroes the
 * slerp drive so the joint stops pulling, and ResumeTargeting restores the drive captured in
 * Awake.
 */
using UnityEngine;

public class RagdollJointTargeter : MonoBehaviour {
  private enum TargetAxis {
    X,
    Y,
    Z
  }

  [SerializeField]
  private Transform target;

  /// <summary>
  /// Defaults to X, the first enum value.
  /// </summary>
  [SerializeField]
  private TargetAxis xAxis;

  [SerializeField]
  private TargetAxis yAxis = TargetAxis.Y;

  [SerializeField]
  private TargetAxis zAxis = TargetAxis.Z;

  [SerializeField]
  private bool bXInverted;

  [SerializeField]
  private bool bYInverted;

  [SerializeField]
  private bool bZInverted;

  private new Rigidbody rigidbody;

  private JointDrive previousSlerpDrive;
  private ConfigurableJoint joint;

  private void Awake() {
    joint = GetComponent<ConfigurableJoint>();
    rigidbody = GetComponent<Rigidbody>();
    previousSlerpDrive = joint.slerpDrive;
  }

  public void StopTargeting() {
    joint.slerpDrive = new JointDrive();
  }

  public void ResumeTargeting() {
    joint.slerpDrive = previousSlerpDrive;
  }

  private void Update() {
    if (joint) {
      Vector3 targetEulerAngles = this.target.localRotation.eulerAngles;
      // For example, with xAxis set to Y, bXInverted set and a source y of 30, the x angle becomes
      // -30.
      targetEulerAngles.x = GetTargetAxis(xAxis) * (bXInverted ? -1 : 1);
      targetEulerAngles.y = GetTargetAxis(yAxis) * (bYInverted ? -1 : 1); ;
      targetEulerAngles.z = GetTargetAxis(zAxis) * (bZInverted ? -1 : 1);
      joint.targetRotation = Quaternion.Euler(targetEulerAngles);
    }
  }

  /// <summary>
  /// Returns 0 when no target is assigned.
  /// </summary>
  private float GetTargetAxis(TargetAxis targetAxis) {
    if (target) {
      switch (targetAxis) {
        case TargetAxis.X: {
          return target.localEulerAngles.x;
        }
        case TargetAxis.Y: {
          return target.localEulerAngles.y;
        }
        case TargetAxis.Z: {
          return target.localEulerAngles.z;
        }
      }
    }

    return 0;
  }
}
