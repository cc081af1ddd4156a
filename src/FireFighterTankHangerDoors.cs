/*
 * Opens the child automatic double doors when a linked job dispenser starts a job, and closes them
 * when the job finishes, on the server only. Start waits until every child network behaviour has
 * its network object. Ready then collects the doors and finds the dispenser from a GUID string,
 * either at once or through a callback when that GUID registers. If a job is already active when
 * the dispenser is found, the doors open immediately. OnDestroy removes the event subscriptions
 * and the pending callback.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class FireFighterTankHangerDoors : MonoBehaviour
{
    [SerializeField]
    private String jobDispensorGuidStrs;

    private int networkObjectInitRefCount;
    private AutomaticDoubleDoor[] automaticDoubleDoors;
    private Guid jobDispensorGuid;
    private JobDispensorBehaviour jobDispensorBehaviour;

    private void Start()
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        HawkNetworkBehaviour[] networkBehaviours = GetComponentsInChildren<HawkNetworkBehaviour>();
        // The count drops by one for each child network behaviour, either because it has already
        // started or when its networkStart fires, and Ready runs when it reaches zero. For
        // example, with 3 children and 1 already started, the count is 2 after the loop, and the
        // second later callback triggers Ready. With no children the loop body never runs, so
        // Ready is not called from here.
        networkObjectInitRefCount = networkBehaviours.Length;
        for (int i = 0; i < networkBehaviours.Length; ++ i)
        {
            if (networkBehaviours[i].networkObject != null)
            {
                networkObjectInitRefCount--;
                if (networkObjectInitRefCount <= 0)
                {
                    Ready();
                }
                continue;
            }
            networkBehaviours[i].networkStart.AddCallback(networkObject =>
            {
                networkObjectInitRefCount--;
                if (networkObjectInitRefCount <= 0)
                {
                    Ready();
                }
            });
        }
    }

    private void OnServerJobFinished(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        for (int i = 0; i < automaticDoubleDoors.Length; ++i)
        {
            if (automaticDoubleDoors[i])
            {
                automaticDoubleDoors[i].CloseDoors();
            }
        }
    }

    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        for (int i = 0; i < automaticDoubleDoors.Length; ++i)
        {
            if (automaticDoubleDoors[i])
            {
                automaticDoubleDoors[i].OpenDoors();
            }
        }
    }

    private void Ready()
    {
        automaticDoubleDoors = GetComponentsInChildren<AutomaticDoubleDoor>();

        // If the GUID string cannot be parsed, the doors are collected but no dispenser is linked,
        // so they are never opened or closed.
        if (Guid.TryParse(jobDispensorGuidStrs, out jobDispensorGuid))
        {
            GUIDComponentManager guidManager = UnitySingleton<GUIDComponentManager>.Instance;
            GUIDComponent guidComponent = guidManager.GetFirstGUIDComponent(jobDispensorGuid);
            if (guidComponent)
            {
                OnJobDispensorAssigned(guidComponent);
            }
            else
            {
                guidManager.AddAssignedCallback(jobDispensorGuid, OnJobDispensorAssigned);
            }
        }
    }

    private void OnJobDispensorAssigned(GUIDComponent component)
    {
        jobDispensorBehaviour = component.GetComponent<JobDispensorBehaviour>();
        if (jobDispensorBehaviour)
        {
            jobDispensorBehaviour.onServerJobStarted += OnServerJobStarted;
            jobDispensorBehaviour.onServerJobFinished += OnServerJobFinished;
            // Catches up with a job that started before the link existed, passing the first active
            // job.
            if (jobDispensorBehaviour.GetServerActiveJobs().Count > 0)
            {
                OnServerJobStarted(jobDispensorBehaviour, jobDispensorBehaviour.GetServerActiveJobs()[0]);
            }
        }
    }
    private void OnDestroy()
    {
        if (jobDispensorBehaviour)
        {
            jobDispensorBehaviour.onServerJobStarted -= OnServerJobStarted;
            jobDispensorBehaviour.onServerJobFinished -= OnServerJobFinished;
        }

        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(jobDispensorGuid, OnJobDispensorAssigned);
        }
    }
}
