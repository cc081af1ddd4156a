/*
 * Stores balance settings for a ragdoll: an on/off flag, a force level from RagdollBalanceForce
 * and a numeric current force. It also finds the RagdollHandJoints among its children to report
 * whether any hand is grabbing a non-player movable. No per-step code runs here.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollBalance : MonoBehaviour
{
    private const float Smoothing = 5.0f;

    [SerializeField] private Rigidbody chestRigidbody;
    [SerializeField] private Rigidbody hipRigidbody;
    [SerializeField] private RagdollBalanceForce defaultBalanceForce = RagdollBalanceForce.Force30;
    private bool bBalanceEnabled = true;
    private RagdollHandJoint[] handJoints;
    private RagdollBalanceForce balanceForce;
    private float currentBalanceForce;

    private void Awake()
    {
        ResetBalanceForce();

        // Casting the enum gives its underlying integer as the starting force.
        currentBalanceForce = (int)balanceForce;
        handJoints = GetComponentsInChildren<RagdollHandJoint>();
    }

    private void FixedUpdate()
    {
    }

    public void SetBalanceEnabled(bool bBalanceEnabled)
    {
        this.bBalanceEnabled = bBalanceEnabled;
        // Turning balance on or off both reset the current force to 0.
        currentBalanceForce = 0.0f;
    }

    public void SetBalanceForce(RagdollBalanceForce balanceForce)
    {
        this.balanceForce = balanceForce;
    }

    public void ResetBalanceForce()
    {
        this.balanceForce = defaultBalanceForce;
    }

    public bool IsIsGrabbingNonPlayerMoveable()
    {
        bool bResult = false;

        // Stops at the first hand that is grabbing; returns false when there are no hand joints.
        foreach(RagdollHandJoint handJoint in handJoints)
        {
            bResult = handJoint.IsGrabbingNonPlayerMoveable();

            if (bResult)
                break;
        }

        return bResult;
    }
}
