/*
 * Shows or hides a monster animation depending on whether a linked job dispenser has a job
 * running. The dispenser is found by a GUID string set in the inspector, either straight away at
 * network start or later through the GUID manager's assignment callback. Once it is found, the
 * dispenser's server job events drive a buffered RPC. That RPC tells every non-server peer to play
 * the monster's exit when a job starts and its entry when a job finishes.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class ToxicWasteMonsterAppear : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_MONSTER_SET_MONSTER;

    [SerializeField] private string toxicWasteJobDispensorGUIDStr;
    [SerializeField] private PowerPlantJobToxicMonsterAnimation toxicMonsterAnimation;

    private System.Guid toxicWasteJobDispensorGUID;
    private JobDispensorBehaviour toxicWasteJobDispensor;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // If the string does not parse, nothing is linked and the monster is never driven.
        if (System.Guid.TryParse(toxicWasteJobDispensorGUIDStr, out toxicWasteJobDispensorGUID))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(toxicWasteJobDispensorGUID);
            if (guidComponent)
            {
                OnToxicWasteJobDispensorAssigned(guidComponent);
            }

            // Registering the callback as well as doing the immediate lookup covers a dispenser
            // whose GUID component is registered after this object starts.
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(toxicWasteJobDispensorGUID, OnToxicWasteJobDispensorAssigned);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_MONSTER_SET_MONSTER = networkObject.RegisterRPC(ClientMonsterSetMonster);
    }

    private void OnToxicWasteJobDispensorAssigned(GUIDComponent guidComponent)
    {
        toxicWasteJobDispensor = guidComponent.GetComponent<JobDispensorBehaviour>();
        if (toxicWasteJobDispensor)
        {
            toxicWasteJobDispensor.onServerJobStarted += OnServerJobStarted;
            toxicWasteJobDispensor.onServerJobFinished += OnServerJobFinished;

            List<JobMission> activeJobs = toxicWasteJobDispensor.GetServerActiveJobs();
            // A job that is already running when the link is made is handled as if it had just
            // started; only the first active job is used.
            if (activeJobs.Count > 0)
            {
                OnServerJobStarted(toxicWasteJobDispensor, activeJobs[0]);
            }
        }
    }

    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (networkObject.IsServer())
        {
            // Buffered and sent to every peer except the server, so late joiners get the current
            // state, but the server's own animation is not driven here; false means a job is in
            // progress.
            networkObject.SendRPC(RPC_CLIENT_MONSTER_SET_MONSTER, true, RPCRecievers.AllExceptServer, false);
        }
    }

    private void OnServerJobFinished(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_MONSTER_SET_MONSTER, true, RPCRecievers.AllExceptServer, true);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Unsubscribing stops the dispenser from calling into a destroyed object.
        if (toxicWasteJobDispensor)
        {
            toxicWasteJobDispensor.onServerJobStarted -= OnServerJobStarted;
            toxicWasteJobDispensor.onServerJobFinished -= OnServerJobFinished;
        }
    }

    private void ClientMonsterSetMonster(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bFinished = reader.ReadBoolean();
        if (toxicMonsterAnimation)
        {
            if (bFinished)
            {
                toxicMonsterAnimation.MonsterEnter();
            }
            else
            {
                toxicMonsterAnimation.MonsterExit();
            }
        }
    }
}
