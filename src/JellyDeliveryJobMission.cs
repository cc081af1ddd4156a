/*
 * Jelly delivery job that inherits all of DeliveryJobMission's behaviour unchanged.
 */
using UnityEngine;

public class JellyDeliveryJobMission : DeliveryJobMission
{
    //Empty
}
