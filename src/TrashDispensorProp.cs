/*
 * Makes a trash prop a networked dynamic object and exposes that object's network handle to
 * others, such as the cog that destroys props on contact. Once the network object starts, the prop
 * subscribes to its destroy event.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(ResetTransform))]
[RequireComponent(typeof(NetworkPrefab))]
[RequireComponent(typeof(DynamicObject))]
public class TrashDispensorProp : MonoBehaviour
{
	private void Awake()
	{
		dynamicObject = GetComponent<DynamicObject>();
		networkPrefab = GetComponent<NetworkPrefab>();
		resetPropTransform = GetComponent<ResetTransform>();

		// Registered in Awake so the callback is in place before the network object starts.
		dynamicObject.networkStart.AddCallback(NetworkStarted);
	}

	private void NetworkStarted(HawkNetworkObject networkObject)
	{
		// The destroy subscription needs the network object, which exists only once networking has
		// started.
		dynamicObject.networkObject.onDestroy.AddCallback(OnNetworkDestory);
	}

	private void Update()
	{
		if (!dynamicObject)
		{
			return;
		}
	}

	private void UpdateReset()
	{
		if (!resetPropTransform)
		{
			return;
		}

		var timeStamp = Time.time;
		// Resets once at least 60 seconds have passed since resetTime. With resetTime left at 0,
		// that is any time after the first minute of play.
		if (timeStamp - resetTime >= RESET_TIME_DIRTY)
		{
			resetPropTransform.ResetTransformToOrignal();
		}
	}

	private void OnNetworkDestory(HawkNetworkObject networkObject)
	{
	}

	/// <summary>
	/// Returns null when the DynamicObject is gone, so callers use a null-conditional call, as the
	/// cog does.
	/// </summary>
	public HawkNetworkObject GetNetworkObject()
	{
		if (!dynamicObject)
		{
			return null;
		}
		return dynamicObject.networkObject;
	}

	private DynamicObject dynamicObject;
	private NetworkPrefab networkPrefab;

	private ResetTransform resetPropTransform;
	private float resetTime = 0f;
	private const float RESET_TIME_DIRTY = 60f;
}
