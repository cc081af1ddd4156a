/*
 * Runs a train's engine and horn state on the server and mirrors it to every peer through two
 * RPCs. Awake gathers the locomotive's PlayerTrainSound plus one from each cart. It also
 * subscribes to the movement component's speed event, so every speed change reaches all of those
 * sounds. Engine and horn changes take effect only when called on the server: the server sets its
 * own flag, plays the sounds, then broadcasts the new value, and the client handlers replay the
 * same internal steps. Driver changes switch the engine only when no enabled PlayerTrainAi is
 * present.
 */
using System.Collections.Generic;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerTrainInput))]
[RequireComponent(typeof(PlayerTrainMovement))]
[RequireComponent(typeof(PlayerTrainConnector))]
[RequireComponent(typeof(PlayerTrainSound))]
public class PlayerTrain : PlayerVehicleLand
{
    private byte RPC_CLIENT_ENGINE_STATE;
    private byte RPC_CLIENT_HORN_STATE;

    private PlayerTrainMovement trainMovement;
    private PlayerTrainSound trainSound;

    private bool bEngineOn;
    private bool bHorn;
    
    /// <summary>
    /// Holds the locomotive's sound first, then one per cart; it is filled once in Awake, so carts
    /// added later through PlayerTrainMovement.AddCart are not in it.
    /// </summary>
    private List<PlayerTrainSound> playerTrainSounds = new List<PlayerTrainSound>();

    protected override void Awake()
    {
        base.Awake();

        trainMovement = GetComponent<PlayerTrainMovement>();
        trainSound = GetComponent<PlayerTrainSound>();
        
        if (trainSound)
        {
            playerTrainSounds.Add(trainSound);
        }

        if (trainMovement)
        {
            foreach (PlayerTrainCart trainCart in trainMovement.GetTrainCarts())
            {
                if (trainCart)
                {
                    PlayerTrainSound cartSound = trainCart.transform.GetComponent<PlayerTrainSound>();

                    if (cartSound)
                    {
                        playerTrainSounds.Add(cartSound);
                    }
                }
            }
            
            // Every change of speed, whether simulated on the server or received from it, is
            // forwarded to all gathered sounds through OnEngineSpeedUpdated.
            trainMovement.onCurrentSpeedUpdated += OnEngineSpeedUpdated;
        }
        
        // don't auto move this unless our train ai tells us too
        if (worldDynamicObject)
        {
            worldDynamicObject.SetMoveSceneOnChunkChanged(false);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
        RPC_CLIENT_HORN_STATE = networkObject.RegisterRPC(ClientHornState);
    }
    
    public void TurnEngineOn()
    {
        // Returns early when the engine is already on, so a repeated call neither replays the
        // sounds nor resends the RPC.
        if (bEngineOn ||
            networkObject == null)
        {
            return;
        }
        
        // train doesn't have driver only touch depending on AI
        if (!networkObject.IsServer())
        {
            return;
        }

        TurnEngineOn_Internal();

        if (networkObject.IsServer())
        {
            // The last argument carries the new state; ClientEngineState ignores it wherever the
            // local flag already matches, so a peer that already ran the internal step changes
            // nothing.
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, true);
        }

        SetVehicleEnabled(true);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn ||
            networkObject == null)
        {
            return;
        }
        
        // train doesn't have driver only touch depending on AI
        if (!networkObject.IsServer())
        {
            return;
        }

        TurnEngineOff_Internal();

        if (networkObject.IsServer())
        {
            // The last argument carries the new state, false here, which ClientEngineState reads
            // back on each peer.
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.All, false);
        }

        SetVehicleEnabled(false);
    }

    private void TurnEngineOn_Internal()
    {
        bEngineOn = true;
        
        // train sound
        foreach (PlayerTrainSound trainSound in playerTrainSounds)
        {
            if (trainSound)
            {
                trainSound.TurnEngineOn();
            }
        }
    }

    private void TurnEngineOff_Internal()
    {
        // Repeats TurnEngineOff's guard, so a client RPC for an engine that is already off does
        // nothing.
        if (!bEngineOn ||
            networkObject == null)
        {
            return;
        }

        // stop horning
        Horn(false);

        // The flag is cleared after the horn call; on clients Horn returns at its server check, so
        // there the horn stops only through the server's horn RPC.
        bEngineOn = false;

        foreach (PlayerTrainSound trainSound in playerTrainSounds)
        {
            if (trainSound)
            {
                // Passes false, the fading stop path, which first drops the engine's speed
                // parameter to zero.
                trainSound.TurnEngineOff(false);
            }
        }
    }

    public void Horn(bool bHorn)
    {
        // Server-only and deduplicated: a call that doesn't change the stored state sends nothing,
        // so SimulateInput can call it every physics step.
        if (networkObject == null ||
            !networkObject.IsServer() ||
            this.bHorn == bHorn)
        {
            return;
        }

        this.bHorn = bHorn;
        // Each real state change is broadcast; peers play or stop the horn in ClientHornState.
        networkObject.SendRPC(RPC_CLIENT_HORN_STATE, RPCRecievers.All, bHorn);
    }

    private void OnEngineSpeedUpdated(float currentSpeed)
    {
        foreach (PlayerTrainSound trainSound in playerTrainSounds)
        {
            if (trainSound)
            {
                trainSound.SetCurrentSpeed(currentSpeed);
            }
        }
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract,
        PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (networkObject != null &&
            networkObject.IsServer())
        {
            // An enabled PlayerTrainAi owns the engine, so driver changes leave it alone; with the
            // AI absent or disabled, a driver entering starts the engine and a driver leaving
            // stops it.
            PlayerTrainAi trainAi = GetComponent<PlayerTrainAi>();
            
            // don't want to disconnect if we are ai
            if (!trainAi || trainAi.enabled == false)
            {
                if (currentDriver)
                {
                    TurnEngineOn();
                }
                else
                {
                    TurnEngineOff();
                }   
            }
        }
    }
    
    //-------------------------------------------
    // Client

    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bEngineOn = reader.ReadBoolean();

        // Skips when the local flag already matches, e.g. on the server, which ran the internal
        // step before broadcasting.
        if (this.bEngineOn == bEngineOn)
        {
            return;
        }

        if (bEngineOn)
        {
            TurnEngineOn_Internal();
        }
        else
        {
            TurnEngineOff_Internal();
        }
    }

    private void ClientHornState(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bHorn = reader.ReadBoolean();
        
        if (trainSound)
        {
            // Only the locomotive's own sound plays the horn; cart sounds are not touched.
            trainSound.Horn(bHorn);
        }
    }

    public PlayerTrainMovement GetPlayerTrainMovement()
    {
        return trainMovement;
    }
}
