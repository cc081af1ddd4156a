/*
 * Fire-fighting job with a required timer. Every BurningFlame under the mission is collected in
 * Awake and its total becomes the target. On the server, each flame taken out increments the
 * counter, plays a sound for each player on the job and resends job information; the job completes
 * when no flames remain. Clients see flame icons on the minimap and a counter with the money
 * earned so far. The reward pays only for flames extinguished.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Both counts travel as single bytes, so values above 255 wrap around.
/// </summary>
public class FireFighterJobInformation : IHawkMessage
{
    public int takenOutFlames;
    public int outOfFlames;

    public void Deserialize(HawkNetReader reader)
    {
        this.takenOutFlames = reader.ReadByte();
        this.outOfFlames = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)this.takenOutFlames);
        writer.Write((byte)this.outOfFlames);

    }
}

[RequireComponent(typeof(JobMissionTimer))]
public class FireFighterJobMission : JobMission
{
    FireFighterJobInformation jobInformation = new FireFighterJobInformation();

    [SerializeField]
    int moneyPerFlame = 5;

    [SerializeField]
    Sprite flameMinimapIconSprite;

    [SerializeField]
    [EventRef]
    string fireExtinguishedSound = "event:/UI/UI_FireExtinguished";

    List<BurningFlame> burningFlames = new List<BurningFlame>();

    protected override void Awake()
    {
        base.Awake();

        // Fills the existing list instead of allocating a new one.
        this.GetComponentsInChildren<BurningFlame>(burningFlames);

        for(int i= 0; i < burningFlames.Count; i++)
        {
            BurningFlame flame = burningFlames[i];
            if(flame)
            {
                flame.onTakenOut += OnFlameTakenOut;
            }
        }

        // outOfFlames is the total fixed in Awake and stays unchanged as flames go out; remaining
        // flames are tracked by the list.
        jobInformation.outOfFlames = burningFlames.Count;
        jobInformation.takenOutFlames = 0;
    }

    byte RPC_CLIENT_FLAME_TAKEN_OUT;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_FLAME_TAKEN_OUT = networkObject.RegisterRPC(ClientFlameTakenOut);
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective)
        {
            // For example, 3 of 8 flames at 5 each reads "Fires extinguished 3 / 8" followed by
            // "$15".
            objective.SetJobObjective("Fires extinguished " + jobInformation.takenOutFlames + " / " +  jobInformation.outOfFlames + "\n$" + (jobInformation.takenOutFlames * moneyPerFlame), playerController);
        }

    }
    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        for(int i = 0; i < burningFlames.Count; i++)
        {
            BurningFlame flame = burningFlames[i];
            if(flame)
            {
                // Show the minimap.
                MinimapIcon minimapIcon = flame.GetComponent<MinimapIcon>();
                // A new icon is hidden from everyone and then shown only to this player below, so
                // later players add their own visibility.
                if (!minimapIcon)
                {
                    minimapIcon = flame.gameObject.AddComponent<MinimapIcon>();
                    if (minimapIcon)
                    {
                        minimapIcon.HideAll();
                        minimapIcon.SetIcon(flameMinimapIconSprite, MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }                    
                }

                if (minimapIcon)
                {
                    minimapIcon.Show(playerController);
                }            

            }
        }        
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);
        // Pays only for flames extinguished, so 6 of 8 at 5 each gives 30.
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.takenOutFlames * moneyPerFlame);
    }

    void OnFlameTakenOut(BurningFlame flame)
    {
        if(flame)
        {
            MinimapIcon minimapIcon = flame.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                // Icon removal runs on every peer that receives the event, not only on the server.
                Destroy(minimapIcon); // Remove the flame from the minimap.
            }
        }

        // Remove returns false for a flame that was already counted, so a repeated event counts
        // only once.
        if (networkObject != null && networkObject.IsServer() && burningFlames.Remove(flame))
        {
            jobInformation.takenOutFlames++;

            IterateControllersOnJob((controller) =>
            {
                networkObject.SendRPC(RPC_CLIENT_FLAME_TAKEN_OUT, controller.networkObject.GetOwner());
            });

            ServerSendJobInformation();

            if (burningFlames.Count == 0)
            {
                ServerJobCompleted();
            }
        }    
    }

    void ClientFlameTakenOut(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShot(fireExtinguishedSound, default);
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
