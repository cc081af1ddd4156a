/*
 * Keeps exactly one farm job dispensor active at a time and rotates through them. Awake hooks each
 * dispensor's network start, and CheckReady runs both from that hook and from this object's own
 * NetworkStart. The system starts only when its network object exists and every non-null dispensor
 * has reported ready. The server rotates the list to a random starting point and activates its
 * head; when that dispensor finishes, it moves to the back and the next one is activated. Each
 * activation subscribes to the dispensor's start event, runs its pre-start setup and tells all
 * clients to enable only that dispensor.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Setup hooks that the system calls on the dispensor it activates (pre) and, from the dispensor's
/// server start event, once that dispensor's job has started (post).
/// </summary>
public interface IFarmJobDispensor
{
    void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem);
    void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem);
}

public class FarmJobSystem : StaticObject
{
    byte RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR;

    [SerializeField]
    List<JobDispensorBehaviour> jobDispensors = null; // Client/Server. Jobs the system will use.

    /// <summary>
    /// Number of dispensors whose network start has fired; CheckReady compares it with the list
    /// length.
    /// </summary>
    int initCount;
    
    JobDispensorBehaviour activeDispensor; // Client. Save the active dispensor   

    protected override void Awake()
    {
        base.Awake();
        initCount = 0;
        
        if (jobDispensors != null)
        {
            foreach (JobDispensorBehaviour dispensor in jobDispensors)
            {
                // Double interface cast!
                JobDispensorBehaviour farmJobDispensor = (IFarmJobDispensor)dispensor as JobDispensorBehaviour;
                if(farmJobDispensor)
                {
                    farmJobDispensor.networkStart.AddCallback(JobDispensorReady);
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR = networkObject.RegisterRPC(ClientSetActiveJobDispensor);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        if (jobDispensors != null)
        {
            jobDispensors.RemoveAll((item) =>
            {
                // Drops entries that do not implement IFarmJobDispensor but keeps empty slots;
                // CheckReady removes the nulls at runtime.
                return item != null && (item as IFarmJobDispensor) == null;
            });
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        CheckReady(); // Ensure we are not in a state where all the dispensors are ready before we bind our network start event.
    }

    void JobDispensorReady(HawkNetworkObject networkObject)
    {
        initCount++;        
        CheckReady();
    }

    void CheckReady()
    {
        if (networkObject == null)
        {
            return;
        }

        if(jobDispensors == null)
        {
            return;
        }

        // Nulls are removed before comparing, so the count covers only dispensors that can report
        // ready.
        jobDispensors.RemoveAll((item) => item == null);

        if (initCount != jobDispensors.Count)
        {
            return;
        }

        StartSystem();       

    }

    void StartSystem()
    {
        // Only the server picks and rotates jobs; clients follow through the RPC.
        if(!networkObject.IsServer())
        {
            return;
        }

        if (jobDispensors == null)
        {
            return;
        }

        ShuffleJobs();

        if(jobDispensors.Count > 0)
        {
            SetActiveDispensor(jobDispensors[0] as IFarmJobDispensor);
        }
    }

    void ShuffleJobs()
    {
        // This is not a full shuffle: the list is rotated to start at a random index with its
        // order kept, so A,B,C with index 1 becomes B,C,A. An empty list leaves the loop unrun.
        int index = Random.Range(0, jobDispensors.Count);

        List<JobDispensorBehaviour> tempList = new List<JobDispensorBehaviour>(jobDispensors);

        int count = tempList.Count;
        jobDispensors.Clear();

        int i = index;
        while(count > 0)
        {
            jobDispensors.Add(tempList[i]);
            i++;
            if(i >= tempList.Count)
            {
                i = 0;
            }

            count--;
        }
    }


    void SetActiveDispensor(IFarmJobDispensor farmJobDispensor)
    {
        JobDispensorBehaviour jobDispensor = farmJobDispensor as JobDispensorBehaviour;

        // The previous dispensor is unsubscribed so that only the active one's start event reaches
        // OnDispensorStarted.
        if (activeDispensor)
        {
            activeDispensor.onServerJobStarted -= OnDispensorStarted;
        }

        activeDispensor = jobDispensor;

        if (activeDispensor)
        {
            activeDispensor.onServerJobStarted += OnDispensorStarted;
            farmJobDispensor.FarmSetup_PreJobStart(this);

            // Every client is sent the active dispensor's network ID so that it can show only that
            // dispensor.
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR, true, RPCRecievers.Everyone, activeDispensor.networkObject.GetNetworkID());
        }

    }

    public void DispensorReset(JobDispensorBehaviour jobDispensor)
    {
        SetActiveDispensor(jobDispensor as IFarmJobDispensor);
    }

    public void DispensorFinished(JobDispensorBehaviour jobDispensor)
    {
        // Only the dispensor at the head of the list can advance the rotation; finish reports from
        // any other are ignored.
        if(jobDispensors[0] != jobDispensor)
        {
            return;
        }

        // Move the job to the back.
        JobDispensorBehaviour finishedDispensor = jobDispensors[0];
        jobDispensors.RemoveAt(0);
        jobDispensors.Add(finishedDispensor);

        SetActiveDispensor(jobDispensors[0] as IFarmJobDispensor);
    }

    void OnDispensorStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (jobDispensors[0] != jobDispensor)
        {
            return;
        }

        IFarmJobDispensor farmDisp = jobDispensor as IFarmJobDispensor;
        if(farmDisp != null)
        {
            farmDisp.FarmSetup_PostJobStart(this);
        }
    }

    void ClientSetActiveJobDispensor(HawkNetReader reader, HawkRPCInfo info)
    {
        // Disable all dispensors.
        foreach (JobDispensorBehaviour jobDispensor in jobDispensors)
        {
            if (jobDispensor)
            {
                jobDispensor.gameObject.SetActive(false);
            }
        }

        uint networkId = reader.ReadUInt32();
        // The dispensor may not exist yet on this client, so it is enabled once its network object
        // becomes available.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<JobDispensorBehaviour>(networkId, (dispensor) =>
        {
            dispensor.gameObject.SetActive(true);            
        }));
    }
}
