/*
 * Starts treasure jobs at a difficulty the player picks. The client sends the player's network ID
 * and the difficulty byte to the server. The server looks up that difficulty's settings, charges
 * the cost, and hands the settings to the new mission. CanAfford lets a client check the cost
 * against its locally known money beforehand.
 */
using System;
using UnityEngine;
using HawkNetworking;
using Random = UnityEngine.Random;

[Serializable]
public class TreasureDifficultySettings
{
    public int cost = 0;
    public float detectionRadius = 30.0f;
    [Range(0,1)]
    public float artifactChance = 0.1f;
}

public class TreasureJobDispensor : JobDispensor<TreasureJobMission>
{
    private byte RPC_SERVER_REQUEST_TREASURE_JOB;
    
    [SerializeField] private TreasureDifficultySettings easySettings;
    [SerializeField] private TreasureDifficultySettings mediumSettings;
    [SerializeField] private TreasureDifficultySettings hardSettings;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_REQUEST_TREASURE_JOB = networkObject.RegisterRPC(ServerRequestTreasureJob);
    }

    public void ClientRequestTreasureJob(PlayerController playerController, TreasureDifficulty treasureDifficulty)
    {
        if (networkObject == null)
            return;
        
        // The argument order, network ID and then difficulty byte, must match the reads in
        // ServerRequestTreasureJob.
        networkObject.SendRPC(RPC_SERVER_REQUEST_TREASURE_JOB, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), (byte)treasureDifficulty);
    }
    
    private void ServerRequestTreasureJob(HawkNetReader reader, HawkRPCInfo info)
    {
        var playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        var treasureDifficulty = (TreasureDifficulty) reader.ReadByte();
        var settings = GetTreasureSettings(treasureDifficulty);
        // A difficulty with no matching case has no settings, so no job is started.
        if (settings != null)
        {
            StartJob(playerController, (x) =>
            {
                var treasureMission = x as TreasureJobMission;
                if (treasureMission)
                {
                    // The cost is charged only once a mission instance has actually been created
                    // through StartJob's callback.
                    var employment = playerController.GetPlayerControllerEmployment();
                    if (employment)
                        employment.UpdateMoney(-settings.cost);
                    
                    treasureMission.SetTreasureSettings(treasureDifficulty, settings);
                }
            });
        }
    }
    
    public TreasureDifficultySettings GetTreasureSettings(TreasureDifficulty difficulty)
    {
        switch (difficulty)
        {
            case TreasureDifficulty.Easy:
                return easySettings;
            case TreasureDifficulty.Medium:
                return mediumSettings;
            case TreasureDifficulty.Hard:
                return hardSettings;
        }

        // Any difficulty other than Easy, Medium or Hard returns null.
        return null;
    }

    public bool CanAfford(PlayerController playerController, TreasureDifficulty difficulty)
    {
        var employer = playerController.GetPlayerControllerEmployment();
        if (employer)
        {
            var settings = GetTreasureSettings(difficulty);
            if (settings != null)
            {
                // Free difficulties are affordable whatever the balance, but still need an
                // employment component.
                if (settings.cost == 0)
                    return true;
                
                // For example, 100 money against a cost of 150 gives -50, so the check returns
                // false.
                return (employer.GetLocalMoney() - settings.cost) >= 0;
            }
        }

        return false;
    }
}
