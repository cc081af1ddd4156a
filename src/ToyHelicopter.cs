/*
 * Spins a toy helicopter's propellers and plays a looping sound while at least one hand holds it.
 * Grab and release callbacks keep a count of holding hands. On the server, the first grab and the
 * last release send a buffered RPC with the new running state, and every peer that receives it
 * starts or stops the sound and the spinning coroutine. Grabbing the original world object forces
 * a replacement instead of starting it.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class ToyHelicopter : HawkNetworkSubBehaviour, IGrabInteract
{
    [SerializeField] private string sound = "event:/Objects/Objects_ToyHelicopter";

    [SerializeField] private Transform topPropTransform;
    [SerializeField] private Transform sidePropTransform;

    private const float PropSpeed = 800f;

    private byte RPC_CLIENT_HOLDING_STATE;

    private WorldDynamicObject worldDynamicObject;
    /// <summary>
    /// Counts the hands currently grabbing; it is clamped so that extra releases cannot push it
    /// below zero.
    /// </summary>
    private int holding = 0;
    private bool bRunning = false;

    private FMOD.Studio.EventInstance soundInstance;

    private Coroutine updateCoroutine = null;

    void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_HOLDING_STATE = networkObject.RegisterRPC(ClientHoldingState);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        worldDynamicObject = GetComponent<WorldDynamicObject>();
    }

    IEnumerator UpdateSpecial()
    {
        while (true)
        {
            yield return null;

            if (topPropTransform != null)
            {
                // Multiplying on the right rotates about the propeller's own local axis; at 800
                // degrees per second and 60 frames per second, that is about 13.3 degrees a frame.
                topPropTransform.rotation *= Quaternion.AngleAxis(Time.deltaTime * PropSpeed, Vector3.up);
            }

            if (sidePropTransform != null)
            {
                sidePropTransform.rotation *= Quaternion.AngleAxis(Time.deltaTime * PropSpeed, Vector3.right);
            }
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        ++holding;

        if (holding == 1 &&
            networkObject != null && networkObject.IsServer())
        {
            if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
            {
                worldDynamicObject.ForceReplacement();
                // Returning here leaves the original object silent and still, although the count
                // has already been incremented.
                return;
            }

            // Buffered so late joiners see the current running state; the server itself is
            // included in receivers.
            networkObject.SendRPC(RPC_CLIENT_HOLDING_STATE, true, RPCRecievers.All, true);
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        --holding;
        if (holding < 0)
        {
            holding = 0;
        }

        if (holding == 0 &&
            networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_HOLDING_STATE, true, RPCRecievers.All, false);
        }

    }

    private void ClientHoldingState(HawkNetReader reader, HawkRPCInfo info)
    {
        bRunning = reader.ReadBoolean();

        if (bRunning)
        {
            if (!soundInstance.isValid())
            {
                soundInstance = RuntimeManager.CreateInstance(sound);
                if (soundInstance.isValid())
                {
                    // The instance follows this transform, and the first child Rigidbody, if there
                    // is one, is passed along with it.
                    RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, GetComponentInChildren<Rigidbody>());
                    soundInstance.start();
                }
            }

            // StartCoroutine cannot run on an inactive object, so spinning starts only if the
            // helicopter is active when the RPC arrives.
            if (updateCoroutine == null && gameObject.activeInHierarchy)
            {
                updateCoroutine = StartCoroutine(UpdateSpecial());
            }
        }
        else
        {
            if (soundInstance.isValid())
            {
                // Fading out, releasing and clearing the handle make isValid return false, so the
                // next running state creates a new instance.
                soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                soundInstance.release();
                soundInstance.clearHandle();
            }

            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }
        }
    }

    public bool IsGrabable()
    {
        return true;
    }
}
