/*
 * A grabbable lever on a ConfigurableJoint that reports how far it is pulled. Every third frame it
 * measures the distance from a rest point against the joint's linear limit: 0..1 by default, or a
 * signed -1..1 along the joint's right axis with bMinusOneToOne. The amount feeds an FMOD "Amount"
 * parameter and onPullAmountChanged. Grabs are counted locally. The first grab makes the body
 * non-kinematic and sends an RPC that starts the pull sound; the last release makes it kinematic
 * again and stops the sound. The server can lock the lever with SetPullable, which snaps it to the
 * rest point, forces hands off, swaps a material and replicates the flag.
 */
using UnityEngine;
using HawkNetworking;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(HawkNetworkBehaviour))]
[RequireComponent(typeof(ConfigurableJoint))]
public class LeverBox : HawkNetworkSubBehaviour, IGrabInteract
{
    private byte RPC_CLIENT_SET_ISPLAYERS_GRABBING;
    private byte RPC_CLIENT_SET_PULLABLE;

    [EventRef]
    [SerializeField]
    private string pullSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_Stg1_PullHandle";

    public System.Action<float> onPullAmountChanged;

    [SerializeField]
    private Renderer pullRenderer;
    [SerializeField]
    private int pullMaterialIndex;
    [SerializeField]
    private Material pullableMaterial;
    [SerializeField]
    private Material nonPullableMaterial;

    /// <summary>
    /// True uses the joint's start position as the rest point and yields a signed value. False puts
    /// the rest point one limit back along -right, at the end of travel.
    /// </summary>
    [SerializeField]
    private bool bMinusOneToOne;

    /// <summary>
    /// Mirrored on clients through RPC_CLIENT_SET_PULLABLE and exposed by IsGrabable.
    /// </summary>
    bool bIsPullable = true;

    EventInstance pullSoundInstance;

    /// <summary>
    /// Number of hands holding; grabbers keeps the joints themselves so SetPullable can force them
    /// off.
    /// </summary>
    int grabCount = 0;
    ConfigurableJoint configurableJoint;
    Vector3 startPosition;
    Vector3 forwardDirection;
    /// <summary>
    /// Last pull amount computed in Update and returned by GetValue.
    /// </summary>
    float value;

    List<RagdollHandJoint> grabbers = new List<RagdollHandJoint>();

    void Awake()
    {
        configurableJoint = GetComponent<ConfigurableJoint>();
        if (!bMinusOneToOne)
        {
            // Rest point at one end of the travel, so the full stroke is twice the limit.
            startPosition = configurableJoint.transform.position - configurableJoint.transform.right * configurableJoint.linearLimit.limit;
        }
        else
        {
            startPosition = configurableJoint.transform.position;
            // Reduces to the normalized right axis; the pull's sign is measured against it.
            forwardDirection = (startPosition + configurableJoint.transform.right - startPosition).normalized;
        }
    }

    void OnDestroy()
    {
        if (pullSoundInstance.isValid())
        {
            pullSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            pullSoundInstance.release();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SET_ISPLAYERS_GRABBING = networkObject.RegisterRPC(ClientSetIsPlayersGrabbing);
        RPC_CLIENT_SET_PULLABLE = networkObject.RegisterRPC(ClientSetPullable);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    void Update()
    {
        // Recomputed on one frame in three, so value and the callback can lag by up to two frames.
        if (Time.frameCount % 3 == 0)
        {
            var direction = configurableJoint.transform.position - startPosition;
            var magnitude = direction.magnitude;

            if (bMinusOneToOne)
            {
                var dot = Vector3.Dot(direction.normalized, forwardDirection);
                // Example: limit 0.5 and the joint 0.25 away opposite to right gives 0.5 × -1 =
                // -0.5.
                value = (magnitude / configurableJoint.linearLimit.limit) * Mathf.Sign(dot);
            }
            else
            {
                // Example: limit 0.5 and the joint 0.75 from the end gives 0.75 / 1.0 = 0.75.
                value = magnitude / (configurableJoint.linearLimit.limit * 2f);
            }

            if (pullSoundInstance.isValid())
            {
                pullSoundInstance.setParameterByName("Amount", value, false);
            }

            onPullAmountChanged?.Invoke(value);
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Only the first hand frees the body and triggers the sound RPC; later hands only raise
        // the count.
        if (grabCount == 0)
        {
            var rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = false;
            }
            // Reaches the server and grabbing clients, where ClientSetIsPlayersGrabbing starts the
            // sound.
            networkObject.SendRPC(RPC_CLIENT_SET_ISPLAYERS_GRABBING, true, RPCRecievers.Server | RPCRecievers.GrabbingClients, true);
        }
        grabbers.Add(handJoint);
        grabCount++;
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabCount--;
        // Only the release that brings the count back to zero locks the body and stops the sound.
        if (grabCount == 0)
        {
            var rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = true;
            }
            networkObject.SendRPC(RPC_CLIENT_SET_ISPLAYERS_GRABBING, true, RPCRecievers.Server | RPCRecievers.GrabbingClients, false);
        }
        grabbers.Remove(handJoint);
    }

    void ClientSetPullable(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the flag in SetPullable.
        if (networkObject.IsServer())
        {
            return;
        }
        
        var bIsPullable = reader.ReadBoolean();
        SetPullable_Internal(bIsPullable);
    }

    /// <summary>
    /// At most one sound instance exists, attached to the body. On false it fades out, is released
    /// and its handle cleared, so isValid is false for the next grab.
    /// </summary>
    void ClientSetIsPlayersGrabbing(HawkNetReader reader, HawkRPCInfo info)
    {
        var bIsPlayersGrabbing = reader.ReadBoolean();
        if (bIsPlayersGrabbing)
        {
            if (!pullSoundInstance.isValid())
            {
                pullSoundInstance = RuntimeManager.CreateInstance(pullSound);
                RuntimeManager.AttachInstanceToGameObject(pullSoundInstance, transform, GetComponent<Rigidbody>());
                pullSoundInstance.start();
            }
        }
        else
        {
            if (pullSoundInstance.isValid())
            {
                pullSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                pullSoundInstance.release();
                pullSoundInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Server only, and a no-op when unchanged. It sets local state, snaps the body, forces hands
    /// off when locking, then broadcasts.
    /// </summary>
    public void SetPullable(bool bIsPullable)
    {
        if (this.bIsPullable == bIsPullable)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetPullable_Internal(bIsPullable);

        var rb = GetComponent<Rigidbody>();
        if (rb)
        {
            // Moves the body back to the rest point, where value reads zero.
            rb.position = startPosition;
        }

        if (!bIsPullable)
        {
            for (int i = 0; i < grabbers.Count; i++)
            {
                // Skips hands destroyed while still listed.
                if (grabbers[i])
                {
                    grabbers[i].ForceUngrab();
                }
            }
        }
        
        // The receivers include the server, but ClientSetPullable returns early there.
        networkObject.SendRPC(RPC_CLIENT_SET_PULLABLE, RPCRecievers.All, bIsPullable);
    }

    void SetPullable_Internal(bool bIsPullable)
    {
        this.bIsPullable = bIsPullable;
        if (pullRenderer)
        {
            var mat = bIsPullable ? pullableMaterial : nonPullableMaterial;
            if (mat)
            {
                // sharedMaterials returns a copy, so the edited array is assigned back. An index
                // past the array leaves the renderer unchanged.
                var mats = pullRenderer.sharedMaterials;
                if (mats.Length > pullMaterialIndex)
                {
                    mats[pullMaterialIndex] = mat;
                    pullRenderer.sharedMaterials = mats;
                }
            }
        }
    }

    public bool IsGrabable()
    {
        return bIsPullable;
    }

    public float GetValue()
    {
        return value;
    }
}
