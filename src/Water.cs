/*
 * A body of water. In play mode it can build a child trigger box from a mesh's bounds extended
 * downward by waterDepth, and it registers with WaterManager between Start and OnDestroy. Splashes
 * are decided on the server, throttled to one per 0.3 seconds per water, and replayed on other
 * peers by an unreliable RPC carrying a prefab index. The child WaterTrigger tracks entering
 * objects, and RemoveFromWater forwards to it. As an IGrabInteract it reports itself not
 * grabbable.
 */
using HawkNetworking;
using NWH.DWP2;
using NWH.DWP2.WaterData;
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class Water : HawkNetworkBehaviour, IGrabInteract
{
    byte RPC_CLIENT_PLAY_SPLASH;

    [SerializeField, Tooltip("Used for the auto box collider")] 
    Mesh colliderMesh;
    [SerializeField] 
    bool bAutoBoxCollider = true;
    [SerializeField] 
    float waterDepth = 5.0f;
    [SerializeField] 
    Transform waterAnchorTransform;
    [SerializeField] 
    bool bIsDeep = true;
    [SerializeField] 
    WaterDataScriptableObject waterDataScriptableObject;

    float splashTime;

    WaterTrigger waterTrigger;

    protected override void Awake()
    {
        base.Awake();

        // ExecuteInEditMode also runs Awake in the editor, so the play-mode check keeps the
        // trigger object out of edited scenes.
        if (bAutoBoxCollider && Application.isPlaying)
        {
            if (colliderMesh)
            {
                //Add a collider on startup.
                Bounds bounds = colliderMesh.bounds;
                // Example: a flat plane mesh at the local origin with depth 5 gets centre y -2.5
                // and height 5, so the box reaches from the surface down 5 units.
                Vector3 center = bounds.center - Vector3.up * waterDepth * 0.5f;
                Vector3 size = Vector3.Scale(bounds.size, transform.localScale) + Vector3.up * waterDepth;
                Vector3 localScale = transform.localScale;
                localScale.x = 1.0f / localScale.x;
                localScale.y = 1.0f / localScale.y;
                localScale.z = 1.0f / localScale.z;

                var box = new GameObject("WaterTrigger");
                box.transform.parent = transform;
                box.layer = gameObject.layer;
                box.transform.localPosition = Vector3.zero;
                box.transform.localRotation = Quaternion.identity;
                // The inverse scale cancels the parent's scale, so collider values are in unscaled
                // units. That is why size is multiplied by localScale explicitly.
                box.transform.localScale = localScale;
                box.AddComponent<WaterTrigger>();

                BoxCollider boxCollider = box.AddComponent<BoxCollider>();
                boxCollider.center = center;
                boxCollider.size = size;
                boxCollider.isTrigger = true;
                // A flat data provider is added only when GetComponentElseParent finds none.
                if (!box.GetComponentElseParent<WaterDataProvider>())
                {
                    box.AddComponent<FlatWaterDataProvider>();
                }
            }
        }

        if (!waterAnchorTransform)
        {
            waterAnchorTransform = transform;
        }

        // Picks up the generated box or any WaterTrigger already placed under this object.
        waterTrigger = GetComponentInChildren<WaterTrigger>();
    }

    protected override void Start()
    {
        base.Start();
        if (Application.isPlaying)
        {
            WaterManager.Instance.Assign(this);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if(Application.isPlaying && WaterManager.InstanceExists)
        {
            WaterManager.Instance.Unassign(this);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SPLASH = networkObject.RegisterRPC(ClientPlaySplash);
    }

    public void PlaySplash(Vector3 point, float impact, bool bIsBoat = false)
    {
        if (!waterDataScriptableObject)
            return;

        BaseParticle[] splashPrefabs = waterDataScriptableObject.GetSplashParticlePrefabs();
        // Only the server starts splashes; clients play them only when the RPC arrives.
        if (networkObject != null && networkObject.IsServer() && splashPrefabs.Length > 0)
        {
            // Example: after a splash at t=1.0, a call at 1.2 is dropped and one at 1.31 plays.
            if (Time.time - splashTime >= 0.3f)
            {
                splashTime = Time.time;
                // Only x and z are kept; PlaySplash_Internal takes the height from the anchor.
                Vector2 point2D = new Vector2(point.x, point.z);
                byte index = (byte)Random.Range(0, splashPrefabs.Length);
                PlaySplash_Internal(point2D, impact, splashPrefabs[index], bIsBoat);
                // The server plays its own copy and sends to the others, so no peer shows the
                // splash twice.
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SPLASH, RPCRecievers.OTHERS, point2D, impact, index, bIsBoat);
            }
        }
    }

    void PlaySplash_Internal(Vector2 point, float impact, BaseParticle prefab, bool bIsBoat)
    {
        Transform transform = GetWaterAnchorTransform();
        Vector3 hitPosition = new Vector3(point.x, transform.position.y, point.y);
        //Scale impact magnitude into the useful range
        impact = Mathf.Clamp(impact / 15f, 0.5f, 10f);
        var splashPush = ParticleManager.Instance.Pop(prefab);
        splashPush.transform.SetPositionAndRotation(hitPosition, Quaternion.identity);
        splashPush.transform.localScale = Vector3.one * impact;
        splashPush.Play(x=> {
            if (x.isValid())
            {
                // The parameter is the clamped scale times ten, so 5 to 100. IsBoat is sent as 1
                // or 0.
                x.setParameterByName("ImpactVelocity", impact * 10.0f);
                x.setParameterByName("IsBoat", System.Convert.ToSingle(bIsBoat));
            }
        });
        ParticleManager.Instance.Push(prefab, splashPush);
    }

    public void RemoveFromWater(IWaterInteract waterInteract)
    {
        if (waterTrigger)
        {
            waterTrigger.RemoveFromWater(waterInteract);
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    void ClientPlaySplash(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector2 point = reader.ReadVector2();
        float impact = reader.ReadSingle();
        byte id = reader.ReadByte();
        bool isBoat = reader.ReadBoolean();

        if (waterDataScriptableObject)
        {
            BaseParticle[] splashPrefabs = waterDataScriptableObject.GetSplashParticlePrefabs();
            // The index from the server is checked against this peer's own prefab list before use.
            if (splashPrefabs.Length > id)
            {
                PlaySplash_Internal(point, impact, splashPrefabs[id], isBoat);
            }
        }
    }

    public bool IsGrabable()
    {
        return false;
    }

    public Transform GetWaterAnchorTransform()
    {
        return waterAnchorTransform;
    }

    public bool IsDeep()
    {
        return bIsDeep;
    }

    public WaterDataScriptableObject GetWaterDataScriptableObject()
    {
        return waterDataScriptableObject;
    }

    public PostProcessingProfileData GetPostProcessing()
    {
        if (!waterDataScriptableObject)
            return null;

        return waterDataScriptableObject.GetPostProcessingData();
    }

    /// <summary>
    /// Draws the box Awake would build, plus a magenta line showing waterDepth below the anchor.
    /// </summary>
    void OnDrawGizmos()
    {
        //Draw bottom and side collider.
        if (bAutoBoxCollider)
        {
            if (colliderMesh)
            {
                Bounds bounds = colliderMesh.bounds;
                Vector3 center = bounds.center - Vector3.up * waterDepth * 0.5f;
                Vector3 size = Vector3.Scale(bounds.size, transform.localScale) + Vector3.up * waterDepth;
                Gizmos.color = Color.green;
                Gizmos.matrix = Matrix4x4.TRS(
                    transform.position + center,
                    transform.rotation,
                    size
                    );

                // A unit cube stretched by the gizmo matrix to the box size.
                Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
                Gizmos.matrix = Matrix4x4.identity;
            }
        }

        if (waterAnchorTransform)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(waterAnchorTransform.position, waterAnchorTransform.position - transform.up * waterDepth);
        }
    }
}
