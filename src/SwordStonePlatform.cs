/*
 * Raises a platform in stormy weather and spawns a networked sword on it that rewards the first
 * player to grab it, with audio and a lightning effect replicated to clients by RPC. Only the
 * server runs the animator and listens to the weather system. Moving into a storm triggers the
 * rise and turns the drone sound on. Leaving the storm triggers the descent, destroys a sword
 * still attached and turns the drone off. SpawnSword holds the sword kinematic until its first
 * grab, which pays the reward, frees its physics and broadcasts the touch sound.
 */
using FMODUnity;
using FMOD.Studio;

using HawkNetworking;

using UnityEngine;

#pragma warning disable CS8775 // Member must have a non-null value when exiting in some condition.
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.

[DisallowMultipleComponent]
public class SwordStonePlatform : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string touchSwordSound = "event:/Objects/Objects_SwordTouch";
    [SerializeField]
    [EventRef]
    private string stoneExistsSound = "event:/Objects/Objects_SwordPlatformDrone";
    [SerializeField]
    [EventRef]
    private string stoneMovingSound = "event:/Objects/Objects_SwordPlatformMove";

    /// <summary>
    /// Ids returned by RegisterRPC in RegisterRPCs and used by every SendRPC below; each one pairs
    /// with the Client handler of matching name.
    /// </summary>
    private byte RPC_CLIENT_PLAY_LIGHTING_STRIKE;
    private byte RPC_CLIENT_ON_PLAYER_TOUCH_SWORD;
    private byte RPC_CLIENT_EXISTS_SOUND_PLAYING;
    private byte RPC_CLIENT_SET_MOVING;

    [SerializeField]
    private GameObject swordPrefab;
    [SerializeField]
    private Transform swordSpawnPoint;
    [SerializeField]
    private BaseParticle lightingStrikeParticle;
    [SerializeField]
    private RewardData rewardData;

    private Animator animator;

    /// <summary>
    /// Server-side state for whether the platform is raised; it stops repeated weather events from
    /// retriggering tUp or tDown.
    /// </summary>
    private bool bIsUp;
    /// <summary>
    /// Limits each raise to one sword and is cleared when the platform goes down.
    /// </summary>
    private bool bSwordSpawned;
    /// <summary>
    /// Covers the gap while the asynchronous spawn callback has not yet run, so a second call
    /// cannot start another spawn.
    /// </summary>
    private bool bSpawningSword;

    /// <summary>
    /// The sword still held in the stone; it is cleared once grabbed, so lowering or destroying the
    /// platform no longer destroys a sword a player carries.
    /// </summary>
    private HawkNetworkBehaviour attachedSword;

    /// <summary>
    /// Client-side FMOD loops; an invalid handle means that loop is not playing.
    /// </summary>
    private EventInstance stoneExistsInstance;
    private EventInstance stoneMovingInstance;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(animator)
        {
            // Only the server runs the animator, so the tUp and tDown triggers take effect there
            // alone.
            animator.enabled = networkObject.IsServer();
        }

        // Weather hooks are server-only. The immediate call raises a platform that starts while a
        // storm is already active, without waiting for an event.
        if (networkObject.IsServer() && UnitySingleton<WeatherSystem>.Instance)
        {
            OnMovedToWeather(UnitySingleton<WeatherSystem>.Instance);
            UnitySingleton<WeatherSystem>.Instance.onMovedToWeather += OnMovedToWeather;
            UnitySingleton<WeatherSystem>.Instance.onWeatherChanged += OnWeatherChanged;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_LIGHTING_STRIKE = networkObject.RegisterRPC(ClientPlayLightingStrike);
        RPC_CLIENT_ON_PLAYER_TOUCH_SWORD = networkObject.RegisterRPC(ClientOnPlayerTouchSword);
        RPC_CLIENT_EXISTS_SOUND_PLAYING = networkObject.RegisterRPC(ClientExistsSoundPlaying);
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<WeatherSystem>.InstanceExists)
        {
            UnitySingleton<WeatherSystem>.Instance.onMovedToWeather -= OnMovedToWeather;
            UnitySingleton<WeatherSystem>.Instance.onWeatherChanged -= OnWeatherChanged;
        }

        // Only a sword that has not yet been grabbed is destroyed with the platform, because a
        // grab sets attachedSword to null.
        if (attachedSword)
        {
            attachedSword.networkObject.Destroy();
        }

        // Stopped immediately, without fade, since the object is going away.
        if (stoneExistsInstance.isValid())
        {
            stoneExistsInstance.stop(STOP_MODE.IMMEDIATE);
            stoneExistsInstance.release();
        }

        if (stoneMovingInstance.isValid())
        {
            stoneMovingInstance.stop(STOP_MODE.IMMEDIATE);
            stoneMovingInstance.release();
        }
    }

    private void SpawnSword()
    {
        // Re-entry guard while an earlier spawn request is still pending.
        if (bSpawningSword)
        {
            return;
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // The lightning strike goes to everyone on each server call, even when a sword already
            // exists and none is spawned.
            networkObject.SendRPC(RPC_CLIENT_PLAY_LIGHTING_STRIKE, RPCRecievers.Everyone);

            if (swordSpawnPoint && swordPrefab && !bSwordSpawned)
            {
                // Set before the request because the callback runs later; it is cleared inside the
                // callback.
                bSpawningSword = true;

                NetworkPrefab.SpawnNetworkPrefab(swordPrefab, x => 
                    {
                        bSpawningSword = false;
                        
                        attachedSword = x;
                        if (attachedSword)
                        {
                            Rigidbody rigidbody = attachedSword.GetComponent<Rigidbody>();
                            if (rigidbody)
                            {
                                // Kinematic so the sword stays fixed until grabbed. The first-grab
                                // hook is attached only when the sword has a Rigidbody.
                                rigidbody.isKinematic = true;

                                GrabStat grabStat = attachedSword.GetComponent<GrabStat>();
                                if (grabStat)
                                {
                                    grabStat.onFirstGrab += OnGrabbedSword;
                                }
                            }
                        }

                        // Set even when the spawn returned nothing, so the sword is not requested
                        // again until the platform is lowered.
                        bSwordSpawned = true;
                    }, swordSpawnPoint.position, swordSpawnPoint.rotation);
            }
        }
    }

    /// <summary>
    /// Runs on the sword's first grab. It unhooks itself, frees the sword's physics and forgets the
    /// sword so the platform no longer owns it.
    /// </summary>
    private void OnGrabbedSword(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        PlayerController playerController = character.GetPlayerController();
        if (playerController && rewardData)
        {
            // The reward goes only to the grabbing player's controller.
            rewardData.Reward(new[] { playerController });
        }

        GrabStat grabStat = attachedSword.GetComponent<GrabStat>();
        if (grabStat)
        {
            grabStat.onFirstGrab -= OnGrabbedSword;
        }

        Rigidbody rigidbody = attachedSword.GetComponent<Rigidbody>();
        if (rigidbody)
        {
            rigidbody.isKinematic = false;
        }

        attachedSword = null;

        if (networkObject != null && networkObject.IsServer())
        {
            // player touch sword
            networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_TOUCH_SWORD, RPCRecievers.Everyone);
        }
    }

    /// <summary>
    /// Raises the platform when the current weather is a storm; while bIsUp is set, a repeated
    /// storm notification does nothing.
    /// </summary>
    private void OnMovedToWeather(WeatherSystem weatherSystem)
    {
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            if (weatherSystem.IsStorm() && !bIsUp)
            {
                animator.SetTrigger("tUp");
                bIsUp = true;

                SetExistSoundPlaying(true);
            }
        }
    }

    /// <summary>
    /// Handles lowering only; rising is left to OnMovedToWeather. Resetting bSwordSpawned lets the
    /// next raise spawn a fresh sword.
    /// </summary>
    private void OnWeatherChanged(WeatherSystem weatherSystem, WeatherData weatherData)
    {
        if (!weatherSystem.IsStorm())
        {
            Animator animator = GetComponent<Animator>();
            if (bIsUp)
            {
                animator.SetTrigger("tDown");
                bIsUp = false;
                bSwordSpawned = false;

                if (attachedSword)
                {
                    attachedSword.networkObject.Destroy();
                }

                SetExistSoundPlaying(false);
            }
        }
    }

    /// <summary>
    /// Sent only to clients; the bool payload tells each client to start or stop the drone loop.
    /// </summary>
    private void SetExistSoundPlaying(bool bPlaying)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_EXISTS_SOUND_PLAYING, true, RPCRecievers.Clients, bPlaying);
        }
    }

    /// <summary>
    /// StartMoving and StopMoving send nothing on a non-server instance.
    /// </summary>
    public void StartMoving()
    {
        SetMovingSound(true);
    }

    public void StopMoving()
    {
        SetMovingSound(false);
    }

    public void SetMovingSound(bool bPlaying)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_MOVING, true, RPCRecievers.Clients, bPlaying);
        }
    }

    /// <summary>
    /// A start is ignored while an instance is already valid, so duplicate messages do not stack
    /// loops; the sound follows swordSpawnPoint. A stop fades out, then releases and clears the
    /// handle so the next start creates a new instance.
    /// </summary>
    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            if (!stoneMovingInstance.isValid() && swordSpawnPoint)
            {
                stoneMovingInstance = RuntimeManager.CreateInstance(stoneMovingSound);
                RuntimeManager.AttachInstanceToGameObject(stoneMovingInstance, swordSpawnPoint);
                
                stoneMovingInstance.start();
            }
        }
        else
        {
            if (stoneMovingInstance.isValid())
            {
                stoneMovingInstance.stop(STOP_MODE.ALLOWFADEOUT);
                stoneMovingInstance.release();
                stoneMovingInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Plays the lightning particle on every machine, including the server.
    /// </summary>
    private void ClientPlayLightingStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        if (lightingStrikeParticle)
        {
            lightingStrikeParticle.Play();
        }
    }

    private void ClientOnPlayerTouchSword(HawkNetReader reader, HawkRPCInfo info)
    {
        if (swordSpawnPoint)
        {
            RuntimeManager.PlayOneShot(touchSwordSound, swordSpawnPoint.position);
        }
    }

    /// <summary>
    /// Uses the same start and stop pattern as ClientSetMoving, for the drone heard while the
    /// platform is up.
    /// </summary>
    private void ClientExistsSoundPlaying(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            if (!stoneExistsInstance.isValid() && swordSpawnPoint)
            {
                stoneExistsInstance = RuntimeManager.CreateInstance(stoneExistsSound);
                RuntimeManager.AttachInstanceToGameObject(stoneExistsInstance, swordSpawnPoint);

                stoneExistsInstance.start();
            }
        }
        else
        {
            if (stoneExistsInstance.isValid())
            {
                stoneExistsInstance.stop(STOP_MODE.ALLOWFADEOUT);
                stoneExistsInstance.release();
                stoneExistsInstance.clearHandle();
            }
        }
    }
}
