using HawkNetworking;
using UnityEngine;

/// <summary>
/// Simple MonoBehaviors that destroys an object after a delay only when we are a server.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class DestroyAfter : MonoBehaviour
{
	[SerializeField]
	private float seconds = 1f;

	private void Awake()
	{
		HawkNetworkBehaviour networkBehaviour = GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			// Waits for the network post step so the server check has a network object to query.
			networkBehaviour.networkPost.AddCallback(NetworkPost);
		}
	}

	private void NetworkPost(HawkNetworkObject networkObject)
	{
		if (networkObject.IsServer())
		{
			// Only the server destroys; clients follow through the network object.
			networkObject.Destroy(seconds);
		}
	}
}
