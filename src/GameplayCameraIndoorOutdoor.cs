/*
 * Decides every 0.2 s whether the camera is indoors by casting four upward-slanted rays, one along
 * each horizontal axis direction, against the Building and Road layers. Going indoors starts an
 * inside-location sound snapshot and raises onIndoors. Going outdoors ends it and raises
 * onOutdoors. Each happens only when the state changes.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class GameplayCameraIndoorOutdoor : MonoBehaviour
{
	private const float RayInterval = 0.2f;

	public System.Action onIndoors;
	public System.Action onOutdoors;

	[FMODUnity.EventRef]
	[SerializeField]
	private string locationInsideSound = "event:/Snapshots/Location_Inside";

	private int layerMask;
	private FMOD.Studio.EventInstance locationInsideEvent;
	private float rayTime;
	private GameplayCamera gameplayCamera;
	private bool bIndoors;

	private void Awake()
	{
		layerMask = LayerMask.GetMask("Building", "Road");
		gameplayCamera = GetComponent<GameplayCamera>();
	}

	private void PlayLocationInsideEvent()
	{
		if (locationInsideEvent.isValid() || !gameplayCamera) return;

		locationInsideEvent = RuntimeManager.CreateInstance(locationInsideSound);

		FMODUnity.StudioListener studioListener = gameplayCamera.GetStudioListener();
		// The mask limits the snapshot to this camera's listener; for example, listener number 2
		// gives a mask of 4.
		if (studioListener) locationInsideEvent.setListenerMask(1u << studioListener.ListenerNumber);

		locationInsideEvent.start();
	}

	private void StopLocationInsideEvent()
	{
		if (!locationInsideEvent.isValid()) return;

		// Triggering the cue lets the event continue past its sustain point rather than stopping
		// it outright, before the handle is released.
		locationInsideEvent.triggerCue();
		locationInsideEvent.release();
		locationInsideEvent.clearHandle();
	}

    private void Update()
    {
		if ((Time.time - rayTime) >= RayInterval)
		{
			rayTime = Time.time;
			Vector3 pos = transform.position;
			// bool.GetHashCode is 1 for true and 0 for false, so the product is non-zero only when
			// all four rays hit something. One open direction counts as outdoors.
			if ((!!Physics.Raycast(pos, new Vector3(+1.0f, +0.6f, 0.0f), Mathf.Infinity, layerMask, QueryTriggerInteraction.Ignore)).GetHashCode() * 
				(!!Physics.Raycast(pos, new Vector3(-1.0f, +0.6f, 0.0f), Mathf.Infinity, layerMask, QueryTriggerInteraction.Ignore)).GetHashCode() * 
				(!!Physics.Raycast(pos, new Vector3(0.0f, +0.6f, +1.0f), Mathf.Infinity, layerMask, QueryTriggerInteraction.Ignore)).GetHashCode() * 
				(!!Physics.Raycast(pos, new Vector3(0.0f, +0.6f, -1.0f), Mathf.Infinity, layerMask, QueryTriggerInteraction.Ignore)).GetHashCode() != 0)
			{
				if (!bIndoors)
				{
					bIndoors = true;
					OnIndoors();
				}
			}
			else
			{
				if (bIndoors)
				{
					bIndoors = false;
					OnOutdoors();
				}
			}
		}
	}

	private void OnIndoors()
    {
		PlayLocationInsideEvent();
		onIndoors?.Invoke();
	}

	private void OnOutdoors()
    {
		StopLocationInsideEvent();
		onOutdoors?.Invoke();
	}

	private void OnDestroy()
	{
		if (locationInsideEvent.isValid())
		{
			locationInsideEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			locationInsideEvent.release();
			locationInsideEvent.clearHandle();
		}
	}

	public bool IsIndoors()
    {
		return bIndoors;
    }
}
