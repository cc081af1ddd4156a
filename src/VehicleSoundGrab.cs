using HawkNetworking;
using UnityEngine;

/// <summary>
/// Horn on a grabbable part of a vehicle; the server sends play/stop RPCs on first grab and last
/// release, and each client plays the sound locally.
/// </summary>
public class VehicleSoundGrab : GrabStat, IHawkNetworkSubBehaviour
{
    [SerializeField, FMODUnity.EventRef]
    private string sound = "event:/Vehicles/Horns/TugBoat_Horn_1";
    [SerializeField]
    private Transform attachTransform = default;

    private byte RPC_CLIENT_PLAYSTOP_SOUND = default;
    private HawkNetworkObject networkObject = default;
    private FMOD.Studio.EventInstance eventInstance = default;
    /// <summary>
    /// Highest timestep applied so far; play and stop messages with an equal or older stamp are
    /// ignored so quick grab/release pairs arriving out of order cannot leave the horn in the wrong
    /// state.
    /// </summary>
    private ulong previousStamp = default;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAYSTOP_SOUND = networkObject.RegisterRPC(ClientPlayStopSound);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
        
    }

    /// <summary>
    /// Stops and frees any horn still playing when this object is destroyed so the FMOD instance is
    /// not left running.
    /// </summary>
    private void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnFirstGrab(character, handJoint);

        //Only call the rpc if the networkobject is non-null, and if we are the server
        if(networkObject != null && networkObject.IsServer())
        {
            //Call the RPC with true flag, that is going to signal the client to start playing the horn sound
            //Send the timestamp, to make sure we don't play soundsfrom old timestamps, when the player releases and grabs again QUICKLY
            networkObject.SendRPC(RPC_CLIENT_PLAYSTOP_SOUND, true, RPCRecievers.OthersNoBufferedCache, 
                                  true, //Play Sound
                                  HawkNetworkManager.DefaultInstance.GetTimestep()); //TimeStamp
        }
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);

        //Only call the rpc if the networkobject is non-null, and if we are the server
        if (networkObject != null && networkObject.IsServer())
        {
            //Call the RPC, that is going to signal the client to noo longer play the horn sound
            //Send the timestamp, to make sure we don't stop horn sounds from old timestamps, when the player grabs and relaeases QUICKLY
            networkObject.SendRPC(RPC_CLIENT_PLAYSTOP_SOUND, RPCRecievers.Others, 
                                  false,  //Stop Sound
                                  HawkNetworkManager.DefaultInstance.GetTimestep()); //TimeStamp

            //Clear the Buffered RPC when the player is no longer grabbing this object
            networkObject.ClearBuffered(RPC_CLIENT_PLAYSTOP_SOUND);
        }
    }

    private void ClientPlayStopSound(HawkNetReader reader, HawkRPCInfo info)
    {
        //Exit if the sender isn't the host
        if(!info.sender.IsHost) { return; }

        bool bPlayStop = reader.ReadBoolean();
        ulong stamp = reader.ReadUInt64();

        //Exit if this stamp was previously used
        if (previousStamp >= stamp) { return; }
        previousStamp = stamp;

        //Find the player's vehicle - so we can find this vehicle's sound, to be used
        PlayerVehicle playerVehicle = gameObject.GetComponentElseParent<PlayerVehicle>();
        if(playerVehicle)
        {
            // Grabbing an original scene-placed vehicle on the server swaps it for a network
            // duplicate and returns without playing the sound.
            if(networkObject.IsServer())
            {
                //Get the world-dynamic object to replace the vehicle, with another world-dynamic object or the object itself if its an orignial object
                WorldDynamicObject worldDynamicObject = playerVehicle.GetComponent<WorldDynamicObject>();
                if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
                {
                    worldDynamicObject.ForceReplacement();
                    return;
                }
            }

            //Get the playerVehicleSound for the player vehicle
            PlayerVehicleSound playerVehicleSound = playerVehicle.GetComponentInChildren<PlayerVehicleSound>();
            if(playerVehicleSound)
            {
                if(bPlayStop)
                {
                    // Ignores repeated play messages while a horn instance already exists, so only
                    // one horn plays per grab.
                    if (!eventInstance.isValid())
                    {
                        //If the flag is to play the sound then play it, because sounds are client sided
                        eventInstance = playerVehicleSound.CreateAudioEvent(sound, true, false, true); //Create 3d one-shot vehicle horn sound

                        //If there isn't any set attachment then setup a parent to attach to
                        if (!attachTransform) { attachTransform = transform; }
                        FMODUnity.RuntimeManager.AttachInstanceToGameObject(eventInstance, attachTransform); //Attach sound to grab-able

                        //Set one-shot for the horn sound so it supports multiple honks at one time and it will start playing
                        eventInstance.start(); //Start playing the horn sound
                    }
                }
                else
                {
                    //If eventInstance is valid then do to stop playing sounds, else we would end up stopping a null eventInstance, because we don't play sounds on servers
                    if (eventInstance.isValid())
                    {
                        //If eventInstance is valid and the flag is set to stop playing sounds, since we are the client we will stop the sound of event instance, which is actually playing
                        playerVehicleSound.DestroyAudioEvent_Stop(eventInstance, FMOD.Studio.STOP_MODE.ALLOWFADEOUT); //Set the sound to be faded out
                        eventInstance.release(); //Release the event instance, since its no longer needed
                        // Clearing the handle makes isValid false, so the next play message
                        // creates a new instance.
                        eventInstance.clearHandle(); //Tell fmod the event instance isn't valid anymore
                    }
                }
            }
        }
    }

    public GameObject GetGameObject() { return gameObject; }
}
