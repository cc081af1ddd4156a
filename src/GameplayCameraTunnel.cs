/*
 * Checks every 0.1 s for a tunnel trigger within 0.5 units of the camera and records the tunnel
 * and its ID. Whenever the in-tunnel state flips, it raises onIsInTunnelChanged and starts or
 * fades out a tunnel sound snapshot. Other camera components read the state through IsInTunnel.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class GameplayCameraTunnel : MonoBehaviour
{
	public delegate void IsInTunnelChanged(TunnelTrigger currentTunnel, bool bIsInTunnel);
	public IsInTunnelChanged onIsInTunnelChanged;

	private const float Interval = 0.1f;
	private const float ColliderRadius = 0.5f;

	[EventRef]
	[SerializeField]
	private string inTunnelSound = "event:/Snapshots/Location_Tunnel";
	
	private bool bIsInTunnel = false;
	private byte currentTunnelid = 0;
	private TunnelTrigger currentTunnel = null;
	private float time;
	private LayerMask colliderMask;
	private FMOD.Studio.EventInstance tunnelSoundEvent;
	
	/// <summary>
	/// OverlapSphereNonAlloc fills at most 3 colliders here; any more are not checked.
	/// </summary>
	private Collider[] tunnelColliders = new Collider[3]; // Just 3 should be enough

	private void Awake()
	{
		colliderMask = LayerMask.GetMask("Tunnel");
	}

	private void Update()
	{
		if ((Time.time - time) >= Interval)
		{
			time = Time.time;
			bool bPreviousState = bIsInTunnel;

			int overlappingCount = Physics.OverlapSphereNonAlloc(transform.position, ColliderRadius, tunnelColliders, colliderMask, QueryTriggerInteraction.Collide);

			// State is cleared on each check, so leaving every tunnel resets the ID to 0 and the
			// tunnel to null. The first collider with a TunnelTrigger on itself or a parent wins.
			bIsInTunnel = false;
			currentTunnelid = 0;
			currentTunnel = null;
			for (int i = 0; i < overlappingCount; i++)
			{
				TunnelTrigger cameraTunnel = UnityExtensions.GetComponentElseParent<TunnelTrigger>(tunnelColliders[i]);
				if (cameraTunnel)
				{
					bIsInTunnel = true;
					currentTunnel = cameraTunnel;
					currentTunnelid = cameraTunnel.GetTunnelID();
					break;
				}
			}

			if (bPreviousState != bIsInTunnel) OnIsInTunnelChanged(bIsInTunnel);
		}
	}

	private void OnIsInTunnelChanged(bool bIsInTunnel)
	{
		// Listeners are told before the sound changes, and currentTunnel is null when leaving.
		onIsInTunnelChanged?.Invoke(currentTunnel, bIsInTunnel);

		if (bIsInTunnel)
		{
			if (!tunnelSoundEvent.isValid())
			{
				tunnelSoundEvent = RuntimeManager.CreateInstance(inTunnelSound);
				tunnelSoundEvent.start();
			}
		}
		else
		{
			if (tunnelSoundEvent.isValid())
			{
				tunnelSoundEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				tunnelSoundEvent.release();
				tunnelSoundEvent.clearHandle();
			}
		}
	}

	private void OnDestroy()
	{
		if (tunnelSoundEvent.isValid())
		{
			tunnelSoundEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			tunnelSoundEvent.release();
			tunnelSoundEvent.clearHandle();
		}
	}

	public bool IsInTunnel()
    {
		return bIsInTunnel;
    }

	public byte GetCurrentTunnelID()
    {
		return currentTunnelid;
    }
}
