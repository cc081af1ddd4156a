/*
 * Toggles a shaking animation and a machine sound on the pipes. The server replicates each change
 * to the other peers by RPC.
 */
using UnityEngine;
using FMODUnity;
using HawkNetworking;

[RequireComponent(typeof(Animator))]
public class PowerPlantPipes : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_SHAKING;
    
    [SerializeField]
    private string sound = "event:/Objects/Objects_PowerPlantMachine";
    
    private Animator animator;
    private bool bShaking;

    private FMOD.Studio.EventInstance soundInstance;
    
    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (soundInstance.isValid())
        {
            soundInstance.release();
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SHAKING = networkObject.RegisterRPC(ClientSetShaking);
    }

    /// <summary>
    /// Returns early when the state is unchanged, so repeated calls, including one arriving by RPC,
    /// do no extra work.
    /// </summary>
    public void SetShaking(bool bShaking)
    {
        if (this.bShaking == bShaking)
        {
            return;
        }
        
        this.bShaking = bShaking;
        if (animator)
        {
            animator.SetBool("bShaking", bShaking);
        }

        if (bShaking)
        {
            // Creates and starts the sound only when no instance exists, placed at the pipes'
            // position.
            if (!soundInstance.isValid())
            {
                soundInstance = RuntimeManager.CreateInstance(sound);
                if (soundInstance.isValid())
                {
                    soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    soundInstance.start();
                }    
            }
        }
        else
        {
            if(soundInstance.isValid())
            {
                // Ends the sound through its cue, then releases and clears the handle so the next
                // shake creates a new instance.
                soundInstance.triggerCue();
                soundInstance.release();
                soundInstance.clearHandle();
            }
        }
        
        // Only the server broadcasts; clients applying the RPC reach this with IsServer false and
        // send nothing.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SHAKING, true, RPCRecievers.EveryoneElse, bShaking);
        }
    }

    private void ClientSetShaking(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the state in SetShaking.
        if (networkObject.IsServer())
        {
            return;
        }
        
        SetShaking(reader.ReadBoolean());
    }
}
