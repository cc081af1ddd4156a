/*
 * Nineteen sound rooms valued 0 for None to 18 for Generic_4, plus a serializable struct tying one
 * room to an occlusion flag.
 */
using System;
using UnityEngine;

public enum SoundRoom
{
    None,
    Temple_SimonSays,
    PowerPlant,
    Temple_BoulderRun,
    Swimming_Pool,
    Hospital,
    Special_Mine,
    TV_Studio,
    Mountain_Base_UFORoom,
    Mountain_Base_ScienceRoom,
    Science_Lab_Small,
    Generic_1,
    Generic_2,
    Generic_3,
    PowerPlant_Cave,
    Mansion_1,
    Mansion_2,
    IceCreamWorld,
    /// <summary>
    /// Sits apart from Generic_1 to Generic_3, so its value is 18, not 14.
    /// </summary>
    Generic_4,
}

#region PUBLIC_API
[Serializable]
public struct SoundRoomData
{
    public SoundRoom soundRoom;
    public bool bOcclusion;
}
#endregion
