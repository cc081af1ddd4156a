/*
 * Cycles through a fixed list of job dispensors so that only one is active at a time. On the
 * server it waits until every dispensor has started networking, picks the first active index, then
 * advances when the active dispensor completes a job. A failed job also advances it when that
 * entry does not require completion. The index is broadcast by RPC, and each peer turns the
 * matching dispensor's GameObject on and all others off, which also registers and unregisters them
 * with the dispensor manager.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// One entry of the sequence. bRequiredCompletion keeps the sequence on this dispensor after a
/// failed job.
/// </summary>
[Serializable]
public struct JobDispensorOrder
{
    public JobDispensorBehaviour dispensorInstance;
    public bool bRequiredCompletion;

    public bool IsValid()
    {
        // Uses Unity's truth test, so an unassigned or destroyed dispensor counts as invalid.
        return dispensorInstance;
    }
}

public class OrderedJobSystem : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_ACTIVE_DISPENSOR;

    [SerializeField]
    private bool bRandomStart = true;

    [SerializeField]
    private JobDispensorOrder[] orderedDispensors;
    /// <summary>
    /// Server-only list of entries whose networkObject exists. The sequence starts once it holds as
    /// many entries as orderedDispensors.
    /// </summary>
    private List<JobDispensorOrder> readyDispensors;

    /// <summary>
    /// -1 means no dispensor is active yet.
    /// </summary>
    private sbyte activeJobDispensorIndex = -1;

    protected override void Awake()
    {
        base.Awake();

        //Deactivate all dispensors
        for (int i = 0; i < orderedDispensors.Length; i++)
        {
            var jobDispensor = orderedDispensors[i];
            // Deactivated up front so that no dispensor is usable before the server chooses the
            // active index.
            jobDispensor.dispensorInstance.gameObject.SetActive(false);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE_DISPENSOR = networkObject.RegisterRPC(ClientSetActiveDispensor);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (orderedDispensors != null)
            {
                readyDispensors = new List<JobDispensorOrder>(orderedDispensors.Length);
                for (int i = 0; i < orderedDispensors.Length; i++)
                {
                    var dispensor = orderedDispensors[i];
                    if (dispensor.dispensorInstance.networkObject != null)
                    {
                        readyDispensors.Add(dispensor);
                    }
                    else
                    {
                        // Entries not yet networked are added from their networkStart callback,
                        // and each callback rechecks readiness.
                        dispensor.dispensorInstance.networkStart.AddCallback((x) =>
                        {
                            readyDispensors.Add(dispensor);
                            CheckReady();
                        });
                    }
                }
            }

            // Covers the case where every dispensor was already networked, so no callback would
            // run the check.
            CheckReady();
        }
    }

    private void CheckReady()
    {
        if (readyDispensors != null && readyDispensors.Count == orderedDispensors.Length)
        {
            OnDispensorsReady();
        }
    }

    private void OnDispensorsReady()
    {
        if (bRandomStart)
        {
            // Random.Range with ints excludes the maximum, so this yields -1 to Length - 2, and
            // ServerNextJobDispensor turns that into 0 to Length - 1. Example: with three
            // dispensors the index is -1, 0 or 1, so the first active one is 0, 1 or 2. Without
            // bRandomStart the index stays -1 and dispensor 0 starts.
            activeJobDispensorIndex = (sbyte)UnityEngine.Random.Range(-1, orderedDispensors.Length - 1);
        }

        ServerNextJobDispensor();
    }

    private void OnServerActiveJobDispensorCompleted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        //Next job
        var activeJobDispensor = GetActiveJobDispensor();
        if (activeJobDispensor.HasValue)
        {
            ServerNextJobDispensor();
        }
    }

    private void OnServerActiveJobDispensorFailed(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        //Next job
        var activeJobDispensor = GetActiveJobDispensor();
        // A failure advances the sequence only when the active entry does not require completion.
        if (activeJobDispensor.HasValue && activeJobDispensor.Value.bRequiredCompletion == false)
        {
            ServerNextJobDispensor();
        }
    }

    private void ServerNextJobDispensor()
    {
        // Wraps with modulo; with three dispensors, index 2 moves to 0.
        sbyte newNextJobDispensor = (sbyte)((activeJobDispensorIndex + 1) % orderedDispensors.Length);

        ServerSetActiveDispensorIndex(newNextJobDispensor);
    }

    private void ClientSetActiveDispensor(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the index in ServerSetActiveDispensorIndex, so it ignores
        // its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        sbyte dispensorIndex = reader.ReadSByte();
        if (dispensorIndex < orderedDispensors.Length)
        {
            SetActiveDispensorIndex_Internal(dispensorIndex);
        }
    }

    private void ServerSetActiveDispensorIndex(sbyte jobDispensorIndex)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if (activeJobDispensorIndex == jobDispensorIndex)
        {
            return;
        }


        // Moves the job event subscriptions from the old dispensor to the new one, so only the
        // active dispensor can advance the sequence.
        if (activeJobDispensorIndex >= 0)
        {
            var activeJobDispensor = orderedDispensors[activeJobDispensorIndex];
            activeJobDispensor.dispensorInstance.onServerJobFailed -= OnServerActiveJobDispensorFailed;
            activeJobDispensor.dispensorInstance.onServerJobCompleted -= OnServerActiveJobDispensorCompleted;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_DISPENSOR, true, RPCRecievers.AllWithHost, jobDispensorIndex);

        SetActiveDispensorIndex_Internal(jobDispensorIndex);

        if (activeJobDispensorIndex >= 0)
        {
            var activeJobDispensor = orderedDispensors[activeJobDispensorIndex];
            activeJobDispensor.dispensorInstance.onServerJobFailed += OnServerActiveJobDispensorFailed;
            activeJobDispensor.dispensorInstance.onServerJobCompleted += OnServerActiveJobDispensorCompleted;
        }
    }

    private void SetActiveDispensorIndex_Internal(sbyte jobDispensorIndex)
    {
        if (activeJobDispensorIndex == jobDispensorIndex)
        {
            return;
        }

        activeJobDispensorIndex = jobDispensorIndex;
        for (int i = 0; i < orderedDispensors.Length; i++)
        {
            var jobDispensor = orderedDispensors[i];
            jobDispensor.dispensorInstance.gameObject.SetActive(jobDispensorIndex == i);
        }
    }

    private JobDispensorOrder? GetActiveJobDispensor()
    {
        if (activeJobDispensorIndex < 0)
        {
            return null;
        }

        return orderedDispensors[activeJobDispensorIndex];
    }
}
