/*
 * Tracks a mission to find four scientists, stored as bit flags in MissionFindScientistsData
 * together with an intro flag and a leader flag. Found and PlayedIntro each update the data and
 * save. Either one completes the mission once all four scientists are found and the intro has
 * played, so the two can happen in any order. OnMissionCheck drives the minimap icon and one star
 * marker per scientist from these flags. Completion gives the outfit reward to each local player
 * controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

[Serializable]
public class MissionFindScientistsData : WorldMissionSaveData
{
    public FindScientistsType foundScientists;

    public bool bIntro;

    public bool bLeaderInitial;

    public void Found(FindScientistsType found)
    {
        // OR adds the given flags; adding a flag that is already set leaves the mask unchanged.
        foundScientists |= found;
    }

    public void Unfound(FindScientistsType found)
    {
        // Clears only the given flags. With Scientist_1 and Scientist_2 set, Unfound(Scientist_2)
        // leaves only Scientist_1.
        foundScientists &= ~found;
    }

    public bool HasFound(FindScientistsType scientistsType)
    {
        // True if any flag of the argument is set, so a combined argument means "any of them", not
        // "all of them".
        return (foundScientists & scientistsType) != 0;
    }

    public bool HasFoundThemAll()
    {
        // Each scientist is tested on its own, so all four flags must be set; three out of four
        // returns false.
        return
            (foundScientists & FindScientistsType.Scientist_1) != 0 &&
            (foundScientists & FindScientistsType.Scientist_2) != 0 &&
            (foundScientists & FindScientistsType.Scientist_3) != 0 &&
            (foundScientists & FindScientistsType.Scientist_4) != 0;
    }

    public int GetFoundCount()
    {
        // Counts the set bits by testing the low bit and shifting right. For example, binary 1011
        // counts 1 + 1 + 0 + 1 = 3. Every set bit in the value is counted, not just the four
        // scientist flags.
        int remainingBits = (int)foundScientists;
        int count = 0;
        while (remainingBits != 0)
        {
            count += remainingBits & 1;
            remainingBits >>= 1;
        }
        return count;
    }
}

public class WorldMissionWobblyIslandFindScientists : WorldMission
{
    public Action<FindScientistsType> onFoundUpdated;

    [SerializeField]
    private RewardClothesData scientistOutfitReward;

    [SerializeField]
    private MinimapIcon minimapIcon_FindScientists;

    [SerializeField]
    private MissionShowGUID scientist1Star;

    [SerializeField]
    private MissionShowGUID scientist2Star;

    [SerializeField]
    private MissionShowGUID scientist3Star;

    [SerializeField]
    private MissionShowGUID scientist4Star;

    [SerializeField]
    private LocalizedString findScientistTask;

    private MissionFindScientistsData missionData = new MissionFindScientistsData();

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();
        if (minimapIcon_FindScientists)
        {
            // The icon is hidden before the intro and after everyone is found. In between it is
            // shown and the mission is started.
            if (!HasPlayedIntro() || HasFoundThemAll())
            {
                minimapIcon_FindScientists.SetGlobalVisible(bGlobalVisible: false);
            }
            else
            {
                minimapIcon_FindScientists.SetGlobalVisible(bGlobalVisible: true);
                StartMissionIfNotAlready(bPromptPlayer: true);
            }
        }
        if (scientist1Star)
        {
            // Each star is shown only after the leader step and until its scientist is found.
            // Passing this as the owner ties the visibility request to this mission.
            scientist1Star.SetVisible(this, HasLeaderInitial() && !HasFound(FindScientistsType.Scientist_1));
        }
        if (scientist2Star)
        {
            scientist2Star.SetVisible(this, HasLeaderInitial() && !HasFound(FindScientistsType.Scientist_2));
        }
        if (scientist3Star)
        {
            scientist3Star.SetVisible(this, HasLeaderInitial() && !HasFound(FindScientistsType.Scientist_3));
        }
        if (scientist4Star)
        {
            scientist4Star.SetVisible(this, HasLeaderInitial() && !HasFound(FindScientistsType.Scientist_4));
        }
    }

    protected override void OnStartMission()
    {
        base.OnStartMission();
        // On start, listeners receive the saved mask so that any display matches progress loaded
        // from the save.
        onFoundUpdated?.Invoke(missionData.foundScientists);
    }

    protected override void OnCompleteMission(bool bPreviousCompleted)
    {
        base.OnCompleteMission(bPreviousCompleted);
        if (scientistOutfitReward != null)
        {
            List<PlayerController> localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
            for (int i = 0; i < localPlayerControllers.Count; i++)
            {
                scientistOutfitReward.RewardLocal(localPlayerControllers[i]);
            }
        }
    }

    public void PlayedIntro()
    {
        // The flag is set and saved on every call, not only the first.
        missionData.bIntro = true;
        SaveMission();
        StartMissionIfNotAlready(bPromptPlayer: true);
        // If every scientist was found before the intro played, completion happens here instead of
        // in Found.
        if (missionData.HasFoundThemAll() && missionData.bIntro)
        {
            CompleteMission();
        }
    }

    public void Found(FindScientistsType scientistsType)
    {
        // A scientist who is already found is ignored, so no event, save or completion check runs.
        if (!missionData.HasFound(scientistsType))
        {
            missionData.Found(scientistsType);
            onFoundUpdated?.Invoke(missionData.foundScientists);
            SaveMission();
            // Finding the last scientist completes the mission only if the intro has already
            // played; otherwise PlayedIntro completes it later.
            if (missionData.HasFoundThemAll() && HasPlayedIntro())
            {
                CompleteMission();
            }
        }
    }

    public bool HasFoundThemAll()
    {
        return missionData.HasFoundThemAll();
    }

    public void LeaderInitial()
    {
        // The leader flag is set and saved once; repeated calls do nothing.
        if (!missionData.bLeaderInitial)
        {
            missionData.bLeaderInitial = true;
            SaveMission();
        }
    }

    public bool HasFound(FindScientistsType scientistsType)
    {
        return missionData.HasFound(scientistsType);
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return missionData;
    }

    public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
    {
        base.GetMissionTasks(outMissionTasks);
        if (HasPlayedIntro())
        {
            // The task is marked done when all four are found, and the found count is passed as
            // its progress value, e.g. 3 after three finds.
            outMissionTasks.Add(new WorldMissionTask(findScientistTask, bTaskHeading:false, HasFoundThemAll(),missionData.GetFoundCount()));
        }
    }

    public FindScientistsType GetFoundScientists()
    {
        return missionData.foundScientists;
    }

    public bool HasPlayedIntro()
    {
        return missionData.bIntro;
    }

    public bool HasLeaderInitial()
    {
        return missionData.bLeaderInitial;
    }
}
