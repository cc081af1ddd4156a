/*
 * Gathers a ragdoll's parts, feet and hands and tracks which other player characters are holding
 * it. Awake subscribes to each RagdollPart's first-grab and last-release events, to grab and
 * release on arm parts, and to both feet's step events, and it sums the child rigidbody masses
 * once. Grab events keep a count of held parts for each character, which IsBeingGrabbed and
 * ForceLetGoEverything read. The velocity setters walk the same part list.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PlayerBody : MonoBehaviour
{
    public Action<RagdollFoot> onFootStep;

    [SerializeField]
    private RagdollHandJoint leftHand;
    [SerializeField]
    private RagdollHandJoint rightHand;
    [SerializeField]
    private RagdollFoot leftFoot;
    [SerializeField]
    private RagdollFoot rightFoot;
    [SerializeField]
    private RagdollPart head;
    [SerializeField]
    private Rigidbody rigidbody;

    PlayerCharacter playerCharacter;

    float totalMass;

    /// <summary>
    /// Counts how many of this body's parts each character holds right now; playersGrabbingYou
    /// holds the same characters in the order they first grabbed.
    /// </summary>
    Dictionary<PlayerCharacter, int> playersGrabbingYouMap = new Dictionary<PlayerCharacter, int>();
    List<PlayerCharacter> playersGrabbingYou = new List<PlayerCharacter>();
    List<RagdollPart> ragdollParts = new List<RagdollPart>();

    void Awake()
    {
        playerCharacter = GetComponentInParent<PlayerCharacter>();

        foreach (var ragdollPart in GetComponentsInChildren<RagdollPart>())
        {
            ragdollPart.onFirstGrabbed += OnFirstGrabbed;
            ragdollPart.onLastReleased += OnLastReleased;
            ragdollParts.Add(ragdollPart);
        }

        // Parts under an upper arm get extra handlers: grabbing one stops that arm following its
        // target animation, and releasing one starts it again.
        foreach (var ragdollUpperArm in GetComponentsInChildren<RagdollUpperArm>())
        {
            foreach(var ragdollArmPart in ragdollUpperArm.GetComponentsInChildren<RagdollPart>())
            {
                if (ragdollArmPart)
                {
                    ragdollArmPart.onGrabbed += OnPlayerGrabbedArm;
                    ragdollArmPart.onReleased += OnPlayerReleasedArm;
                }
            }
        }

        var rigidbodies = GetComponentsInChildren<Rigidbody>();
        // Includes this object's own rigidbody, since GetComponentsInChildren also searches the
        // object itself. The sum is taken once in Awake, so rigidbodies added later are not
        // counted.
        for (int i = 0; i < rigidbodies.Length; ++i)
        {
            totalMass += rigidbodies[i].mass;
        }
        // Step events are forwarded only when both feet are assigned.
        if (leftFoot && rightFoot)
        {
            leftFoot.onFootStep += OnFootStep;
            rightFoot.onFootStep += OnFootStep;
        }
    }

    void OnPlayerGrabbedArm(RagdollPart ragdollPart, RagdollHandJoint handJoint)
    {
        handJoint.GetRagdollUpperArm()?.SetTargetAnim(false);
    }

    void OnPlayerReleasedArm(RagdollPart ragdollPart, RagdollHandJoint handJoint)
    {
        handJoint.GetRagdollUpperArm()?.SetTargetAnim(true);
    }

    void OnFirstGrabbed(RagdollPart ragdollPart, PlayerCharacter character)
    {
        if (!ragdollPart)
            return;
        if (character)
        {
            // Example: a character that grabs an arm and then the head goes from absent to 1, then
            // to 2. It is added to the list only on the first grab.
            if (playersGrabbingYouMap.TryGetValue(character, out int heldPartCount))
            {
                playersGrabbingYouMap[character] = ++heldPartCount;
            }
            else
            {
                playersGrabbingYou.Add(character);
                playersGrabbingYouMap.Add(character, 1);
            }
        }
    }

    protected void OnLastReleased(RagdollPart ragdollPart, PlayerCharacter character)
    {
        if (!ragdollPart)
            return;
        // ReferenceEquals is used instead of Unity's null check, so a character whose object has
        // been destroyed is still counted down. Releasing its last held part removes it from both
        // the map and the list.
        if (!ReferenceEquals(character, null) && playersGrabbingYouMap.TryGetValue(character, out int heldPartCount))
        {
            playersGrabbingYouMap[character] = --heldPartCount;
            if (heldPartCount <= 0)
            {
                playersGrabbingYouMap.Remove(character);
                playersGrabbingYou.Remove(character);
            }
        }
    }

    void OnFootStep(RagdollFoot foot)
    {
        if (onFootStep != null)
            onFootStep(foot);
    }

    public void ForceUngrab()
    {
        if (leftHand)
        {
            leftHand.ForceUngrab();
        }

        if (rightHand)
        {
            rightHand.ForceUngrab();
        }
    }

    public void SetGrabable(bool bGrabable)
    {
        foreach(var ragdollPart in ragdollParts)
        {
            if (ragdollPart)
            {
                ragdollPart.SetGrabable(bGrabable);
            }
        }
    }

    public void ForceLetGoEverything()
    {
        ForceUngrab();
        // Walks the grabbers from the end, so indices stay valid if their ungrab removes entries
        // from playersGrabbingYou during the loop. This body's own hands let go first.
        for (int i = playersGrabbingYou.Count-1; i >= 0; --i)
        {
            var player = playersGrabbingYou[i];
            if (player)
            {
                var body = player.GetPlayerBody();
                if (body)
                {
                    body.ForceUngrab();
                }
            }
        }
    }

    public void ResetBodyPose()
    {
        for (int i = 0; i < ragdollParts.Count; ++i)
        {
            ragdollParts[i].ResetPose();
        }
    }

    public void SetRagdollVelocity(Vector3 velocity)
    {
        // Every part must return a rigidbody from GetRigidbody; the same holds for the two Y
        // setters below.
        for (int i = 0; i < ragdollParts.Count; ++i)
        {
            Rigidbody rb = ragdollParts[i].GetRigidbody();
            rb.velocity = velocity;
        }
    }

    public void SetRagdollVelocityY(float velocity)
    {
        for (int i = 0; i < ragdollParts.Count; ++i)
        {
            Rigidbody rb = ragdollParts[i].GetRigidbody();
            var vel = rb.velocity;
            vel.y = velocity;
            rb.velocity = vel;
        }
    }

    public void SetRagdollVelocityLerpY(float velocity, float lerpAmount)
    {
        for (int i = 0; i < ragdollParts.Count; ++i)
        {
            Rigidbody rb = ragdollParts[i].GetRigidbody();
            var vel = rb.velocity;
            // Mathf.Lerp clamps lerpAmount to 0..1. With vel.y at -10, a target of 0 and 0.25, the
            // new y is -7.5, and horizontal velocity is kept.
            vel.y = Mathf.Lerp(vel.y, velocity, lerpAmount);
            rb.velocity = vel;
        }
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    /// <summary>
    /// Returns the same list that grab events update, not a copy.
    /// </summary>
    public List<PlayerCharacter> GetPlayersGrabbingYou()
    {
        return playersGrabbingYou;
    }

    public bool IsBeingGrabbed()
    {
        return playersGrabbingYou.Count > 0;
    }

    public List<RagdollPart> GetRagdollParts()
    {
        return ragdollParts;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public RagdollFoot GetLeftFoot()
    {
        return leftFoot;
    }

    public RagdollFoot GetRightFoot()
    {
        return rightFoot;
    }

    public RagdollHandJoint GetLeftHand()
    {
        return leftHand;
    }

    public RagdollHandJoint GetRightHand()
    {
        return rightHand;
    }

    public RagdollPart GetHead()
    {
        return head;
    }

    public Vector3 GetCenterFeetPosition()
    {
        // Gives the midpoint between the two feet; both feet must be assigned.
        return Vector3.Lerp(leftFoot.transform.position, rightFoot.transform.position, 0.5f);
    }

    public float GetTotalMass()
    {
        return totalMass;
    }
}
