/*
 * On the server only, gives the vehicle a random primary colour at Start, which SetPrimaryColour
 * then sends to clients or holds until the network object starts.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(PlayerVehicleCustomizeColour))]
[DisallowMultipleComponent]
public class PlayerVehicleCustomizeColourRnd : MonoBehaviour
{
	private void Start()
	{
		if (HawkNetworkManager.DefaultInstance.IsServer())
        {
			PlayerVehicleCustomizeColour colour = GetComponent<PlayerVehicleCustomizeColour>();
			if (colour)
			{
				colour.RndPrimaryColour();
			}
		}
	}
}
