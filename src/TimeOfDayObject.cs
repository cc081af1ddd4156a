/*
 * Shows or hides an object depending on whether the day-night clock lies between fromTime and
 * toTime. Only the server evaluates this. A frame after network start it reads the DayNightCycle
 * singleton and checks the window once; with dynamic activation it also subscribes to time
 * updates. Each decision reaches all receivers through the ClientSetActive RPC, which calls
 * SetObjectActive. Subclasses override that hook to change what "active" means.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[ExecuteInEditMode]
[ExecuteAlways]
public class TimeOfDayObject : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_SET_ACTIVE;

    [SerializeField, DayNightCycleTime] 
    float fromTime;
    [SerializeField, DayNightCycleTime] 
    float toTime;
    [SerializeField] 
    bool bDynamicActivation = false;
    [SerializeField] 
    bool bStayActiveOnceActive = false;

    DayNightCycle dayNightCycle;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The returned id is what SendRPC uses later, so registration must happen before any
        // decision is sent.
        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            PreHandle();
        }
    }

    protected virtual void PreHandle()
    {
        // Coroutines cannot start on an inactive GameObject, so an object that begins inactive in
        // the hierarchy is never evaluated here.
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(DelayHandle());
        }
    }

    System.Collections.IEnumerator DelayHandle()
    {
        // Handle runs one frame after NetworkStart rather than during it.
        yield return null;
        Handle();
    }

    void Handle()
    {
        dayNightCycle = DayNightCycle.Instance;
        // ReferenceEquals tests the plain reference and bypasses Unity's destroyed-object check.
        if (!ReferenceEquals(dayNightCycle, null))
        {
            if (bDynamicActivation)
                dayNightCycle.onDayNightTimeUpdated += OnDayNightTimeUpdated;

            OnDayNightTimeUpdated(dayNightCycle.GetTimeOfDay());
        }
    }

    /// <summary>
    /// Starts true. Under dynamic activation, a first check that lands inside the window therefore
    /// sends nothing, and the object keeps its starting state.
    /// </summary>
    bool bIsActive = true;
    void OnDayNightTimeUpdated(float timeOfDay)
    {
        bool bActive = false;
        if (dayNightCycle.IsBetweenTwoTime(fromTime, toTime))
        {
            bActive = true;
        }

        // Without dynamic activation this method runs once, so its result is always sent.
        if (bIsActive != bActive || !bDynamicActivation)
        {
            bIsActive = bActive;
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.ALL, bActive);
        }

        // Unsubscribing after the first in-window result leaves the object on for good. With
        // dynamic activation off, the removal is a no-op because nothing was subscribed.
        if(bActive && bStayActiveOnceActive)
        {
            if(dayNightCycle)
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
        }
    }

    void OnDestroy()
    {
        if (!ReferenceEquals(dayNightCycle, null) && bDynamicActivation)
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
    }

    protected virtual void SetObjectActive(bool bActive)
    {
        gameObject.SetActive(bActive);
    }

    void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
    {
        SetObjectActive(reader.ReadBoolean());
    }
}
