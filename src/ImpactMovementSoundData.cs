/*
 * Holds two FMOD event references as strings, one for impacts and one for movement.
 */
using FMODUnity;
using System;
using UnityEngine;

[Serializable]
public struct ImpactMovementSoundData
{
    [SerializeField]
    [EventRef]
    public string impactSound;

    [SerializeField]
    [EventRef]
    public string moveSound;
}
