/*
 * Sets the siren animator's bSirenOn flag to follow the road vehicle's horn state, subscribing at
 * network start.
 */
using UnityEngine;
using HawkNetworking;

public class PlayerVehicleFBI : HawkNetworkSubBehaviour
{
	[SerializeField]
	private Animator sirenAnimator;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		GetComponent<PlayerVehicleRoad>().onHornStateChanged.AddCallback(OnHornStateChanged);
	}

	private void OnHornStateChanged(bool bHornOn)
	{
		if (sirenAnimator)
		{
			sirenAnimator.SetBool("bSirenOn", bHornOn);
		}
	}
}
