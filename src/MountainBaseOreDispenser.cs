/*
 * Lets players choose an ore by turning a wheel, then pours that ore into a container that arrives
 * at this stage. NetworkStart leaves the component enabled only on the server, so only the server
 * polls the wheel in Update. Each 90 degree turn steps the selection forward or back. The server
 * sends the new index to clients, and each side updates the screen mesh, plays a sound and slerps
 * this transform to the ore's yaw. On Arrive, the ore is written into the container and a stage
 * coroutine locks the wheel, pours and fills the container, then frees the wheel. IsDone reports
 * when that coroutine has ended.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MountainBaseOreDispenser : MountainBaseScienceMachineBit
{
	[SerializeField][EventRef] private string rotateSmallSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_Stg2_SpinWheelClunk";
	[SerializeField][EventRef] private string rotateSound;
	[SerializeField] private ScienceOreData[] oreDatas;
    [SerializeField] private MeshFilter screenMeshFilter;
	[SerializeField] private string playerWheelGuidStr;
	[SerializeField][EventRef] private string screenChangeSound;

	private const float TimeInterval = 0.1f;

	private byte RPC_CLIENT_SET_SELECTED_ORE;
	private byte RPC_CLIENT_PLAY_ORE;

	private Guid playerWheelGuid = Guid.Empty;
	private float time;
	private int oreSelectedIndex;
	private Quaternion wheelPreviousRotation;
	private Transform wheelTransform;
	private Coroutine rotateOreCoroutine;
    private Coroutine stageCoroutine;

	protected override void Awake()
	{
		base.Awake();

		// When parsing fails, TryParse leaves the Guid as Guid.Empty.
		Guid.TryParse(playerWheelGuidStr, out playerWheelGuid);
	}

	protected override void Start()
	{
		base.Start();

		// Brings the screen and rotation in line with the starting index on every peer. This also
		// plays the screen-change sound once.
		OnSelectedChanged();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_SELECTED_ORE = networkObject.RegisterRPC(ClientSetSelectedOre);
		RPC_CLIENT_PLAY_ORE = networkObject.RegisterRPC(ClientPlayOre);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		enabled = networkObject.IsServer();
	}

	private void OnEnable()
	{
		if (UnitySingleton<GUIDComponentManager>.Instance)
		{
			// The wheel may already be registered, so it is picked up here. The callback below
			// covers a wheel that is assigned later.
			GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(playerWheelGuid);
			if (component)
			{
				OnPlayerWheelAssigned(component);
			}

			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(playerWheelGuid, OnPlayerWheelAssigned);
		}
	}

	private void OnDisable()
	{
		if (UnitySingleton<GUIDComponentManager>.InstanceExists)
		{
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(playerWheelGuid, OnPlayerWheelAssigned);
		}
	}

	private void OnPlayerWheelAssigned(GUIDComponent component)
	{
		// Sets the baseline yaw that later turns are measured from.
		wheelPreviousRotation = component.transform.rotation;
		wheelTransform = component.transform;
	}

	private void Update()
	{
		// Samples the wheel at most every 0.1 s instead of every frame.
		if ((Time.time - time) >= TimeInterval)
		{
			time = Time.time;

			if (!wheelTransform)
			{
				return;
			}

			// DeltaAngle gives the signed shortest difference. For example, a baseline of 10 and a
			// current yaw of 105 give 95, which steps to the next ore. Resetting the baseline
			// means a further step needs another 90 degrees.
			float delta = Mathf.DeltaAngle(wheelPreviousRotation.eulerAngles.y, wheelTransform.eulerAngles.y);
			if (Mathf.Abs(delta) >= 90f)
			{
				wheelPreviousRotation = wheelTransform.rotation;

				if (Mathf.Sign(delta) >= 0f)
				{
					NextOre();
				}
				else
				{
					PreviousOre();
				}
			}
		}
	}

	private IEnumerator RotateOreTransfrom()
	{
		float startTime = Time.time;
		float inTime = 0f;

		Quaternion startRotation = transform.localRotation;
		Vector3 localRotation = transform.localEulerAngles;
		// Only the yaw changes, to the ore's configured yAngle. The x and z angles stay as they
		// are.
		Quaternion endRotation = Quaternion.Euler(localRotation.x, oreDatas[oreSelectedIndex].yAngle, localRotation.z);

		if (!string.IsNullOrEmpty(rotateSound))
		{
			RuntimeManager.PlayOneShot(rotateSound, transform.position);
		}

		if (!string.IsNullOrEmpty(rotateSmallSound) && wheelTransform)
		{
			RuntimeManager.PlayOneShot(rotateSmallSound, wheelTransform.position);
		}

		// Runs over one second. Slerp clamps t, so a final step past 1 lands exactly on the end
		// rotation.
		while (inTime <= 1f)
		{
			yield return null;

			inTime = (Time.time - startTime) / (1f);

			transform.localRotation = Quaternion.Slerp(startRotation, endRotation, inTime);
		}

		// StageCoroutine polls this field going null to know the rotation has finished.
		rotateOreCoroutine = null;
	}

	private void NextOre()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// Wraps around: with three ores, index 2 steps to 0.
		oreSelectedIndex++;
		if (oreSelectedIndex >= oreDatas.Length)
		{
			oreSelectedIndex = 0;
		}
		// Clients apply this through ClientSetSelectedOre. The server ignores its own copy there
		// and applies the change through the direct call below.
		networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_ORE, true, RPCRecievers.ClientsIncludingSelf, (byte)oreSelectedIndex);
		OnSelectedChanged();
	}

	private void PreviousOre()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		oreSelectedIndex--;
		if (oreSelectedIndex < 0)
		{
			oreSelectedIndex = oreDatas.Length - 1;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_ORE, true, RPCRecievers.ClientsIncludingSelf, (byte)oreSelectedIndex);
		OnSelectedChanged();
	}

	private void OnSelectedChanged()
	{
		if (screenMeshFilter)
		{
			// An out-of-range index leaves the mesh unchanged, but the sound below still plays.
			if (oreSelectedIndex >= 0 && oreSelectedIndex < oreDatas.Length)
			{
				screenMeshFilter.sharedMesh = oreDatas[oreSelectedIndex].screenMesh;
			}
            RuntimeManager.PlayOneShot(screenChangeSound, screenMeshFilter.transform.position);
		}

		RotateOre();
	}

	private void RotateOre()
	{
		// Stopping a running rotation means the new one starts from the current, partly turned
		// orientation.
		if(rotateOreCoroutine != null)
		{
			StopCoroutine(rotateOreCoroutine);
		}

		rotateOreCoroutine = StartCoroutine(RotateOreTransfrom());
	}

    public override void Arrive(MountainBaseScienceLargeContainer container)
	{
        // The ore is stored on the container at the moment of arrival, before any rotation or pour
        // happens.
        container.SetScienceOre(oreDatas[oreSelectedIndex].scienceOre);
        if (stageCoroutine != null)
        {
            StopCoroutine(stageCoroutine);
        }
        stageCoroutine = StartCoroutine(StageCoroutine(container));
    }

    private IEnumerator StageCoroutine(MountainBaseScienceLargeContainer container)
	{
		// Records the arrival ore so that a wheel turn during the wait can be undone below.
		int oreIndex = oreSelectedIndex;

		while (rotateOreCoroutine != null)
		{
			yield return null;
		}

		if (wheelTransform)
		{
			Rigidbody wheelRb = wheelTransform.GetComponent<Rigidbody>();
			if (wheelRb)
			{
				// Made kinematic so physics no longer moves the wheel while the pour is in
				// progress.
				wheelRb.isKinematic = true;
			}
		}

		// Returns the selection to the ore recorded on arrival so the pour matches the container.
		if (oreSelectedIndex != oreIndex)
		{
			oreSelectedIndex = oreIndex;
			networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_ORE, true, RPCRecievers.ClientsIncludingSelf, (byte)oreSelectedIndex);
			OnSelectedChanged();
			// Waits for the rotation back to the recorded ore before pouring.
			while (rotateOreCoroutine != null)
			{
				yield return null;
			}
		}

		ScienceOreData scienceOreData = oreDatas[oreSelectedIndex];
		if (scienceOreData != null && scienceOreData.particle)
		{
			PlaySelectedOre();

			// Example: a 4 s particle waits 1 s, then fills the container over 3 s to one third of
			// its height, then waits those 3 s. Without a particle, the wheel is unlocked at once.
			float duration = scienceOreData.particle.GetLongestDuration();
			yield return new WaitForSeconds(1f);
			container.SetFilled(true, duration - 1, (1f / 3f));
			yield return new WaitForSeconds(duration - 1);
		}

        if (wheelTransform)
        {
            Rigidbody rb = wheelTransform.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = false;
            }
        }

        // Setting this to null makes IsDone return true.
        stageCoroutine = null;
    }

	private void PlaySelectedOre()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// The server plays its own effect directly below, and ClientPlayOre skips the server.
		networkObject.SendRPC(RPC_CLIENT_PLAY_ORE, RPCRecievers.AllClients, (byte)oreSelectedIndex);
		PlayOre_Internal(oreSelectedIndex);
	}

	private void PlayOre_Internal(int oreIndex)
	{
		if (oreIndex < 0 || oreIndex >= oreDatas.Length)
		{
			return;
		}

		ScienceOreData scienceOreData = oreDatas[oreIndex];
		if (scienceOreData != null && scienceOreData.particle)
		{
			scienceOreData.particle.Play();
		}
	}

	private void ClientPlayOre(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server has already played the effect locally in PlayOre_Internal.
		if (networkObject.IsServer())
		{
			return;
		}

		int oreIndex = reader.ReadByte();
		PlayOre_Internal(oreIndex);
    }

    private void ClientSetSelectedOre(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		// The index is sent as a single byte, matching the senders' casts.
		oreSelectedIndex = reader.ReadByte();
		OnSelectedChanged();
	}

    public override bool IsDone()
    {
        return stageCoroutine == null;
    }
}
