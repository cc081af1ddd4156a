/*
 * Reports every networked object that enters this collider, or whose parent is networked, to the
 * assigned delivery mission; nothing is reported until SetDeliveryMission has been called.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class DeliveryEndpointTrigger : MonoBehaviour
{
    private DeliveryJobMission jobMission;

    private void OnTriggerEnter(Collider other)
    {
        HawkNetworkBehaviour comp = other.gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (comp != null)
        {
            if (jobMission)
            {
                jobMission.OnItemDelivered(comp);
            }
        }
    }

    public void SetDeliveryMission(DeliveryJobMission jobMission)
    {
        this.jobMission = jobMission;
    }
}
