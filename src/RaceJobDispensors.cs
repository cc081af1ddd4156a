/*
 * Race dispensors for ground, air and sea races, all of which hand out the same race mission type.
 */
using UnityEngine;
using HawkNetworking;
using UnityEngine.Serialization;

public abstract class RaceJobDispensor : JobDispensor<RaceJobMission>
{
}

public class RaceGroundJobDispensor : RaceJobDispensor
{
}

public class RaceAirJobDispensor : RaceJobDispensor
{
}

public class RaceSeaJobDispensor : RaceJobDispensor
{
}
