/*
 * Controls a harvester arm on a hinge joint and a harvest progress bar, both kept in sync over the
 * network with the server in charge. SetArmRaised swings the hinge spring toward 0 or 90 degrees
 * and starts a coroutine that waits until the angle reaches its goal. It then passes the state to
 * OnHavesterArmUpdated, which plays or ends a looping sound, notifies listeners and, on the
 * server, sends the state to clients. A client that calls SetArmRaised also forwards the request
 * to the server. ReadyToHarvest adds a quarter to progress per call and, on reaching full, returns
 * the spawn point and animates the bar back. Progress is clamped to 0..1 and shown by scaling the
 * bar and setting a shader property.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


[DisallowMultipleComponent]
[RequireComponent(typeof(HingeJoint))]
public class HarvesterArm : MonoBehaviour
{
    public delegate void HavesterArmRaised(bool bRaised, bool bMoving);
    /// <summary>
    /// Invoked on each arm state change with the raised and moving flags.
    /// </summary>
    public HavesterArmRaised onHavesterArmUpdated;

    private const int MIN_HARVEST = 4;
    /// <summary>
    /// Four calls fill a cycle: 0.25, 0.5, 0.75, then 1.0 completes it.
    /// </summary>
    private const float HARVEST_PROGRESS_INCREMENTS = 0.25f;

    [SerializeField]
    [EventRef]
    private string sound = "event:/Vehicles/Farming_HarvesterArm";

    [SerializeField]
    [EventRef]
    private string cropPoppingOutSound = "event:/Vehicles/Farming_CropPoppingOut";

    private byte RPC_CLIENT_UPDATE_RAISING;
    private byte RPC_SERVER_SET_RAISE_ARM;
    private byte RPC_CLIENT_SET_HARVEST_PROGRESS;
    private byte RPC_CLIENT_ON_HARVESTED;

    [SerializeField]
    private Transform spawnPoint;
    [SerializeField]
    private Transform progressBar;
    private HingeJoint hingeJoint;

    private bool bRaised;
    private Coroutine raisingCoroutine;
    private bool bMoving;
    private Quaternion closedRotation;

    private HawkNetworkObject networkObject;
    private EventInstance eventInstance;

    private Coroutine smoothSetProgressBarCoroutine;
    private float progress;

    private Material progressMaterial;
    /// <summary>
    /// The shader property id is looked up once and shared by all instances.
    /// </summary>
    private static int Shader_Progressid = Shader.PropertyToID("_Progress");

    private void Awake()
    {
        hingeJoint = GetComponent<HingeJoint>();   
        closedRotation = transform.localRotation;
        // At this point the network object is still null, so the arm is only set closed locally.
        SetArmRaised(false);

        HawkNetworkBehaviour networkBehaviour = GetComponentInParent<HawkNetworkBehaviour>();
        if(networkBehaviour)
        {
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }

        if(progressBar)
        {
            MeshRenderer meshRenderer = progressBar.GetComponent<MeshRenderer>();
            if(meshRenderer)
            {
                // Reading renderer.material gives this renderer its own material instance, so
                // setting progress does not change other bars.
                progressMaterial = meshRenderer.material;
            }
        }
        // With replication off, this runs before the network object exists and just shows an empty
        // bar.
        SetHarvestProgress(0f, false, false);
    }

    private void OnDestroy()
    {
        if(eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_UPDATE_RAISING = networkObject.RegisterRPC(ClientUpdateRaising);
        RPC_SERVER_SET_RAISE_ARM = networkObject.RegisterRPC(ServerSetRaiseArm);
        RPC_CLIENT_SET_HARVEST_PROGRESS = networkObject.RegisterRPC(ClientSetHarvestProgress);
        RPC_CLIENT_ON_HARVESTED = networkObject.RegisterRPC(ClientOnHarvested);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnHavesterArmUpdated(bool bRaised, bool bMoving)
    {
        this.bRaised = bRaised;
        this.bMoving = bMoving;

        // Only the server sends the state; clients reach this method through ClientUpdateRaising
        // or their own SetArmRaised.
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_RAISING, true, RPCRecievers.All, bRaised, bMoving);
        }
        //Sound
        if(bMoving)
        {
            if(!eventInstance.isValid())
            {
                eventInstance = RuntimeManager.CreateInstance(sound);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());
                eventInstance.start();
            }
        }
        else if(eventInstance.isValid())
        {
            // Ends the loop by cue instead of stopping at once, then frees the handle so isValid
            // turns false for the next start.
            eventInstance.triggerCue();
            eventInstance.release();
            eventInstance.clearHandle();
        }
        if(onHavesterArmUpdated != null)
        {
            onHavesterArmUpdated(bRaised, bMoving);
        }
    }

    private IEnumerator WaitTillMovingIsComplete()
    {
        bool bMoving = true;
        // Checks once per frame against the closed rotation: a raise ends at 80 degrees or more, a
        // lowering at 5 degrees or less. Then the arm is reported as no longer moving.
        while(bMoving)
        {
            float angle = Quaternion.Angle(closedRotation, transform.localRotation);
            if(bRaised)
            {
                if(angle >= 80)
                {
                    bMoving = false;
                }
            }
            else
            {
                if(angle <= 5)
                {
                    bMoving = false;
                }
            }

            yield return null;
        }
        OnHavesterArmUpdated(bRaised, false);
    }

    private IEnumerator SmoothSetProgressBar(float previousProgress, float targetProgress, bool bResetAfter = false)
    {
        float time = Time.time;
        float lerp = 0f;
        while(lerp <= 1)
        {
            float timePast = Time.time - time;
            // The bar eases over 0.5 s. Mathf.Lerp clamps its t value, so the frame that passes 1
            // shows exactly the target.
            lerp = timePast / 0.5f;
            float shownProgress = Mathf.Lerp(previousProgress, targetProgress, lerp);
            SetHarvestProgress_Internal(shownProgress);
            yield return null;
        }
        // After a further 0.5 s pause, the server resends the final value without smoothing, or,
        // with bResetAfter, sets progress to the target and starts the smooth return to zero.
        yield return new WaitForSeconds(0.5f);
        if(networkObject != null && networkObject.IsServer())
        {
            if(!bResetAfter)
            {
                SetHarvestProgress(targetProgress);
            }
            else
            {
                progress = targetProgress;
                SetHarvestProgress(0f, true, true);
            }
        }
    }
        
    public bool ReadyToHarvest(out Transform spawnPoint)
    {
        spawnPoint = null;
        // Example: progress 0.75 becomes 1.0 and takes the reset path with the spawn point;
        // progress 0.5 becomes 0.75 and only animates.
        float nextProgress = progress + HARVEST_PROGRESS_INCREMENTS;
        if(nextProgress >= 1)
        {
            spawnPoint = this.spawnPoint;
            // With bResetAfter, the stored progress drops to 0 at once while the bar still
            // animates up to full.
            SetHarvestProgress(nextProgress, true, true, true);
        }
        else
        {
            SetHarvestProgress(nextProgress, true, true);
        }

        // The out value stays null unless the cycle completed and a spawn point is assigned.
        if(spawnPoint)
        {
            networkObject.SendRPC(RPC_CLIENT_ON_HARVESTED, RPCRecievers.LocalClient);
            return true;
        }
        return false;
    }

    public void SetArmRaised(bool bRaised)
    {
        if(hingeJoint)
        {
            JointSpring spring = hingeJoint.spring;
            spring.spring = 1500f;
            spring.damper = 2500f;
            // A stiff, heavily damped spring drives the hinge to 90 degrees when raised and 0 when
            // lowered.
            spring.targetPosition = bRaised ? 90 : 0;
            hingeJoint.spring = spring;

            this.bRaised = bRaised;

            // Restarting the wait coroutine keeps a single watcher, which always tracks the latest
            // goal.
            if(raisingCoroutine != null)
            {
                StopCoroutine(raisingCoroutine);
            }
            raisingCoroutine = StartCoroutine(WaitTillMovingIsComplete());
        }

        if(networkObject != null)
        {
            // The server reports the arm as moving at once. A client asks the server, which runs
            // this method itself and then sends the state to everyone.
            if(networkObject.IsServer())
            {
                OnHavesterArmUpdated(bRaised, true);
            }
            else
            {
                networkObject.SendRPC(RPC_SERVER_SET_RAISE_ARM, RPCRecievers.Server, bRaised);
            }
        }
    }

    private void SetHarvestProgress(float progress, bool bSmooth = false, bool bServerReplicate = true, bool bResetAfter = false)
    {
        // Sending to clients needs the network object; local-only calls can run before it exists.
        if(networkObject == null && bServerReplicate)
        {
            return;
        }
        // A replicated set cancels any running bar animation; a local-only set leaves it running.
        if(smoothSetProgressBarCoroutine != null && bServerReplicate)
        {
            StopCoroutine(smoothSetProgressBarCoroutine);
        }
        progress = Mathf.Clamp01(progress);
        if(bSmooth)
        {
            // The animation starts from the old this.progress, which is only overwritten after
            // this call.
            smoothSetProgressBarCoroutine = StartCoroutine(SmoothSetProgressBar(this.progress, progress, bResetAfter));
            if(!bResetAfter)
            {
                this.progress = progress;
            }
            else
            {
                this.progress = 0f;
            }
        }
        else
        {
            if(!bResetAfter)
            {
                this.progress = progress;
            }
            else
            {
                this.progress = 0f;
            }
            SetHarvestProgress_Internal(progress);
        }

        // A client calling from ClientSetHarvestProgress keeps the default bServerReplicate, but
        // because it is not the server, nothing is sent.
        if(bServerReplicate && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_HARVEST_PROGRESS, true, RPCRecievers.All, progress, bSmooth);
        }
    }

    private void SetHarvestProgress_Internal(float progress)
    {
        if(progressBar)
        {
            // The bar grows along its local z axis, from 0 when empty to 1 when full.
            progressBar.transform.localScale = new Vector3(1, 1, progress);
        }
        if(progressMaterial)
        {
            progressMaterial.SetFloat(Shader_Progressid, progress);
        }
    }

    private float GetHarvestProgress()
    {
        return progress;
    }

    public bool IsMoving()
    {
        return bMoving;
    }

    public bool IsRaising()
    {
        return bRaised;
    }

    private void ClientOnHarvested(HawkNetReader reader, HawkRPCInfo info)
    {
        if(spawnPoint)
        {
            RuntimeManager.PlayOneShotAttached(cropPoppingOutSound, spawnPoint.gameObject);
        }
    }

    private void ClientUpdateRaising(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this state before sending it, so it ignores its own
        // broadcast.
        if(networkObject.IsServer())
        {
            return;
        }
            
        OnHavesterArmUpdated(reader.ReadBoolean(), reader.ReadBoolean());
    }

    private void ServerSetRaiseArm(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!networkObject.IsServer())
        {
            return;
        }
        SetArmRaised(reader.ReadBoolean());
    }

    private void ClientSetHarvestProgress(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }
        SetHarvestProgress(reader.ReadSingle(), reader.ReadBoolean());
    }
}
