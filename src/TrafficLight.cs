/*
 * A networked traffic light on a StaticObject; Awake hooks its RPC registration and network start.
 * The server chooses the colour, sets the lamp materials and broadcasts an unreliable RPC that
 * clients replay locally. A strong enough hit or an explosion breaks it on the server: a dynamic
 * prop is spawned, this object is deactivated, and a buffered break RPC tells clients to do the
 * same. Its active state also follows the world chunk it stands in, through WorldManager load and
 * unload callbacks.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
public class TrafficLight : MonoBehaviour, IVehicleDamageOverride, IDestructable, IExplode
{
    public enum TrafficLightState
    {
        Red,
        Yellow,
        Green
    }

    /// <summary>
    /// Threshold for impact force, computed as relative speed times the other body's mass. Example:
    /// a 20 kg body hitting at 3 m/s gives 60, which breaks the light; at 2 m/s it gives 40, which
    /// does not.
    /// </summary>
    private const float BreakForce = 50f;

    /// <summary>
    /// Seconds passed to VanishAndDestroy for the spawned dynamic prop.
    /// </summary>
    private const float DynamicPropDestroyTime = 10f;

    [SerializeField]
    private Material defaultMaterial;

    [SerializeField]
    private Material redLightMaterial;

    [SerializeField]
    private Material yellowLightMaterial;

    [SerializeField]
    private Material greenLightMaterial;

    [SerializeField]
    private MeshRenderer redLightRenderer;

    [SerializeField]
    private MeshRenderer yellowLightRenderer;

    [SerializeField]
    private MeshRenderer greenLightRenderer;

    [SerializeField]
    private GameObject trafficLightDynamicPrefab;

    [SerializeField]
    private BaseParticleInstance[] breakParticlesOneShots;

    /// <summary>
    /// Invoked from OnEnable and OnDisable, so listeners also see the deactivation caused by chunk
    /// unloads and breaks.
    /// </summary>
    public HawkAction onEnable = new HawkAction();

    public HawkAction onDisable = new HawkAction();

    /// <summary>
    /// RPC ids returned by RegisterRPC; they are valid only after RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_SHOW_RED_LIGHT;

    private byte RPC_CLIENT_SHOW_YELLOW_LIGHT;

    private byte RPC_CLIENT_SHOW_GREEN_LIGHT;

    private byte RPC_CLIENT_TRAFFIC_LIGHT_BREAK;

    private StaticObject staticObject;

    /// <summary>
    /// Stays null until NetworkStart, and the Show methods do nothing before then.
    /// </summary>
    private HawkNetworkObject networkObject;

    /// <summary>
    /// The chunk containing the light. It is set in NetworkStart and used again in OnDestroy to
    /// remove the WorldManager callbacks.
    /// </summary>
    private Vector2Int chunkPosition;

    private TrafficLightState currentLightState;

    private void Awake()
    {
        staticObject = GetComponent<StaticObject>();
        staticObject.networkStart.AddCallback(NetworkStart);
        staticObject.registerRPCs.AddCallback(RegisterRPCs);
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.Instance.RemoveOnChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.Instance.RemoveOnChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }

    /// <summary>
    /// An explosion breaks the light through the same server-only path as a collision, regardless
    /// of force.
    /// </summary>
    public void Explode(ExplodeData data)
    {
        Break(data.CalculateExplosionForce(transform));
    }

    private void OnEnable()
    {
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SHOW_RED_LIGHT = networkObject.RegisterRPC(ClientShowRedLight);
        RPC_CLIENT_SHOW_YELLOW_LIGHT = networkObject.RegisterRPC(ClientShowYellowLight);
        RPC_CLIENT_SHOW_GREEN_LIGHT = networkObject.RegisterRPC(ClientShowGreenLight);
        RPC_CLIENT_TRAFFIC_LIGHT_BREAK = networkObject.RegisterRPC(ClientTrafficLightBreak);
    }

    /// <summary>
    /// The server starts every light on red. The active state is matched to the chunk's current
    /// state before subscribing, so a light in an unloaded chunk is deactivated at once. Without a
    /// WorldManager, the light is left as it is and no callbacks are added.
    /// </summary>
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        if (networkObject.IsServer())
        {
            ShowRedLight();
        }
        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);
        if (UnitySingleton<WorldManager>.Instance)
        {
            if (UnitySingleton<WorldManager>.Instance.IsChunkLoaded(chunkPosition))
            {
                OnChunkLoaded(chunkPosition);
            }
            else
            {
                OnChunkUnloaded(chunkPosition);
            }
            UnitySingleton<WorldManager>.Instance.AddOnChunkLoadedCallback(chunkPosition, OnChunkLoaded);
            UnitySingleton<WorldManager>.Instance.AddOnChunkUnloadedCallback(chunkPosition, OnChunkUnloaded);
        }
    }

    /// <summary>
    /// Dispatches to the matching Show method. When a client calls one, only its local lamps
    /// change, because only the server sends.
    /// </summary>
    public void ShowLights(TrafficLightState trafficLightState)
    {
        switch (trafficLightState)
        {
            case TrafficLightState.Red:
                ShowRedLight();
                break;
            case TrafficLightState.Green:
                ShowGreenLight();
                break;
            case TrafficLightState.Yellow:
                ShowYellowLight();
                break;
        }
    }

    /// <summary>
    /// Lights the red lamp and sets the other two to defaultMaterial; missing renderers are
    /// skipped. Assigning sharedMaterial swaps the material reference without creating a
    /// per-renderer copy.
    /// </summary>
    public void ShowRedLight()
    {
        if (networkObject == null)
        {
            return;
        }
        currentLightState = TrafficLightState.Red;
        if (redLightRenderer)
        {
            redLightRenderer.sharedMaterial = redLightMaterial;
        }
        if (yellowLightRenderer)
        {
            yellowLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (greenLightRenderer)
        {
            greenLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (networkObject.IsServer())
        {
            // This is an unreliable send, so a lost packet leaves a client on its old colour until
            // the next change.
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_RED_LIGHT, RPCRecievers.AllClients);
        }
    }

    /// <summary>
    /// Same pattern as ShowRedLight, with the yellow lamp lit.
    /// </summary>
    public void ShowYellowLight()
    {
        if (networkObject == null)
        {
            return;
        }
        currentLightState = TrafficLightState.Yellow;
        if (redLightRenderer)
        {
            redLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (yellowLightRenderer)
        {
            yellowLightRenderer.sharedMaterial = yellowLightMaterial;
        }
        if (greenLightRenderer)
        {
            greenLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_YELLOW_LIGHT, RPCRecievers.AllClients);
        }
    }

    public void ShowGreenLight()
    {
        if (networkObject == null)
        {
            return;
        }
        currentLightState = TrafficLightState.Green;
        if (redLightRenderer)
        {
            redLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (yellowLightRenderer)
        {
            yellowLightRenderer.sharedMaterial = defaultMaterial;
        }
        if (greenLightRenderer)
        {
            greenLightRenderer.sharedMaterial = greenLightMaterial;
        }
        if (networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_SHOW_GREEN_LIGHT, RPCRecievers.AllClients);
        }
    }

    /// <summary>
    /// Runs only on the server while the light is active; without a dynamic prefab nothing happens.
    /// Deactivation and the RPC happen inside the spawn callback, so they wait for the prop to
    /// exist and are skipped if it comes back null.
    /// </summary>
    private void Break(Vector3 velocity)
    {
        if (!networkObject.IsServer() || !base.gameObject.activeSelf)
        {
            return;
        }
        if (trafficLightDynamicPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(trafficLightDynamicPrefab, delegate(HawkNetworkBehaviour networkLampDynamic)
            {
                if (!(networkLampDynamic == null))
                {
                    Rigidbody lampRigidbody = networkLampDynamic.GetComponent<Rigidbody>();
                    if (lampRigidbody)
                    {
                        // The prop inherits the velocity passed in: the colliding body's velocity
                        // or the explosion force.
                        lampRigidbody.velocity = velocity;
                    }
                    VanishComponent.VanishAndDestroy(networkLampDynamic.gameObject, DynamicPropDestroyTime);
                    OnBrake();
                    base.gameObject.SetActive(false);
                    // Buffered so that later clients also receive it. ClientTrafficLightBreak
                    // reads the payload (false, true, prop network id) as "inactive", "has id" and
                    // the id. The server receives it too, but it is already inactive, so its
                    // handler returns without acting.
                    networkObject.SendRPC(RPC_CLIENT_TRAFFIC_LIGHT_BREAK, bBuffered: true, RPCRecievers.AllClientsAndServer, false, true, networkLampDynamic.networkObject.GetNetworkID());
                }
            }, base.transform.position, base.transform.rotation);
        }
    }

    /// <summary>
    /// Plays each one-shot break particle through PopPlayPush.
    /// </summary>
    private void OnBrake()
    {
        if (breakParticlesOneShots != null)
        {
            for (int i = 0; i < breakParticlesOneShots.Length; i++)
            {
                breakParticlesOneShots[i].PopPlayPush();
            }
        }
    }

    /// <summary>
    /// Acts only on the server and only for bodies with a rigidbody. ApplyPreviousVelocity runs on
    /// any vehicle that hits, whether or not the light breaks.
    /// </summary>
    public void OnTrafficLightCollisionEnter(CollisionEvent collisionEvent, Collision collision)
    {
        if (networkObject != null && networkObject.IsServer() && collision.rigidbody)
        {
            float impactForce = collision.relativeVelocity.magnitude * collision.rigidbody.mass;
            PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentInChildren<PlayerVehicleMovement>();
            if (vehicleMovement)
            {
                vehicleMovement.ApplyPreviousVelocity();
            }
            if (impactForce >= BreakForce)
            {
                Break(collision.rigidbody.velocity);
            }
        }
    }

    private void ClientShowRedLight(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server lit the lamp before sending, so it ignores its own broadcast (which would send
        // again), as the other two colours do.
        if (networkObject.IsServer()) { return; }
        ShowRedLight();
    }

    private void ClientShowYellowLight(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) { return; }
        ShowYellowLight();
    }

    private void ClientShowGreenLight(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) { return; }
        ShowGreenLight();
    }

    private void ClientTrafficLightBreak(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the payload Break sends: an active flag, then whether a prop id follows, then the
        // id. With an id, the break waits until that network object exists, and is skipped if this
        // light is already inactive in the hierarchy; without an id, it breaks at once. A true
        // flag just sets the object active.
        bool bActive = reader.ReadBoolean();
        if (!bActive)
        {
            if (reader.ReadBoolean())
            {
                uint networkID = reader.ReadUInt32();
                if (base.gameObject.activeInHierarchy)
                {
                    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, delegate
                    {
                        OnBrake();
                        base.gameObject.SetActive(false);
                    }));
                }
                return;
            }
            OnBrake();
            base.gameObject.SetActive(false);
        }
        else
        {
            base.gameObject.SetActive(bActive);
        }
    }

    /// <summary>
    /// Reactivates the light when its own chunk loads.
    /// </summary>
    private void OnChunkLoaded(Vector2Int chunk)
    {
        if (chunk == chunkPosition && !base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Deactivates the light and clears the buffered break RPC, so clients joining after the unload
    /// are not told the light broke.
    /// </summary>
    private void OnChunkUnloaded(Vector2Int chunk)
    {
        if (chunk == chunkPosition)
        {
            if (base.gameObject.activeSelf)
            {
                base.gameObject.SetActive(false);
            }
            networkObject?.ClearBuffered(RPC_CLIENT_TRAFFIC_LIGHT_BREAK);
        }
    }

    public TrafficLightState GetCurrentLightState()
    {
        return currentLightState;
    }

    /// <summary>
    /// Always returns 0 for IVehicleDamageOverride.
    /// </summary>
    public short GetVehicleDamageOverride()
    {
        return 0;
    }
}
