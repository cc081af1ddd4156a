/*
 * Animates a fake TV screen by swapping meshes on a timer while the TV is on. While on, it also
 * keeps a looping sound attached to the object; while off, it shows a separate off mesh. The
 * server alone changes the state through SetTVOn, which sends a buffered RPC to everyone in the
 * chunk. The server also applies the change locally, and every path ends in SetTVOn_Internal. That
 * method toggles the renderers, plays the one-shot on and off sounds, creates or releases the
 * loop, and starts or stops the frame coroutine.
 */
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FakeTVFrames : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float frameInterval = 1f;

    [SerializeField]
    private bool bOn = true;

    [SerializeField]
    private MeshFilter meshFilter;

    [SerializeField]
    private Mesh[] frames;

    [SerializeField]
    private MeshFilter offMeshFilter;

    [SerializeField]
    [EventRef]
    private string onSound;

    [SerializeField]
    [EventRef]
    private string offSound;

    [SerializeField]
    [EventRef]
    private string sound;

    [SerializeField]
    private SoundRoom soundRoom;

    [SerializeField]
    private bool bOcclusion;

    /// <summary>
    /// Index of the next mesh to show from frames; it wraps to 0 when it reaches frames.Length.
    /// </summary>
    private int frameIndex;

    /// <summary>
    /// Time of the last frame swap; it starts at 0, so the first swap happens on the first check.
    /// </summary>
    private float time;

    private EventInstance soundInstance;

    /// <summary>
    /// Handle of the running UpdateEnumerator; it is null while the TV is off, which stops a second
    /// coroutine from starting.
    /// </summary>
    private Coroutine updateCoroutine;

    private byte RPC_CLIENT_SET_ON;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The initial state is applied without on or off sounds, so spawning does not play a
        // switch click.
        SetTVOn_Internal(bOn, bPlayOnOffSounds: false);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        // In the editor only the renderers are switched, so changing bOn in the inspector previews
        // the screen without starting sounds or coroutines.
        if (!Application.isPlaying)
        {
            SetTVOnRenderers_Internal(bOn);
        }
    }

    private void OnEnable()
    {
        SetTVOn_Internal(bOn, bPlayOnOffSounds: false);
    }

    private void OnDisable()
    {
        // The TV is shut down without changing bOn, so OnEnable restores the previous state.
        SetTVOn_Internal(bOn: false, bPlayOnOffSounds: false);
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            // On destroy the loop stops immediately rather than fading out, because the object is
            // going away.
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
    }

    private IEnumerator UpdateEnumerator()
    {
        while (true)
        {
            // The coroutine yields before the first check, so it waits at least one frame after
            // starting. Example: with 3 frames the meshes cycle 0, 1, 2; when frameIndex reaches 3
            // it resets to 0 before the next swap.
            yield return null;
            if (Time.time - time >= frameInterval)
            {
                time = Time.time;
                if (frameIndex >= frames.Length)
                {
                    frameIndex = 0;
                }
                meshFilter.sharedMesh = frames[frameIndex++];
            }
        }
    }

    public void Toggle()
    {
        SetTVOn(!bOn);
    }

    public void SetTVOn(bool bOn)
    {
        // Only the server changes the state, and only when it differs from the current value. The
        // RPC is buffered so that peers who load the chunk later receive the latest state.
        if (this.bOn != bOn && !(networkObject == null) && networkObject.IsServer())
        {
            this.bOn = bOn;
            networkObject.SendRPC(RPC_CLIENT_SET_ON, bBuffered: true, RPCRecievers.EveryoneInChunk, bOn);
            SetTVOn_Internal(bOn);
        }
    }

    private void SetTVOnRenderers_Internal(bool bOn)
    {
        if (bOn)
        {
            if (offMeshFilter)
            {
                offMeshFilter.GetComponent<Renderer>().enabled = false;
            }
            if (meshFilter)
            {
                meshFilter.GetComponent<Renderer>().enabled = true;
            }
        }
        else
        {
            if (offMeshFilter)
            {
                offMeshFilter.GetComponent<Renderer>().enabled = true;
            }
            if (meshFilter)
            {
                meshFilter.GetComponent<Renderer>().enabled = false;
            }
        }
    }

    private void SetTVOn_Internal(bool bOn, bool bPlayOnOffSounds = true)
    {
        SetTVOnRenderers_Internal(bOn);
        if (bOn)
        {
            if (bPlayOnOffSounds && !string.IsNullOrEmpty(onSound))
            {
                RuntimeManager.PlayOneShot(onSound, base.transform.position);
            }
            // The loop is created only when none is playing, so repeated on calls do not stack
            // instances.
            if (!string.IsNullOrEmpty(sound) && !soundInstance.isValid())
            {
                soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, bOcclusion, sound, 1f);
                RuntimeManager.AttachInstanceToGameObject(soundInstance, base.transform, GetComponent<Rigidbody>());
                soundInstance.start();
            }
            if (updateCoroutine == null)
            {
                updateCoroutine = StartCoroutine(UpdateEnumerator());
            }
            return;
        }
        if (bPlayOnOffSounds && !string.IsNullOrEmpty(offSound))
        {
            RuntimeManager.PlayOneShot(offSound, base.transform.position);
        }
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
            // The handle is cleared after release, so isValid reports false and the next on call
            // creates a fresh instance.
            soundInstance.clearHandle();
        }
        if (updateCoroutine != null)
        {
            StopCoroutine(updateCoroutine);
            updateCoroutine = null;
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bOn = reader.ReadBoolean();
        SetTVOn_Internal(bOn);
    }
}
