/*
 * A speed boost pad. When a vehicle that has a driver enters its trigger, and that driver is on
 * the parent race job (or bOverrideJob is set), the vehicle is pushed along the pad's forward
 * axis. A boost sound plays, limited by a cooldown, and the server tells other peers by RPC to
 * play it too. It also animates a colour value on its renderers through property blocks. While its
 * world chunk is unloaded, the component is disabled.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class RaceJobSpeedBoost : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// The shader property ID is looked up once and reused by every instance.
    /// </summary>
    static readonly int ColorLerpID = Shader.PropertyToID("_ColorLerp");
    /// <summary>
    /// Minimum number of seconds between two boost sounds from this pad.
    /// </summary>
    const float SpeedBoostSoundCooldown = 0.5f;
    byte RPC_CLIENT_SPEED_BOOST;

    [SerializeField]
    MeshRenderer[] meshRenderers;

    [SerializeField]
    private float animationSpeed = 1.0f;

    [SerializeField]
    private float speedBoost = 30.0f;

    [SerializeField]
    [EventRef] private string speedBoostSound = "event:/UI/UI_Racing_Boost";

    /// <summary>
    /// When true, any vehicle with a driver is boosted, even without a race job.
    /// </summary>
    [SerializeField]
    private bool bOverrideJob = false;

    MaterialPropertyBlock[] propertyBlocks;
    float time;

    float lastBoostSoundTime = 0.0f;

    RaceJobMission raceJobMission;
    /// <summary>
    /// Chunk that contains this pad. The same key is used to register the load and unload callbacks
    /// and to remove them in OnDestroy.
    /// </summary>
    Vector2Int chunkPos;

    protected override void Awake()
    {
        base.Awake();
        
        /// Setup mesh renderers
        propertyBlocks = new MaterialPropertyBlock[meshRenderers.Length];
        // One property block per renderer, matched by index in Update.
        for (int i = 0; i < propertyBlocks.Length; i++)
        {
            propertyBlocks[i] = new MaterialPropertyBlock();
        }

        // Taken from a parent object. Without one, only bOverrideJob allows boosting.
        raceJobMission = GetComponentInParent<RaceJobMission>();

        chunkPos = WorldManager.WorldToChunkSpace(transform.position);
        if (WorldManager.Instance)
        {
            // Starts disabled if the chunk isn't loaded yet. The callbacks then toggle the
            // component as the chunk loads and unloads.
            enabled = WorldManager.GetRawInstance().IsChunkLoaded(chunkPos);
            WorldManager.GetRawInstance().AddOnChunkLoadedCallback(chunkPos, OnChunkLoaded);
            WorldManager.GetRawInstance().AddOnChunkUnloadedCallback(chunkPos, OnChunkUnloaded);
        }
    }

    void OnChunkLoaded(Vector2Int chunk)
    {
        enabled = true;
    }
    
    void OnChunkUnloaded(Vector2Int chunk)
    {
        enabled = false;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Removes the callbacks registered in Awake.
        if (WorldManager.InstanceExists)
        {
            WorldManager.GetRawInstance().RemoveOnChunkLoadedCallback(chunkPos, OnChunkLoaded);
            WorldManager.GetRawInstance().RemoveOnChunkUnloadedCallback(chunkPos, OnChunkUnloaded);
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SPEED_BOOST = networkObject.RegisterRPC(ClientSpeedBoost);
    }

    /// <summary>
    /// Each renderer gets a phase offset equal to its index, so the colour animation ripples along
    /// the array.
    /// </summary>
    void Update()
    {
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            MeshRenderer renderer = meshRenderers[i];
            MaterialPropertyBlock propertyBlock = propertyBlocks[i];

            if (renderer && propertyBlock != null)
            {
                time += Time.deltaTime * animationSpeed;
                propertyBlock.SetFloat(ColorLerpID, (Mathf.Sin(time - (i)) * 2.0f)/2.0f);
                renderer.SetPropertyBlock(propertyBlock);
            }
        }
    }

    void PlaySpeedBoostSound()
    {
        RuntimeManager.PlayOneShot(speedBoostSound, transform.position);

        // Only the server sends the RPC. Clients that play the sound from the RPC don't send it
        // on.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SPEED_BOOST, HawkNetworking.RPCRecievers.Others);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        PlayerVehicle playerVehicle = other.GetComponentInParent<PlayerVehicle>();
        if (playerVehicle && playerVehicle.GetDriverPlayerController())
        {
            // Boosts when the override is set, or when the driver's controller is on the parent
            // race job.
            if (bOverrideJob ||
                (raceJobMission && raceJobMission.IsControllerOnJob(playerVehicle.GetDriverPlayerController())))
            {
                PlayerVehicleMovement vehicleMovement = playerVehicle.GetComponent<PlayerVehicleMovement>();
                if (vehicleMovement)
                {
                    // The push has size speedBoost and points along the pad's forward direction.
                    vehicleMovement.Boost(transform.forward * speedBoost);

                    // The cooldown limits only the sound. The boost itself is applied on every
                    // entry.
                    if (Time.time - lastBoostSoundTime >= SpeedBoostSoundCooldown)
                    {
                        lastBoostSoundTime = Time.time;
                        PlaySpeedBoostSound();
                    }
                }
            }
        }
    }

    void ClientSpeedBoost(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server already played the sound when it sent this RPC.
        if(networkObject.IsServer())
            return;
        
        PlaySpeedBoostSound();
    }
}
