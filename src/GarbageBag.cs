/*
 * Exposes the DynamicObject required on the same object, cached in Awake, as both its network
 * behaviour and its network object.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class GarbageBag : MonoBehaviour
{
	private DynamicObject dynamicObject = null;

	private void Awake()
	{
		dynamicObject = GetComponent<DynamicObject>();
	}

	public HawkNetworkBehaviour GetNetworkBehaviour()
	{
		return dynamicObject;
	}

	public HawkNetworkObject GetNetworkObject()
	{
		// Dereferences the cached component, so it fails if called before Awake.
		return dynamicObject.networkObject;
	}
}
