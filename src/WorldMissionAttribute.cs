/*
 * Property attribute restricting which WorldMission objects fit a field to the types given in its
 * constructor.
 */
using System;
using UnityEngine;

public class WorldMissionAttribute : PropertyAttribute {
    private Type[] missionOverrideTypes;

    public WorldMissionAttribute(params Type[] missionOverrideTypes) {
        this.missionOverrideTypes = missionOverrideTypes;
    }

    /// <summary>
    /// Null or empty lists accept every mission. Otherwise each listed type must be the mission's
    /// runtime type or derive from it, so a Base mission passes a Derived entry but a Derived
    /// mission fails a Base entry.
    /// </summary>
    public bool IsCorrectType(WorldMission worldMission) {
        if (missionOverrideTypes != null) {
            Type missionType = worldMission.GetType();
            for (var i = 0; i < missionOverrideTypes.Length; i++) {
                if (!missionType.IsAssignableFrom(missionOverrideTypes[i])) {
                    return false;
                }
            }
        }
        return true;
    }
}
