/*
 * Drives a networked machine section that dispenses the selected vegetable into a container and
 * shows the selection on a screen. The server owns the selection: NextScience and PreviousScience
 * cycle through vegitableDatas. SetSelectedScience sends the new value to clients before applying
 * it locally, which swaps the screen mesh and plays a sound. When a container arrives, the
 * dispenser tags it with the selection and fills it after a fixed delay, and the server tells
 * every peer to play the matching animation. Animation events then start and stop the particles
 * for each vegetable and clear the busy flag that IsDone reports.
 */
using System;
using System.Collections;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

/// <summary>
/// Links a vegetable to the Animator trigger fired when it is dispensed and to the mesh the
/// selection screen shows for it.
/// </summary>
[Serializable]
public class ScienceVegitableData
{
    public ScienceVegitable scienceVegitable;
    public string animationTrigger = null;
    public Mesh screenMesh = null;
}

[RequireComponent(typeof(Animator))]
public class MountainBaseVegetableDispenser : MountainBaseScienceMachineBit
{
    [SerializeField, EventRef]
    string sound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_Stg3_VegDrop";

    [Header("Top Particle")]
    [SerializeField] BaseParticle beanTopParticle = null;
    [SerializeField] BaseParticle cornTopParticle = null;
    [SerializeField] BaseParticle caulTopParticle = null;
    [SerializeField] BaseParticle tomatoTopParticle = null;

    [Header("Base Particle")]
    [SerializeField] BaseParticle beanBaseParticle = null;
    [SerializeField] BaseParticle cornBaseParticle = null;
    [SerializeField] BaseParticle caulBaseParticle = null;
    [SerializeField] BaseParticle tomatoBaseParticle = null;

    [Header("Settings")]
    [SerializeField] ScienceVegitableData[] vegitableDatas = null;
    [SerializeField] MeshFilter screenMeshFilter = null;
    [SerializeField, EventRef]
    string screenChangeSound = null;

    /// <summary>
    /// Starts at the enum's default value and is applied to the screen in Start. Clients later take
    /// the value from the server's RPC.
    /// </summary>
    ScienceVegitable selectedVegitable;

    /// <summary>
    /// Raised by the play-animation RPC and cleared by the Finished animation event. While it is
    /// raised, Arrive ignores containers and IsDone returns false.
    /// </summary>
    bool bAnimating = false;

    byte RPC_CLIENT_PLAY_ANIMATION;
    byte RPC_CLIENT_SET_SELECTED;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();
        SetSelectedScience_Internal(selectedVegitable);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The returned indices identify these handlers when RPCs are sent.
        RPC_CLIENT_PLAY_ANIMATION = networkObject.RegisterRPC(ClientPlayAnimation);
        RPC_CLIENT_SET_SELECTED = networkObject.RegisterRPC(ClientSetSelected);
    }

    public override void Arrive(MountainBaseScienceLargeContainer container)
    {
        if (bAnimating) { return; }

        // The container is tagged with the selection at once, although it is filled only after the
        // delay.
        container.SetScienceVegitable(selectedVegitable);
        StartCoroutine(Delay(container));

        if (networkObject != null && networkObject.IsServer())
        {
            // Sent to all receivers, so the server also raises bAnimating and plays the animation.
            // The vegetable travels as a single byte.
            networkObject.SendRPC(RPC_CLIENT_PLAY_ANIMATION, RPCRecievers.All, (byte)selectedVegitable);
        }
    }

    IEnumerator Delay(MountainBaseScienceLargeContainer container)
    {
        // A fixed 2-second delay that does not depend on the animation's length.
        yield return new WaitForSeconds(2.0f);

        if (container)
        {
            container.SetFilled(true, 0.6f, 1.0f / 3.0f);
        }

        yield break;
    }

    /// <summary>
    /// True only once the Finished animation event has cleared bAnimating, so callers polling this
    /// wait for the animation to end.
    /// </summary>
    public override bool IsDone()
    {
        return !bAnimating;
    }

    void AnimationEvent_Finished()
    {
        // Clearing the flag lets Arrive accept the next container.
        bAnimating = false;
    }

    void AnimationEvent_Start()
    {
        if (!string.IsNullOrEmpty(sound))
        {
            RuntimeManager.PlayOneShot(sound, transform.position);
        }
    }

    #region Animation Events
    /// <summary>
    /// Each handler starts or stops one particle effect for one vegetable at the top or the base,
    /// and animation clips call them by name.
    /// </summary>
    void AnimationEvent_Top_Bean_Play()
    {
        if (beanTopParticle)
        {
            beanTopParticle.Play();
        }
    }

    void AnimationEvent_Top_Bean_Stop()
    {
        if (beanTopParticle)
        {
            beanTopParticle.Stop();
        }
    }

    void AnimationEvent_Top_Corn_Play()
    {
        if (cornTopParticle)
        {
            cornTopParticle.Play();
        }
    }

    void AnimationEvent_Top_Corn_Stop()
    {
        if (cornTopParticle)
        {
            cornTopParticle.Stop();
        }
    }

    void AnimationEvent_Top_Caul_Play()
    {
        if (caulTopParticle)
        {
            caulTopParticle.Play();
        }
    }

    void AnimationEvent_Top_Caul_Stop()
    {
        if (caulTopParticle)
        {
            caulTopParticle.Stop();
        }
    }

    void AnimationEvent_Top_Tomato_Play()
    {
        if (tomatoTopParticle)
        {
            tomatoTopParticle.Play();
        }
    }

    void AnimationEvent_Top_Tomato_Stop()
    {
        if (tomatoTopParticle)
        {
            tomatoTopParticle.Stop();
        }
    }

    void AnimationEvent_Base_Bean_Play()
    {
        if (beanBaseParticle)
        {
            beanBaseParticle.Play();
        }
    }

    void AnimationEvent_Base_Bean_Stop()
    {
        if (beanBaseParticle)
        {
            beanBaseParticle.Stop();
        }
    }

    void AnimationEvent_Base_Corn_Play()
    {
        if (cornBaseParticle)
        {
            cornBaseParticle.Play();
        }
    }

    void AnimationEvent_Base_Corn_Stop()
    {
        if (cornBaseParticle)
        {
            cornBaseParticle.Stop();
        }
    }

    void AnimationEvent_Base_Caul_Play()
    {
        if (caulBaseParticle)
        {
            caulBaseParticle.Play();
        }
    }

    void AnimationEvent_Base_Caul_Stop()
    {
        if (caulBaseParticle)
        {
            caulBaseParticle.Stop();
        }
    }

    void AnimationEvent_Base_Tomato_Play()
    {
        if (tomatoBaseParticle)
        {
            tomatoBaseParticle.Play();
        }
    }

    void AnimationEvent_Base_Tomato_Stop()
    {
        if (tomatoBaseParticle)
        {
            tomatoBaseParticle.Stop();
        }
    }
    #endregion

    void ClientPlayAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        ScienceVegitable vegitable = (ScienceVegitable)reader.ReadByte();
        // Raised on every peer that receives this RPC.
        bAnimating = true;

        // Trigger animation
        if (vegitableDatas != null)
        {
            // Takes the first entry that matches the vegetable; if none matches, no animation
            // trigger fires.
            ScienceVegitableData foundData = Array.Find(vegitableDatas, x => x.scienceVegitable == vegitable);
            if (foundData != null)
            {
                Animator animator = GetComponent<Animator>();
                if (animator)
                {
                    animator.SetTrigger(foundData.animationTrigger);
                }
            }
        }
    }

    void ClientSetSelected(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server applies the value directly in SetSelectedScience, so it ignores this message.
        if (networkObject.IsServer()) { return; }

        SetSelectedScience_Internal((ScienceVegitable)reader.ReadByte());
    }

    public void SetSelectedScience(ScienceVegitable selectedVegitable)
    {
        // Only the server may change the selection; clients follow it through ClientSetSelected.
        if (networkObject == null || !networkObject.IsServer()) { return; }
        // An unchanged selection sends nothing and plays no screen sound.
        if (this.selectedVegitable == selectedVegitable) { return; }

        // Sent before the local apply, with the value as a single byte.
        networkObject.SendRPC(RPC_CLIENT_SET_SELECTED, true, RPCRecievers.Clients, (byte)selectedVegitable);
        SetSelectedScience_Internal(selectedVegitable);
    }

    /// <summary>
    /// Used by both server and clients. It stores the selection, swaps the screen mesh when a
    /// matching entry exists, and plays the change sound whenever a screen is assigned, including
    /// the call from Start.
    /// </summary>
    void SetSelectedScience_Internal(ScienceVegitable selectedVegitable)
    {
        this.selectedVegitable = selectedVegitable;
        // Play Screen Mesh
        if (screenMeshFilter)
        {
            if (vegitableDatas != null)
            {
                ScienceVegitableData foundData = Array.Find(vegitableDatas, x => x.scienceVegitable == selectedVegitable);
                if (foundData != null)
                {
                    screenMeshFilter.sharedMesh = foundData.screenMesh;
                }
            }

            RuntimeManager.PlayOneShot(screenChangeSound, screenMeshFilter.transform.position);
        }
    }

    public void NextScience()
    {
        if (networkObject == null || !networkObject.IsServer()) { return; }

        // If the current selection is not in the list, index is -1 and nothing changes.
        int index = Array.FindIndex(vegitableDatas, x => x.scienceVegitable == selectedVegitable);
        if (index >= 0)
        {
            ++index;
            // Wraps to the start: with 4 entries, index 3 becomes 4 and is reset to 0.
            if (index >= vegitableDatas.Length)
            {
                index = 0;
            }

            SetSelectedScience(vegitableDatas[index].scienceVegitable);
        }
    }

    public void PreviousScience()
    {
        if (networkObject == null || !networkObject.IsServer()) { return; }

        int index = Array.FindIndex(vegitableDatas, x => x.scienceVegitable == selectedVegitable);
        if (index >= 0)
        {
            --index;
            // Wraps to the end: index 0 becomes -1 and is reset to Length - 1.
            if (index < 0)
            {
                index = vegitableDatas.Length - 1;
            }

            SetSelectedScience(vegitableDatas[index].scienceVegitable);
        }
    }
}
