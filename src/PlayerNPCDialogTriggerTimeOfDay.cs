using UnityEngine;

/// <summary>
/// Overrides PlayerNPCDialogTrigger to do time restricted triggered dialog
/// </summary>
public class PlayerNPCDialogTriggerTimeOfDay : PlayerNPCDialogTrigger
{
    [SerializeField, DayNightCycleTime] private float fromTime;
    [SerializeField, DayNightCycleTime] private float toTime;

    /// <summary>
    /// Is it allowed to play dialog
    /// </summary>
    /// <returns></returns>
    public override bool IsAllowedToPlay()
    {
        // A DayNightCycle instance is also required; without one this trigger never plays.
        return base.IsAllowedToPlay() && DayNightCycle.Instance && DayNightCycle.Instance.IsBetweenTwoTime(fromTime, toTime);
    }
}
