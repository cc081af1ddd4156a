/*
 * Plays impact sounds while a grabbed object is being moved. A coroutine runs while at least one
 * hand holds the object. After each physics step it plays the DynamicObject's general impact
 * one-shot, at most every 0.5 s, whenever the rigidbody's speed is at least 1. Grab and release
 * keep a list of holding hands; the first grab starts the coroutine and the last release stops it.
 * Setup runs once on the first grab and caches components.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class PlayImpactOnMove : MonoBehaviour, IGrabInteract
{
    [SerializeField]
    private bool bIgnoreImpactOnChildren = true;

    private const float Interval = 0.5f;
    private const float ImpactVelocity = 1.0f;

    /// <summary>
    /// Each grab adds an entry and each release removes one, so the count equals the number of
    /// holding hands.
    /// </summary>
    private List<RagdollHandJoint> grabbingHands = new List<RagdollHandJoint>();

    private new Rigidbody rigidbody;
    private float time;
    private DynamicObject dynamicObject;
    private bool bSetup;
    private Coroutine fixedUpdateCoroutine;

    private void Setup()
    {
        // Only the first grab does the work; later grabs return here.
        if (bSetup)
        {
            return;
        }
        bSetup = true;

        dynamicObject = GetComponent<DynamicObject>();
        rigidbody = GetComponent<Rigidbody>();

        if (bIgnoreImpactOnChildren)
        {
            // Every pair of colliders on this object and its children stops colliding with each
            // other, so the object's own parts cannot trigger impacts.
            Collider[] childColliders = GetComponentsInChildren<Collider>();
            for (int i = 0; i < childColliders.Length; i++)
            {
                for (int j = 0; j < childColliders.Length; j++)
                {
                    Physics.IgnoreCollision(childColliders[i], childColliders[j]);
                }
            }
        }
    }

    private IEnumerator FixedUpdateCoroutine()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            // StartCoroutine runs the coroutine up to this yield before Setup, so rigidbody is
            // assigned before it is first read.
            yield return fixedUpdate;

            // time starts at 0, so the first check after a grab passes as soon as 0.5 s of game
            // time has elapsed.
            if (Time.time - time >= Interval)
            {
                time = Time.time;

                if (rigidbody.velocity.magnitude >= ImpactVelocity)
                {
                    if (dynamicObject)
                    {
                        dynamicObject.PlayImpactOneShot(WobblySurface.General);
                    }
                }
            }
        }
    }

    public bool IsGrabable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // A second hand only adds to the list; the running coroutine is kept.
        grabbingHands.Add(handJoint);

        if (grabbingHands.Count == 1)
        {
            if (fixedUpdateCoroutine == null)
            {
                fixedUpdateCoroutine = StartCoroutine(FixedUpdateCoroutine());
            }
        }

        // Setup for dynamic objects
        Setup();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Removing an entry that is not present changes nothing, so the coroutine stops only when
        // the list is truly empty.
        grabbingHands.Remove(handJoint);

        if (grabbingHands.Count == 0)
        {
            if (fixedUpdateCoroutine != null)
            {
                StopCoroutine(fixedUpdateCoroutine);
                fixedUpdateCoroutine = null;
            }
        }
    }
}
