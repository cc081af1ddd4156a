/*
 * Lets players choose one of three science liquids by pulling a lever, and shows the choice on a
 * screen mesh with a sound. When a large container arrives while the machine is idle, the machine
 * gives the container the selected liquid and tints it. It then plays that liquid's particle and
 * fills the container over the particle's duration. Lever input updates the selection locally on
 * each peer, while SetSelectedScience is the server path that broadcasts it. IsDone reports
 * whether a fill coroutine is running, which gates Arrive.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One entry per liquid, looked up with Array.Find by its scienceLiquid field. If two entries share
/// a liquid, the first one wins.
/// </summary>
[Serializable]
public class ScienceLiquidData
{
    public ScienceLiquid scienceLiquid;

    public BaseParticle baseParticle;

    public Color liquidColor;

    public Mesh displayMesh;
}

public class MountainBaseLiquidMachine : MountainBaseScienceMachineBit
{
    private byte RPC_CLIENT_PLAY_STAGE;
    private byte RPC_CLIENT_SET_SELECTED;

	[SerializeField]
	private ScienceLiquidData[] liquidDatas;

    [SerializeField]
    private MeshFilter screenMeshFilter;

    [SerializeField]
    private Transform indicatorTransform;

    [SerializeField]
    private Transform startIndicatorTransform;

    [SerializeField]
    private Transform endIndicatorTransform;

    [SerializeField]
    private LeverBox leverBox;

    [SerializeField]
    [EventRef]
    private string screenChangeSound;

    /// <summary>
    /// Holds the enum's default value until the lever or an RPC changes it. Start pushes it to the
    /// screen.
    /// </summary>
    private ScienceLiquid selectedLiquid;

	private Coroutine coroutine;

    private Vector3 levelBoxStart;

    protected override void Awake()
    {
        base.Awake();
        // The lever handler changes the selection without sending an RPC, so each peer derives it
        // from its own lever state.
        leverBox.onPullAmountChanged += OnPullAmountChanged;
    }

	protected override void Start()
	{
		base.Start();
        SetSelectedScience_Internal(selectedLiquid);
    }

    private void OnPullAmountChanged(float amount)
    {
        // Vector3.Lerp clamps the amount to 0..1, so the indicator always stays between the start
        // and end markers.
        indicatorTransform.position = Vector3.Lerp(startIndicatorTransform.position, endIndicatorTransform.position, amount);
        ScienceLiquid newSelectedLiquid;
        // The first matching branch wins. For example, 0.2 and 0.33 give Orange, 0.5 and 0.66 give
        // Purple, and 0.7 gives Red.
        if (amount <= 0.33f)
        {
            newSelectedLiquid = ScienceLiquid.Orange;
        }
        else if (amount >= 0.33f && amount <= 0.66f)
        {
            newSelectedLiquid = ScienceLiquid.Purple;
        }
        else
        {
            newSelectedLiquid = ScienceLiquid.Red;
        }

        // Skipping unchanged selections keeps the screen sound from replaying on every small lever
        // movement.
        if (selectedLiquid != newSelectedLiquid)
        {
            SetSelectedScience_Internal(newSelectedLiquid);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_STAGE = networkObject.RegisterRPC(ClientPlayStage);
        RPC_CLIENT_SET_SELECTED = networkObject.RegisterRPC(ClientSetSelected);
    }

	public override void Arrive(MountainBaseScienceLargeContainer container)
	{
		// While a fill coroutine runs, a newly arrived container is ignored and keeps its current
		// liquid.
		if (!IsDone())
		{
			return;
		}

		// The liquid is set before filling, so the container gets it even when no data entry or
		// particle matches.
		container.SetScienceLiquid(selectedLiquid);
		// Storing the coroutine makes IsDone false until WaitTillFilled clears it.
		coroutine = StartCoroutine(WaitTillFilled(container));
	}

	private IEnumerator WaitTillFilled(MountainBaseScienceLargeContainer container)
	{
        // Particle playback goes through this RPC rather than a direct call, and the liquid
        // travels as a byte.
        networkObject.SendRPC(RPC_CLIENT_PLAY_STAGE, RPCRecievers.All, (byte)selectedLiquid);
        if (liquidDatas != null)
        {
            ScienceLiquidData liquidData = Array.Find(liquidDatas, x => x.scienceLiquid == selectedLiquid);
            if (liquidData != null)
            {
                container.SetColor(liquidData.liquidColor);

                BaseParticle particle = liquidData.baseParticle;
                if (particle)
                {
                    // Example: with a 3 s particle, the machine waits 0.5 s, fills over the
                    // remaining 2.5 s, then waits 2.5 s, so it is done about 3 s after arrival.
                    float timeInSeconds = particle.GetLongestDuration();
                    yield return new WaitForSeconds(0.5f);
                    container.SetFilled(true, timeInSeconds - 0.5f, 1.0f/3.0f);
                    yield return new WaitForSeconds(timeInSeconds - 0.5f);
                }
            }
        }

        // Reached after one frame when no data or particle matches, so IsDone becomes true without a
        // fill.
        yield return null;
        // Clearing the field is what makes IsDone true again.
        coroutine = null;
	}

	private void ClientPlayStage(HawkNetReader reader, HawkRPCInfo info)
	{
        // The byte matches the cast used when sending from WaitTillFilled.
        ScienceLiquid playLiquid = (ScienceLiquid)reader.ReadByte();

        if (liquidDatas != null)
        {
            // An unmatched liquid or a missing particle plays nothing.
            ScienceLiquidData liquidData = Array.Find(liquidDatas, x => x.scienceLiquid == playLiquid);
            if (liquidData != null)
            {

                BaseParticle particle = liquidData.baseParticle;
                if (particle)
                {
                    particle.Play();
                }
            }
        }
    }

    private void ClientSetSelected(HawkNetReader reader, HawkRPCInfo info)
    {
        // Already set on the server, we don't need to do anything
        if (networkObject.IsServer())
        {
            return;
        }

        SetSelectedScience_Internal((ScienceLiquid)reader.ReadByte());
    }

    public void SetSelectedScience(ScienceLiquid selectedLiquid)
    {
        // Calls on clients or before networking starts are ignored.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // An unchanged selection sends no RPC and plays no sound.
        if (this.selectedLiquid == selectedLiquid)
        {
            return;
        }

        // Sending before applying locally is harmless because the handler returns early on the
        // server.
        networkObject.SendRPC(RPC_CLIENT_SET_SELECTED, true, (RPCRecievers)7, (byte)selectedLiquid);
        SetSelectedScience_Internal(selectedLiquid);
    }

    private void SetSelectedScience_Internal(ScienceLiquid selectedLiquid)
    {
        this.selectedLiquid = selectedLiquid;
        if (screenMeshFilter)
        {
			// Without a matching entry, the mesh stays as it was but the change sound still plays.
			ScienceLiquidData liquidData = Array.Find(liquidDatas, x => x.scienceLiquid == selectedLiquid);
			if (liquidData != null)
			{
                screenMeshFilter.sharedMesh = liquidData.displayMesh;

            }
            RuntimeManager.PlayOneShot(screenChangeSound, screenMeshFilter.transform.position);
        }
    }

	/// <summary>
	/// True when no fill is in progress.
	/// </summary>
	public override bool IsDone()
	{
		return coroutine == null;
	}
}
