/*
 * Plays and resets the roof-completion sequence. ServerSetRoofComplete sends the flag to the other
 * peers and applies it locally. SetRoofComplete_Internal records each roof piece's rest pose once,
 * then stops any running animation. A false flag snaps the pieces back and hides them; a true flag
 * starts CompleteRoofAnimation, but only while the object is active in the hierarchy. That
 * sequence grows the scaffolding, brings in the NPCs one by one, drops the roof pieces in four
 * parallel runs, removes the NPCs, shrinks the scaffolding and raises the start and end events
 * around it.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionRoofComplete : HawkNetworkSubBehaviour
{

    [SerializeField, EventRef]
    private string houseSectionLandedSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_HouseSectionLanded";
    [SerializeField, EventRef]
    private string scaffoldingUpSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ScaffoldingUp";
    [SerializeField, EventRef]
    private string scaffoldingDownSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ScaffoldingDown";

    private byte RPC_CLIENT_SET_ROOF_COMPLETE;

    public System.Action onRoofCompleteStart;
    public System.Action onRoofCompleteEnd;

    [SerializeField]
    private GameObject[] roofObjects;
    [SerializeField]
    private GameObject[] scaffoldingObjects;

    [SerializeField]
    private PlayerNPCController[] scaffoldingNPCs;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    /// <summary>
    /// World rest poses of the roof pieces, filled by the first Bake call; later moves of the roof
    /// objects do not update them.
    /// </summary>
    private ConstructionRoofData[] roofDatas;
    private bool bComplete;
    /// <summary>
    /// Holds the outer sequence and its four drop runs, so a state change can stop all of them.
    /// </summary>
    private List<Coroutine> completeCoroutines = new List<Coroutine>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ROOF_COMPLETE = networkObject.RegisterRPC(ClientSetRoofComplete);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

    }

    /// <summary>
    /// Runs only once, so the roof pieces must be at their final poses the first time
    /// SetRoofComplete_Internal runs.
    /// </summary>
    private void Bake()
    {
        if(roofDatas != null)
        {
            return;
        }

        roofDatas = new ConstructionRoofData[roofObjects.Length];

        for (int i = 0; i < roofObjects.Length; i++)
        {
            roofDatas[i] = new ConstructionRoofData()
            {
                position = roofObjects[i].transform.position,
                rotation = roofObjects[i].transform.rotation
            };
        }
    }

    public void ServerSetRoofComplete(bool bComplete)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Repeating the current state does nothing, so a running animation is not restarted.
        if(this.bComplete == bComplete)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ROOF_COMPLETE, true, RPCRecievers.AllButOwner, bComplete);

        SetRoofComplete_Internal(bComplete);
    }

    private IEnumerator CompleteRoofAnimation()
    {
        // Roof pieces are split into four runs that animate in parallel; with 10 pieces each run
        // gets 2, and the last run also takes the 2 remaining pieces.
        int countPerSeg = roofDatas.Length / 4;

        onRoofCompleteStart?.Invoke();

        yield return ShowScaffolding();

        List<Coroutine> coroutines = new List<Coroutine>();

        float animateDuration = 2f;
        // Two seconds are spread across the NPCs: with 4 NPCs, each appears 0.5 seconds after the
        // one before. A null entry is skipped along with its wait.
        if(scaffoldingNPCs.Length > 0)
        {
            animateDuration /= scaffoldingNPCs.Length;
            WaitForSeconds waitSeconds = new WaitForSeconds(animateDuration);
            for (int i = 0; i < scaffoldingNPCs.Length; i++)
            {
                if (scaffoldingNPCs[i])
                {
                    VanishComponent.ReappearLocal(scaffoldingNPCs[i].gameObject);
                    yield return waitSeconds;
                }
            }
        }
        else
        {
            yield return new WaitForSeconds(animateDuration);
        }

        NPCAnimation waveAnim = new NPCAnimation() { bWave = true };
        for (int i = 0; i < scaffoldingNPCs.Length; i++)
        {
            if (scaffoldingNPCs[i])
            {
                scaffoldingNPCs[i].SetAnimation(waveAnim, true, false);
            }
        }

        for (int i = 0; i < 4; i++)
        {
            // With fewer than 4 pieces the base run size is 0. With 3 pieces, runs 0 to 2 get no
            // pieces, and run 3 starts at 0 and takes all 3.
            coroutines.Add(StartCoroutine(CompleteRoofAnimation_Internal(i * countPerSeg, i == 3 ? roofDatas.Length - 3 * countPerSeg : countPerSeg)));
        }

        // Added to the list so SetRoofComplete_Internal can stop the runs as well as the outer
        // sequence.
        completeCoroutines.AddRange(coroutines);

        // The runs are already going in parallel, so waiting on them in turn resumes only after
        // all four have finished.
        foreach (Coroutine coroutine in coroutines)
        {
            yield return coroutine;
        }

        // Make Scaffolding NPCs go away
        for (int i = 0; i < scaffoldingNPCs.Length; i++)
        {
            if (scaffoldingNPCs[i])
            {
                VanishComponent.VanishLocal(scaffoldingNPCs[i].gameObject);
                yield return new WaitForSeconds(0.2f);
            }
        }

        yield return HideScaffolding();

        onRoofCompleteEnd?.Invoke();
    }

    /// <summary>
    /// Activates the scaffolding flattened to zero height and grows its Y scale to 1 over one
    /// second.
    /// </summary>
    private IEnumerator ShowScaffolding()
    {
        if (!string.IsNullOrEmpty(scaffoldingUpSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(scaffoldingUpSound, transform.position);
        }

        float animateTimeOffset = Time.time;
        float animateTime = 0.0f;
        float animateDuration = 1.0f;

        Vector3 startScale = new Vector3(1, 0, 1);
        Vector3 endScale = new Vector3(1, 1, 1);

        foreach (GameObject scaffoldingObject in scaffoldingObjects)
        {
            scaffoldingObject.transform.localScale = startScale;
            scaffoldingObject.SetActive(true);
        }

        while (animateTime <= 1.0f)
        {
            yield return null;

            animateTime = (Time.time - animateTimeOffset) / animateDuration;

            foreach (GameObject scaffoldingObject in scaffoldingObjects)
            {
                scaffoldingObject.transform.localScale = Vector3.Lerp(startScale, endScale, animateTime);
            }
        }
    }

    /// <summary>
    /// Shrinks the scaffolding's Y scale from 1 to 0 over one second, then deactivates it.
    /// </summary>
    private IEnumerator HideScaffolding()
    {
        if (!string.IsNullOrEmpty(scaffoldingDownSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(scaffoldingDownSound, transform.position);
        }

        float animateTimeOffset = Time.time;
        float animateTime = 0.0f;
        float animateDuration = 1.0f;

        Vector3 startScale = new Vector3(1, 1, 1);
        Vector3 endScale = new Vector3(1, 0, 1);

        foreach (GameObject scaffoldingObject in scaffoldingObjects)
        {
            scaffoldingObject.transform.localScale = startScale;
        }

        while (animateTime <= 1.0f)
        {
            yield return null;

            animateTime = (Time.time - animateTimeOffset) / animateDuration;

            foreach (GameObject scaffoldingObject in scaffoldingObjects)
            {
                scaffoldingObject.transform.localScale = Vector3.Lerp(startScale, endScale, animateTime);
            }
        }

        foreach (GameObject scaffoldingObject in scaffoldingObjects)
        {
            scaffoldingObject.SetActive(false);
        }
    }

    private IEnumerator CompleteRoofAnimation_Internal(int start, int count)
    {
        // Staggers the runs by index: start divided by the base run size is 0, 1, 2, 3, giving
        // delays of 0, 0.15, 0.3 and 0.45 seconds.
        yield return new WaitForSeconds(0.3f * (start / Mathf.Max(1, roofDatas.Length / 4)) * 0.5f);

        if(roofDatas.Length > start)
        {
            // Every piece in a run starts 20 units above the rest position of the run's first
            // piece.
            Vector3 startPos = roofDatas[start].position + (Vector3.up * 20.0f);
            Quaternion startRot = UnityEngine.Random.rotation;

            int end = start + count;

            for (int i = start; i < end; i++)
            {
                GameObject roofObject = roofObjects[i];
                ConstructionRoofData endData = roofDatas[i];

                float animateTimeOffset = Time.time;
                float animateTime = 0.0f;
                float animateDuration = 0.3f;

                while (animateTime <= 1.0f)
                {
                    yield return null;

                    animateTime = (Time.time - animateTimeOffset) / animateDuration;

                    Vector3 pos = Vector3.Lerp(startPos, endData.position, animateTime);
                    // Called every frame, so a hidden piece becomes visible on its first animated
                    // frame.
                    roofObject.SetActive(true);

                    Quaternion rotation;
                    // The 0.3-second flight spins the piece for its first 60% and then slerps it
                    // from the last spun pose to its rest rotation. At t = 0.8 the slerp factor is
                    // (0.8 - 0.6) / 0.4 = 0.5.
                    if (animateTime >= 0.6f)
                    {
                        // Rotation phase
                        rotation = Quaternion.Slerp(startRot, endData.rotation, (animateTime - 0.6f) / (1.0f - 0.6f));
                    }
                    else
                    {
                        roofObject.transform.Rotate(Vector3.one * Time.deltaTime * 300f);
                        startRot = roofObject.transform.rotation;
                        rotation = startRot;
                    }

                    roofObject.transform.SetPositionAndRotation(pos, rotation);
                }

                if (!string.IsNullOrEmpty(houseSectionLandedSound))
                {
                    // Play landing sound
                    FMODUnity.RuntimeManager.PlayOneShot(houseSectionLandedSound, endData.position);
                }

                // Snaps the piece to its exact baked pose after the last frame of the flight.
                roofObject.transform.SetPositionAndRotation(endData.position, endData.rotation);
            }
        }
    }

    /// <summary>
    /// The server returns early because it already applied the flag in ServerSetRoofComplete.
    /// </summary>
    private void ClientSetRoofComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        bool bComplete = reader.ReadBoolean();
        SetRoofComplete_Internal(bComplete);
    }

    private void SetRoofComplete_Internal(bool bComplete)
    {
        this.bComplete = bComplete;

        Bake();

        // Stops any sequence or drop run still in progress before the new state is applied, so the
        // two never overlap.
        for (int i = 0; i < completeCoroutines.Count; i++)
        {
            StopCoroutine(completeCoroutines[i]);
        }
        completeCoroutines.Clear();

        // When the roof is cleared, every piece goes back to its baked pose and is hidden, ready
        // for the next drop.
        if (!bComplete)
        {
            for (int i = 0; i < roofObjects.Length; i++)
            {
                roofObjects[i].transform.SetPositionAndRotation(roofDatas[i].position, roofDatas[i].rotation);
                roofObjects[i].SetActive(false);
            }
        }
        else
        {
            // When the object is inactive, the flag is still recorded but no animation starts, and
            // the roof pieces stay as they are.
            if (gameObject.activeInHierarchy)
            {
                completeCoroutines.Add(StartCoroutine(CompleteRoofAnimation()));
            }
        }
    }

    public CameraFocusTransition GetCameraFocus()
    {
        return cameraFocus;
    }
}
