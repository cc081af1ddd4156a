/*
 * Delivery job that makes Unity add a JobMissionTimer alongside it.
 */
using UnityEngine;

[RequireComponent(typeof(JobMissionTimer))]
public class HospitalDeliveryJobMission : DeliveryJobMission
{
    //Empty
}
