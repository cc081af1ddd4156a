/*
 * Serializable save record for one mission: boolean progress flags and two integer counters on a
 * WorldMissionSaveData subclass, so the mission save system can persist them with the rest of the
 * mission state.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.UI;

[Serializable]
public class MissionJellyManBasementData : WorldMissionSaveData
{
    public bool bUnlockedBasement;

    public bool bBasementIntro;

    public bool bPlacedAllWheels;

    public bool bPlacedWheelsDialogPlayed;

    public bool bEngineRoomIntro;

    public bool bHasPlacedEngine;

    public int jellysDeliveredCount;

    public bool bJellysDeliveredDialog;

    public int jellysDeliveredInConveyor;

    public bool bPostJellyDeliveredInConveyorComplete;

    public bool bIsJellyCarBuilt;

    public bool bHasPlacedSteeringWheel;
}
