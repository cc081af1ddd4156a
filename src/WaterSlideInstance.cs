/*
 * Bundles a collider count, an FMOD event instance and a network behaviour.
 */
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

class WaterSlideInstance
{
    public int colliderCount = 0;
    public FMOD.Studio.EventInstance soundInstance;
    public HawkNetworkBehaviour networkBehaviour;
}
