/*
 * Lets the dispensor on the same object hand out jobs only inside a day-night time window. On the
 * server, NetworkPost first switches the dispensor off. After that, each time update checks
 * whether the cycle lies between start and end, and it sends a change only when the result differs
 * from the last value sent. NetworkStart runs one check and subscribes to updates, and OnDestroy
 * unsubscribes.
 */
using UnityEngine;
using HawkNetworking;

public class JobDispensorEnableTimeOfDay : HawkNetworkSubBehaviour
{
    [Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight"), SerializeField, DayNightCycleTimeAttribute]
    private float timeOfDayStart;

    [Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight"), SerializeField, DayNightCycleTimeAttribute]
    private float timeOfDayEnd;

    private JobDispensorBehaviour jobDispensor;
    private DayNightCycle dayNightCycle;
    /// <summary>
    /// Starts false to match the disable sent in NetworkPost, so the first update inside the window
    /// is what enables dispensing.
    /// </summary>
    private bool bServerSetAllowed = false;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle)
        {
            OnDayNightTimeUpdated(dayNightCycle.GetTimeOfDay());
            dayNightCycle.onDayNightTimeUpdated += OnDayNightTimeUpdated;
        }
    }
    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            jobDispensor = GetComponent<JobDispensorBehaviour>();
            if (jobDispensor)
            {
                jobDispensor.SetServerAllowedDispenseJob(this, false);
            }
        }
    }
    private void OnDayNightTimeUpdated(float timeOfDay)
    {
        // The timeOfDay argument is ignored; the window check asks the cycle directly.
        bool bAllowed = dayNightCycle.IsBetweenTwoTime(timeOfDayStart, timeOfDayEnd);

        // jobDispensor is assigned only on the server, so clients never change the permission.
        if (jobDispensor != null && bServerSetAllowed != bAllowed)
        {
            bServerSetAllowed = bAllowed;
            jobDispensor.SetServerAllowedDispenseJob(this, bAllowed);
        }
    }
    void OnDestroy()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
        }
    }
}
