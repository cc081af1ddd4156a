/*
 * Furniture delivery job that adds nothing to DeliveryJobMission's behaviour.
 */
using UnityEngine;

public class FurnitureDeliveryJobMission : DeliveryJobMission
{
    //Empty
}
