/*
 * Moves a networked platform through a rise, hover and lower cycle on the server, and tells peers
 * when to show hover particles, play a looping sound and advance that sound's cues.
 * SetHovering(true) starts the Hovering coroutine, which lifts the rigidbody to heightTransform
 * and bobs it along hoverCurve until SetHovering(false), then returns it to where it began.
 * IsAnimating and GetRiseDuration let other objects gate activation and time their effects against
 * the cycle.
 */
using System.Collections;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

public class AncientTrialHoverPlatform : HawkNetworkBehaviour, IPlayerCharacterNonKnockout
{
    [SerializeField]
    private Rigidbody platformRigidbody;
    [SerializeField]
    private Transform heightTransform;
    [SerializeField]
    private AnimationCurve hoverCurve;
    [SerializeField]
    private BaseParticle hoveringParticle;
    [SerializeField]
    private float riseSpeed = 2f;
    [SerializeField]
    private float lowerSpeed = 2f;

    [SerializeField] 
    private SoundRoomData soundRoom;
    [SerializeField]
    private Transform soundTranform;
    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/TrialsMission/Objects_Trial3_FloatingPlatforms";

    /// <summary>
    /// A server-side flag read by Hover each fixed step; clearing it ends the hover phase and
    /// starts the descent.
    /// </summary>
    private bool bHovering;
    /// <summary>
    /// Set when a cycle starts and cleared only at the end of Hovering, so SetHovering never starts
    /// a second cycle while one is running.
    /// </summary>
    private Coroutine hoverCoroutine;
    private EventInstance eventInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        this.RPC_CLIENT_SET_HOVERING_PARTICLE_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetHoveringParticleOn));
        this.RPC_CLIENT_SET_SOUND_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetSoundOn));
        this.RPC_CLIENT_SET_SOUND_TRIGGERCUE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetSoundTriggerCue));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        if (eventInstance.isValid()) {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
        }
    }

    /// <summary>
    /// Server only: calls from clients or before the network object exists are ignored, and
    /// repeating the current value does nothing. Turning hovering off does not stop the coroutine;
    /// it only ends the hover loop so the descent runs.
    /// </summary>
    public void SetHovering(bool bHovering)
    {
        if (this.bHovering == bHovering)
        {
            return;
        }
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        this.bHovering = bHovering;
        if (bHovering && hoverCoroutine == null)
        {
            hoverCoroutine = StartCoroutine(Hovering());
        }
    }

    private IEnumerator Hovering()
    {
        if (!platformRigidbody || !heightTransform)
        {
            yield break;
        }
        networkObject.SendRPC(RPC_CLIENT_SET_HOVERING_PARTICLE_ON, true, RPCRecievers.AllClients, true);

        Vector3 startPos = platformRigidbody.position;
        Vector3 endPos = heightTransform.position;

        networkObject.SendRPC(RPC_CLIENT_SET_SOUND_ON, RPCRecievers.All, true);

        yield return GoToPosition(platformRigidbody, startPos, endPos, riseSpeed);
        // A cue trigger goes to the sound at each phase change: after rising, when hovering ends,
        // and after lowering.
        networkObject.SendRPC(RPC_CLIENT_SET_SOUND_TRIGGERCUE, RPCRecievers.All);

        yield return Hover(platformRigidbody, endPos);
        
        // The descent starts from the current bobbed position rather than endPos, so the platform
        // does not jump when hovering stops.
        Vector3 existingPos = platformRigidbody.position;
        networkObject.SendRPC(RPC_CLIENT_SET_SOUND_TRIGGERCUE, RPCRecievers.All);
        
        yield return GoToPosition(platformRigidbody, existingPos, startPos, lowerSpeed);
        networkObject.SendRPC(RPC_CLIENT_SET_SOUND_TRIGGERCUE, RPCRecievers.All);
        
        networkObject.SendRPC(RPC_CLIENT_SET_HOVERING_PARTICLE_ON, RPCRecievers.All, false);

        // Removes the earlier particle-on message from the buffer once the particles have been
        // turned off.
        networkObject.ClearBuffered(RPC_CLIENT_SET_HOVERING_PARTICLE_ON);

        // The sound keeps playing for one second after the platform lands, then is told to stop.
        yield return new WaitForSeconds(1f);
        networkObject.SendRPC(RPC_CLIENT_SET_SOUND_ON, RPCRecievers.All, false);
        
        hoverCoroutine = null;
    }

    /// <summary>
    /// Puts the rigidbody at centerPos with the curve value added to y, sampling the curve at the
    /// seconds since hovering began. For example, a value of 0.3 at 1.5 s puts it 0.3 above
    /// centerPos.
    /// </summary>
    private IEnumerator Hover(Rigidbody rigidbody, Vector3 centerPos)
    {
        float startTime = Time.fixedTime;
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (bHovering)
        {
            yield return fixedUpdate;
            float seconds = Time.fixedTime - startTime;
            float evaluated = hoverCurve.Evaluate(seconds);
            Vector3 hoverPos = centerPos;
            hoverPos.y += evaluated;
            rigidbody.MovePosition(hoverPos);
        }
    }

    /// <summary>
    /// Moves at a fixed speed: the duration is distance divided by speed, so 4 units at speed 2
    /// take 2 s and alpha is 0.5 after 1 s. The loop exits only once alpha passes 1, and
    /// Vector3.Lerp clamps that last step to endPos.
    /// </summary>
    private IEnumerator GoToPosition(Rigidbody rigidbody, Vector3 startPos, Vector3 endPos, float speed)
    {
        float distance = (endPos - startPos).magnitude;

        float seconds = distance / speed;
        float startTime = Time.fixedTime;

        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        float alpha = 0;
        while (alpha <= 1)
        {
            yield return fixedUpdate;
            float elapsed = Time.fixedTime - startTime;
            alpha = elapsed / seconds;

            Vector3 lerp = Vector3.Lerp(startPos, endPos, alpha);
            rigidbody.MovePosition(lerp);
        }
    }

    /// <summary>
    /// Measured from the current position, so it equals the rise time only while the platform rests
    /// at its start; 6 units at riseSpeed 2 gives 3 s.
    /// </summary>
    public float GetRiseDuration()
    {
        return Vector3.Distance(platformRigidbody.position, heightTransform.position) / riseSpeed;
    }

    public bool IsAnimating()
    {
        return hoverCoroutine != null;
    }

    private void ClientSetSoundTriggerCue(HawkNetReader reader, HawkRPCInfo info)
    {
        if (eventInstance.isValid())
        {
            eventInstance.triggerCue();
        }
    }

    private void ClientSetSoundOn(HawkNetReader reader, HawkRPCInfo info)
    {
        var bPlaying = reader.ReadBoolean();
        if (bPlaying)
        {
            // A new instance is created only when none is valid and soundTranform is set, and it
            // is attached to that transform. On stop, the handle is cleared after release, so
            // isValid is false for the next start.
            if (!eventInstance.isValid() && soundTranform)
            {
                eventInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound, 1f);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, soundTranform, (Rigidbody)null);
                eventInstance.start();
            }
        }
        else if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
            eventInstance.clearHandle();
        }
    }

    private void ClientSetHoveringParticleOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // Particle state is accepted only from the host.
        if (!info.sender.IsHost)
        {
            return;
        }
        bool bPlaying = reader.ReadBoolean();
        if (hoveringParticle)
        {
            if (bPlaying)
            {
                hoveringParticle.Play();
            }
            else
            {
                hoveringParticle.Stop();
            }
        }
    }
    
    private byte RPC_CLIENT_SET_HOVERING_PARTICLE_ON;
    private byte RPC_CLIENT_SET_SOUND_ON;
    private byte RPC_CLIENT_SET_SOUND_TRIGGERCUE;
}
