/*
 * Records the GUIDs of missions completed since the last day change, using the mission manager's
 * callback for every completed mission. When the DayNightCycle reports a new day, it clears the
 * record and refreshes the manager without clearing spawned missions, so missions that depend on
 * the day can spawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldMissionManager_DailyCompletedMissions : MonoBehaviour
{
  HashSet<Guid> missionsCompletedToday = new();
  private WorldMissionManager manager = null;
  private DayNightCycle dayNightCycle = null;

  private void Awake()
  {
    manager = GetComponent<WorldMissionManager>();
    // Read once in Awake; if no instance exists then, day changes are never observed.
    dayNightCycle = DayNightCycle.Instance;
  }

  private void OnEnable()
  {
    if (manager)
    {
      manager.AddCompleteCallback(OnMissionCompleted);
    }

    if (dayNightCycle)
    {
      dayNightCycle.onNextDay += OnNextDay;
    }
  }
  private void OnDisable()
  {
    if (manager)
    {
      manager.RemoveCompleteCallback(OnMissionCompleted);
    }

    if (dayNightCycle)
    {
      dayNightCycle.onNextDay -= OnNextDay;
    }
  }

  private void OnNextDay(int dayNum)
  {
    missionsCompletedToday.Clear();

    // if any missions spawn off time of day
    if (manager)
      manager.Refresh(false);
  }

  private void OnMissionCompleted(WorldMission mission)
  {
    if (mission)
    {
      missionsCompletedToday.Add(mission.GetGuid());
    }
  }

  public bool IsMissionCompletedToday(string missionGuid)
  {
    // A string that does not parse as a GUID returns false instead of throwing.
    return Guid.TryParse(missionGuid, out Guid guid) ? IsMissionCompletedToday(guid) : false;
  }
  public bool IsMissionCompletedToday(Guid missionGuid)
  {
    return missionsCompletedToday.Contains(missionGuid);
  }
}
