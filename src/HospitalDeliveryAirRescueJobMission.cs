/*
 * Air-rescue variant of the hospital delivery job, with no added behaviour.
 */
using UnityEngine;

public class HospitalDeliveryAirRescueJobMission : HospitalDeliveryJobMission
{
    //Empty
}
