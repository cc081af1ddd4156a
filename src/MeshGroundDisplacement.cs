/*
 * Keeps a half-float splat texture over a ground mesh, where a red value of 0.5 or more marks a
 * texel as raised and anything lower as flattened, and hands that texture to the material.
 * Collision callbacks collect touching colliders and impactor components. Each FixedUpdate a few
 * awake ones are raycast down onto the mesh and flatten a rough disc of texels around the hit. The
 * server batches those impacts into packets that clients replay, while Fill resets the whole
 * texture on every peer and late clients ask the server for the last fill. Texture uploads and
 * percentage counts are throttled by timers and dirty flags, and MeshGroundDisplacementImpactor
 * tracks which grounds it touches and reports when contact starts and ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using HawkNetworking;
using FMOD.Studio;
using FMODUnity;

/// <summary>
/// Ground mesh whose splat texture is flattened by impacting colliders and impactors.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer))]
public class MeshGroundDisplacement : HawkNetworkBehaviour
{
    /// <summary>
    /// Receives the raised and flattened percentages, each from 0 to 100. They need not add up to
    /// 100 because both are divided by the area minus the give share.
    /// </summary>
    public delegate void OnMeshGroundPercentageUpdated(float raisedPercent, float flatternedPercent);
    public OnMeshGroundPercentageUpdated onMeshGroundPercentageUpdated;

    /// <summary>
    /// Diameter of the impact disc in texels at impact scale 1. The impactor gizmo multiplies it by
    /// the point's scale and by the terrain size.
    /// </summary>
    public const int ImpactArea = ImpactArea_Half * 2;
    private const int ImpactArea_Half = 3;
    /// <summary>
    /// Upper bound on how many awake colliders or impactors one FixedUpdate impacts. The rest are
    /// reached on later ticks through the saved round-robin index.
    /// </summary>
    private const int MaxIteration_Colliders = 4;
    private const int MaxIteration_Impactors = 4;

    /// <summary>
    /// Seconds between texture uploads and server flushes; CalculateRaisedPercentage is the gap in
    /// seconds between percentage recounts.
    /// </summary>
    private const float ApplyUpdate = 0.1f;
    private const float CalculateRaisedPercentage = 1f;
    /// <summary>
    /// Number of pending impacts that forces an immediate server flush instead of waiting for the
    /// next apply tick.
    /// </summary>
    private const int MaxFlush = 100;

    /// <summary>
    /// Ids returned by RegisterRPCs; they only hold valid values after the network object has
    /// registered this behaviour.
    /// </summary>
    private byte RPC_CLIENT_GROUND_UPDATE;
    private byte RPC_CLIENT_FILL;
    private byte RPC_SERVER_REQUEST_FILL;

    [SerializeField]
    private MeshGroundAllowed allowed = MeshGroundAllowed.Everything;
    /// <summary>
    /// Read only when allowed is Specific: an impactor's type must share at least one flag with
    /// this mask.
    /// </summary>
    [SerializeField, EnumFlag]
    private MeshGroundImpactorType specificAllowed = MeshGroundImpactorType.None;
    [SerializeField]
    private bool bBumpy = false;
    /// <summary>
    /// Capped below 0.5 so that a bumpy texel, drawn between 0 and this value, still reads as
    /// flattened.
    /// </summary>
    [SerializeField, Range(0, .49f)]
    private float bumpyNess = .49f;
    [SerializeField]
    private bool bCalculatePercentages = false;
    /// <summary>
    /// Percent of the area that may stay untouched and still count as fully raised or flattened.
    /// With 20, reaching 80% of the texels already reads as 100%.
    /// </summary>
    [SerializeField]
    private float givePercentage = 20f;
    [SerializeField]
    private TextMesh debugFlatternedText;
    [SerializeField]
    private Shader tessellationShader, noTessellationShader;

    private static int SplatMatID = Shader.PropertyToID("_SplatMat");
    private static int TouchedID = Shader.PropertyToID("_Touched");
    private static int NotTouchedID = Shader.PropertyToID("_NotTouched");
    private static int TouchedNormalID = Shader.PropertyToID("_TouchedNormal");
    private static int NotTouchedNormalID = Shader.PropertyToID("_NotTouchedNormal");
    private static int MeshHeightID = Shader.PropertyToID("_MeshHeight");

    private Texture2D texture;
    private MeshRenderer meshRenderer;
    private LayerMask meshDisplacement;
    private bool bApplyTexture = false;
    private List<Collider> colliders = new List<Collider>();
    private List<MeshGroundDisplacementImpactor> impactors = new List<MeshGroundDisplacementImpactor>();
    private Queue<ArraySegment<byte>> deserializeableFullTextures = new Queue<ArraySegment<byte>>();
    /// <summary>
    /// Where the round-robin scan of each list resumes on the next FixedUpdate.
    /// </summary>
    private int previousIndex_Colliders = 0;
    private int previousIndex_Impactors = 0;
    private float applyTime = 0f;
    private float percentageTime = 0f;
    /// <summary>
    /// Dirty flag set by Fill and by every successful impact. The recount itself still waits for
    /// the one-second timer.
    /// </summary>
    private bool bRecalculateRaisedPercentage = false;
    /// <summary>
    /// Chunk that holds the mesh centre, stored so that OnDestroy removes the same callbacks
    /// NetworkStart added.
    /// </summary>
    private Vector2Int chunkPosition;
    /// <summary>
    /// Set once any texel is flattened after the last Fill. The server re-raises on a chunk refresh
    /// only when this is true, and answers fill requests only while it is false.
    /// </summary>
    private bool bTouchedSinceFill = false;
    /// <summary>
    /// Last value passed to Fill, resent to clients that request a fill.
    /// </summary>
    private bool bLastFilled = false;
    private float raisedPercent = 0f;
    private float flatternedPercent = 0f;

    /// <summary>
    /// Reused packet. On the server it collects impacts until they are flushed; on clients each
    /// received update overwrites it.
    /// </summary>
    private MeshGroundUpdatePacket updatePacket = new MeshGroundUpdatePacket();

    private Material material;
    private WobblySurfaceMaterial wobblySurfaceMaterial;

    protected override void Start()
    {
        base.Start();

        wobblySurfaceMaterial = GetComponent<WobblySurfaceMaterial>();

        meshRenderer = GetComponent<MeshRenderer>();

        // Gives 15 texels per world unit of half extent, so a mesh with an x extent of 10 gets a
        // texture 150 texels wide.
        int width = (int)(meshRenderer.bounds.extents.x * 15f);
        int height = (int)(meshRenderer.bounds.extents.z * 15f);

        texture = new Texture2D(width, height, TextureFormat.RGBAHalf, false);
        texture.name = gameObject.name;

        // Reading .material gives this renderer its own material instance, so the splat texture
        // and shader swaps affect only this ground.
        material = meshRenderer.material;
        material.SetTexture(SplatMatID, texture);
        meshDisplacement = LayerMask.GetMask("MeshDisplacement");

        OnApplySettings();

        // Subscribed after the first apply so that later settings changes swap the shader too;
        // OnDestroy unsubscribes.
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_GROUND_UPDATE = networkObject.RegisterRPC(ClientGroundUpdate);
        RPC_CLIENT_FILL = networkObject.RegisterRPC(ClientFill);
        RPC_SERVER_REQUEST_FILL = networkObject.RegisterRPC(ServerRequestFill);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Uses the renderer cached in Start, so the chunk is the one under the mesh centre.
        chunkPosition = WorldManager.WorldToChunkSpace(meshRenderer.bounds.center);

        if (WorldManager.Instance)
        {
            WorldManager.Instance.AddOnChunkLoadedCallback(chunkPosition, OnChunkRefresh);
            WorldManager.Instance.AddOnChunkUnloadedCallback(chunkPosition, OnChunkRefresh);
        }

        // Clients ask the server for the current fill state. The server raises the ground itself,
        // and that Fill also broadcasts the raised state.
        if (!networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_FILL, RPCRecievers.Server);
        }
        else
        {
            Raise();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (WorldManager.InstanceExists)
        {
            WorldManager.Instance.RemoveOnChunkLoadedCallback(chunkPosition, OnChunkRefresh);
            WorldManager.Instance.RemoveOnChunkUnloadedCallback(chunkPosition, OnChunkRefresh);
        }

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        var saveGameManager = SaveGameManager.Instance;

        if (saveGameManager)
        {
            var graphicsData = saveGameManager.GetGraphicsData();
            if (graphicsData != null)
            {
                if (material)
                {
                    // The tessellation graphics setting chooses between the two serialized
                    // shaders.
                    material.shader = graphicsData.bTessellation ? tessellationShader : noTessellationShader;
                }
            }
        }
    }

    /// <summary>
    /// Registered for both the load and the unload of this chunk, so either event re-raises
    /// flattened ground. This only happens on the server, whose Fill then reaches the clients.
    /// </summary>
    private void OnChunkRefresh(Vector2Int chunk)
    {
        if (bTouchedSinceFill && chunk == chunkPosition)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                Raise();
            }
        }
    }

    private void FixedUpdate()
    {
        // None turns off all impacting. Specific skips plain colliders, which carry no impactor
        // type, so only typed impactors are processed.
        if (allowed != MeshGroundAllowed.None)
        {
            if (allowed == MeshGroundAllowed.Everything)
            {
                UpdateColliders();
            }

            UpdateImpactors();
        }

        //apply
        if (bApplyTexture && Time.time - applyTime >= ApplyUpdate)
        {
            applyTime = Time.time;

            if (texture)
            {
                texture.Apply();
            }

            bApplyTexture = false;

            if (networkObject != null && networkObject.IsServer())
            {
                ServerFlushUpdates();
            }
        }

        // Recounts at most once per second, and only when counting is enabled and the texture has
        // changed.
        if(bRecalculateRaisedPercentage && bCalculatePercentages && Time.time - percentageTime >= CalculateRaisedPercentage && texture)
        {
            percentageTime = Time.time;
            bRecalculateRaisedPercentage = false;

            //Recalculate textures before updating percentage
            int width = texture.width;
            int height = texture.height;
            int texSize = width * height;

            int rasiedCount = 0;
            Color[] colors = texture.GetPixels();
            for (int i = 0; i < texSize; i++)
            {
                // Uses the same 0.5 raised threshold as Impact.
                if (colors[i].r >= .5f)
                {
                    rasiedCount++;
                }
            }

            // Example: 100x100 texels with givePercentage 20 gives max 8000. Then 6000 raised
            // texels read as 75% raised, and the 4000 flat ones read as 50% flattened.
            float giveCount = texSize * (givePercentage / 100f);
            float max = texSize - giveCount;

            float newRaisedPercentage = rasiedCount / max;
            newRaisedPercentage = Mathf.Clamp01(newRaisedPercentage);
            newRaisedPercentage *= 100f;

            float flatternedPer = (texSize - rasiedCount) / max;
            flatternedPer = Mathf.Clamp01(flatternedPer);
            flatternedPer *= 100f;

            //Update percentage
            UpdatePercent(newRaisedPercentage, flatternedPer);
        }
    }

    /// <summary>
    /// Stores the values for the getters, writes the flattened value to the debug text and notifies
    /// listeners.
    /// </summary>
    private void UpdatePercent(float raisedPercent, float flatternedPercent)
    {
        this.raisedPercent = raisedPercent;
        this.flatternedPercent = flatternedPercent;

        if (debugFlatternedText)
        {
            debugFlatternedText.text = flatternedPercent.ToString() + "%";
        }

        if(onMeshGroundPercentageUpdated != null)
        {
            onMeshGroundPercentageUpdated(raisedPercent, flatternedPercent);
        }
    }

    /// <summary>
    /// Round robin over touching colliders. It starts at the saved index, wraps to 0, and stops
    /// after impacting MaxIteration_Colliders awake bodies or on returning to the start. With three
    /// colliders and a saved index of 1 it visits 1, 2, 0 and stops; with six awake ones it impacts
    /// four and resumes at the fifth on the next tick.
    /// </summary>
    private void UpdateColliders()
    {
        if (previousIndex_Colliders < 0)
        {
            previousIndex_Colliders = 0;
        }

        // An index past the end, left behind by removals, is clamped to the last element.
        int initialIndex = previousIndex_Colliders >= colliders.Count ? colliders.Count - 1 : previousIndex_Colliders;
        int index = initialIndex;

        int iterated = 0;
        bool bSteppedOnce = false;
        if (colliders.Count > 0 && index >= 0)
        {
            //We want to impact up to "MaxIteration" colliders and make sure we can impact the current
            while (iterated < MaxIteration_Colliders)
            {
                if (index >= colliders.Count)
                {
                    index = 0;
                }

                // bSteppedOnce lets the first element be checked before the loop stops on coming back
                // round to initialIndex, so each element is visited at most once per call even
                // when all of them are asleep.
                if ((bSteppedOnce && index == initialIndex) || (initialIndex < 0 || index < 0 || colliders.Count == 0))
                {
                    break;
                }

                bool bCounted = true;
                Collider collider = colliders[index];
                if (collider)
                {
                    // Sleeping bodies and colliders without a rigidbody are skipped and do not use
                    // up an iteration.
                    if (collider.attachedRigidbody && !collider.attachedRigidbody.IsSleeping()) //If our rigidbody is not asleep we going to impact
                    {
                        Impact(collider.gameObject.transform.position, MeshGroundImpactorType.None, 1);
                    }
                    else
                    {
                        bCounted = false;
                    }
                }
                else //If our collider is null remove it
                {
                    // Drops destroyed colliders. Both index and initialIndex step back, so the
                    // element that shifts into this slot is not skipped and the stop check still
                    // matches.
                    colliders.RemoveAt(index);
                    index--;
                    initialIndex--;

                    bCounted = false;

                    if(colliders.Count == 0)
                    {
                        return;
                    }
                }

                index += 1;
                if (bCounted)
                {
                    iterated += 1;
                }

                bSteppedOnce = true;
            }
        }

        // Saved even when the loop breaks, so the next call resumes after the last visited
        // element.
        previousIndex_Colliders = index;
    }

    /// <summary>
    /// Same round robin as UpdateColliders, applied to impactor components. Each awake impactor
    /// that is active in the hierarchy casts every one of its points, using that point's scale and
    /// the impactor's type.
    /// </summary>
    private void UpdateImpactors()
    {
        if (previousIndex_Impactors < 0)
        {
            previousIndex_Impactors = 0;
        }

        int initialIndex = previousIndex_Impactors >= impactors.Count ? impactors.Count - 1 : previousIndex_Impactors;
        int index = initialIndex;

        int iterated = 0;
        bool bSteppedOnce = false;
        if (impactors.Count > 0 && index >= 0)
        {
            //We want to impact up to "MaxIteration" impactors and make sure we can impact the current
            while (iterated < MaxIteration_Impactors)
            {
                if (index >= impactors.Count)
                {
                    index = 0;
                }

                if ((bSteppedOnce && index == initialIndex) || (initialIndex < 0 || index < 0 || impactors.Count == 0))
                {
                    break;
                }

                bool bCounted = true;
                MeshGroundDisplacementImpactor impactor = impactors[index];
                if (impactor)
                {
                    //Only update impacts if we are awake and active in the hierarchy
                    if (impactor.GetRigidbody() && !impactor.GetRigidbody().IsSleeping() && impactor.gameObject.activeInHierarchy)
                    {
                        bool bImpactedGround = false;
                        MeshGroundImpactor[] mgiImpactors = impactor.GetImpactors();
                        if (mgiImpactors != null)
                        {
                            for(int i = 0; i < mgiImpactors.Length; i++)
                            {
                                if (mgiImpactors[i].transform)
                                {
                                    // OR-accumulated, so a single point that flattens at least one
                                    // texel is enough to report contact.
                                    bImpactedGround |= Impact(mgiImpactors[i].transform.position, impactor.GetImpactorType(), mgiImpactors[i].impactScale);
                                }
                            }
                        }

                        //We want to inform our impactor that we have interacted with ground
                        if (bImpactedGround)
                        {
                            // These calls only act when membership changes, so repeating them on
                            // every tick adds nothing.
                            impactor.StartGroundImpact(this);
                        }
                        else
                        {
                            impactor.StopGroundImpact(this);
                        }
                    }
                    else
                    {
                        bCounted = false;
                    }
                }
                else //If our impactor is null remove it
                {
                    // Same removal bookkeeping as for colliders.
                    impactors.RemoveAt(index);
                    index--;
                    initialIndex--;

                    bCounted = false;

                    if (impactors.Count == 0)
                    {
                        return;
                    }
                }

                index += 1;
                if (bCounted)
                {
                    iterated += 1;
                }

                bSteppedOnce = true;
            }
        }

        previousIndex_Impactors = index;
    }

    #region Public Functions

    public void Flatten()
    {
        Fill(false);
    }

    public void Raise()
    {
        Fill(true);
    }

    /// <summary>
    /// Sets every texel to white (raised), or when flattening to black or random bumpy values, then
    /// marks the texture for upload and recount. On the server the fill is also sent to all
    /// clients; on a client it changes only the local texture.
    /// </summary>
    public void Fill(bool bFilled)
    {
        // Returns early before networking is ready, so no fill happens before the network object
        // exists.
        if (networkObject == null)
        {
            return;
        }

        if (!texture)
        {
            return;
        }

        bRecalculateRaisedPercentage = true;

        Color[] colors = new Color[texture.width * texture.height];
        if (bBumpy && !bFilled)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = GetRndBumpyPixel();
            }
        }
        else
        {
            Color color = bFilled ? Color.white : Color.black;
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = color;
            }
        }

        texture.SetPixels(colors);

        //Clear updates
        networkObject.ClearBuffered(RPC_CLIENT_GROUND_UPDATE);

        bApplyTexture = true;

        //Send client full get ground
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_FILL, RPCRecievers.All, bFilled);
        }

        // A fresh fill counts as untouched, so fill requests are answered again until the next
        // impact.
        bTouchedSinceFill = false;
        bLastFilled = bFilled;
    }

    /// <summary>
    /// Casts down along the ground's own up axis, starting one unit above the point and reaching
    /// impact*2 units, against the MeshDisplacement layer only. The hit's texture coordinate is
    /// then turned into texels. Returns false when the type is not allowed or nothing is hit.
    /// </summary>
    public bool Impact(Vector3 point, MeshGroundImpactorType impactorType, int impact = 1)
    {
        if (allowed == MeshGroundAllowed.None)
        {
            return false;
        }

        // Flag test: a mask holding two type bits accepts an impactor that carries either one of
        // them.
        if(allowed == MeshGroundAllowed.Specific && (impactorType & specificAllowed) == 0)
        {
            return false;
        }

        //Derive texture point
        RaycastHit hit;
        if (Physics.Raycast(new Ray(point + transform.up, -transform.up), out hit, impact * 2f, meshDisplacement, QueryTriggerInteraction.Ignore))
        {
            return Impact(hit.textureCoord, impact);
        }

        return false;
    }

    /// <summary>
    /// Returns true if impacted
    /// Sends an RPC to the server to inform others of updates
    /// </summary>
    /// <param name="textureCoord"></param>
    /// <returns></returns>
    private bool Impact(Vector2 textureCoord, int impact = 1)
    {
        if (networkObject == null)
        {
            return false;
        }

        if (texture)
        {
            // Scales a UV from 0 to 1 to a texel index. A UV of exactly 1 gives width, which the
            // bounds check in the pixel overload skips.
            int pixelX = (int)(textureCoord.x * texture.width);
            int pixelY = (int)(textureCoord.y * texture.height);

            return Impact(pixelX, pixelY, impact);
        }

        return false;
    }

    /// <summary>
    /// Flattens texels in a rough disc around the centre and returns true if any raised texel
    /// changed. At impact 1, impactHalf is 3, i and j run from -3 to 2, and a texel is kept when
    /// i*i+j*j is at most 9+3 = 12, so (-3,1) at 10 is in and (-3,2) at 13 is out.
    /// </summary>
    private bool Impact(int pixelX, int pixelY, int impact = 1)
    {
        bool bReturn = false;

        int impactHalf = impact * ImpactArea_Half;
        float squaredRadius = impactHalf * impactHalf;
        for(int i = -impactHalf; i < impactHalf; i++)
        {
            for (int j = -impactHalf; j < impactHalf; j++)
            {
                if ((i * i + j * j) - squaredRadius <= impactHalf)
                {
                    int pixel_X = pixelX + i;
                    int pixel_Y = pixelY + j;

                    // Offsets outside the texture are skipped, so an impact at the edge affects
                    // only the part that lies on the texture.
                    if (pixel_X < 0 || pixel_Y < 0 || pixel_X >= texture.width || pixel_Y >= texture.height)
                    {
                        continue;
                    }

                    Color pixelColor = texture.GetPixel(pixel_X, pixel_Y);
                    // Only texels that are still raised get rewritten. Hitting an already flat
                    // spot leaves bReturn false, so nothing is queued or sent.
                    bool bImpacted = pixelColor.r >= .5f;
                    if (bImpacted)
                    {
                        //Impact tex
                        if (bBumpy)
                        {
                            texture.SetPixel(pixel_X, pixel_Y, GetRndBumpyPixel());
                        }
                        else
                        {
                            texture.SetPixel(pixel_X, pixel_Y, Color.black);
                        }

                        bReturn = true;
                    }
                }
            }
        }

        if (bReturn)
        {
            bApplyTexture = true;

            bRecalculateRaisedPercentage = true;

            if (networkObject.IsServer())
            {
                // Only the centre texel and the scale are sent. Clients rerun the same disc, and
                // in bumpy mode they draw their own random values.
                updatePacket.impactPixels.Add(new MeshGroundImpact
                {
                    impact = impact,
                    pixelX = pixelX,
                    pixelY = pixelY
                });

                if(updatePacket.impactPixels.Count >= MaxFlush)
                {
                    ServerFlushUpdates();
                }
            }

            bTouchedSinceFill = true;
        }

        return bReturn;
    }

    /// <summary>
    /// Sends batched impacts as a buffered RPC, so clients that join later replay them after their
    /// fill, until the next Fill clears the buffer.
    /// </summary>
    private void ServerFlushUpdates()
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if(updatePacket.impactPixels.Count > 0)
        {
            networkObject.SendRPC(RPC_CLIENT_GROUND_UPDATE, RPCRecievers.AllBuffered, updatePacket.SerializeNonAlloc());

            updatePacket.impactPixels.Clear();
        }
    }

    /// <summary>
    /// An object with impactor components anywhere under its network behaviour registers those
    /// impactors, without duplicates. Any other collider is tracked as a plain collider.
    /// </summary>
    public void CollisionEnterHit(GameObject gameObject, Collider collider = null)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        bool bAddedImpactor = false;
        if (hawkNetworkBehaviour)
        {
            //Because there can be multiple impactors on a hawknet behaviour
            MeshGroundDisplacementImpactor[] impactors = hawkNetworkBehaviour.GetComponentsInChildren<MeshGroundDisplacementImpactor>();
            if (impactors.Length > 0)
            {
                foreach (var impactor in impactors)
                {
                    if(!this.impactors.Contains(impactor))
                    {
                        this.impactors.Add(impactor);
                    }
                }
                bAddedImpactor = true;
            }
        }

        if(!bAddedImpactor && collider)
        {
            colliders.Add(collider);
        }
    }

    /// <summary>
    /// Mirrors CollisionEnterHit. Impactors are also told to stop ground contact before they leave
    /// the list.
    /// </summary>
    public void CollisionExitHit(GameObject gameObject, Collider collider = null)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        bool bAddedImpactor = false;
        if (hawkNetworkBehaviour)
        {
            //Because there can be multiple impactors on a hawknet behaviour
            MeshGroundDisplacementImpactor[] impactors = hawkNetworkBehaviour.GetComponentsInChildren<MeshGroundDisplacementImpactor>();
            if (impactors.Length > 0)
            {
                foreach (var impactor in impactors)
                {
                    if (impactor)
                    {
                        impactor.StopGroundImpact(this);
                    }

                    this.impactors.Remove(impactor);
                }
                bAddedImpactor = true;
            }
        }

        if (!bAddedImpactor && collider)
        {
            colliders.Remove(collider);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        CollisionEnterHit(collision.gameObject, collision.collider);
    }

    private void OnCollisionExit(Collision collision)
    {
        CollisionExitHit(collision.gameObject, collision.collider);
    }

    #endregion

    #region Network Calls

    /// <summary>
    /// Replays the server's impacts from texel coordinates, so clients do not repeat the raycast.
    /// </summary>
    private void ClientGroundUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        updatePacket.Deserialize(reader.ReadBytesAndSize());

        if (allowed == MeshGroundAllowed.None)
        {
            return;
        }

        int count = updatePacket.impactPixels.Count;
        for (int i = 0; i < count; i++)
        {
            MeshGroundImpact impact = updatePacket.impactPixels[i];

            Impact(impact.pixelX, impact.pixelY, impact.impact);
        }
    }

    private void ClientRecieveFullUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        //Copy data because unsafe functions down the line
        ArraySegment<byte> bufferSeg = reader.ReadBytesAndSize().Copy();
        deserializeableFullTextures.Enqueue(bufferSeg);
    }

    /// <summary>
    /// Fill sent by the server. The server ignores it because it already filled locally.
    /// </summary>
    private void ClientFill(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        Fill(reader.ReadBoolean());
    }

    /// <summary>
    /// Client sends server a request for a fill
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="info"></param>
    private void ServerRequestFill(HawkNetReader reader, HawkRPCInfo info)
    {
        // Once the ground has been impacted after the last fill, the request gets no reply.
        if (!bTouchedSinceFill)
        {
            networkObject.SendRPC(RPC_CLIENT_FILL, info.sender, bLastFilled);
        }
    }

    #endregion

    public void SetTextures(MeshGroundTextureOverride textureOverride)
    {
        if (material)
        {
            material.SetTexture(TouchedID, textureOverride.touched);
            material.SetTexture(NotTouchedID, textureOverride.notTouched);
            material.SetTexture(TouchedNormalID, textureOverride.touchedNormal);
            material.SetTexture(NotTouchedNormalID, textureOverride.notTouchedNormal);
        }
    }

    /// <summary>
    /// Changing the rules ends ground contact for every tracked impactor. Contact starts again on
    /// the next impact that passes the new rules.
    /// </summary>
    public void SetAllowed(MeshGroundAllowed allowed)
    {
        this.allowed = allowed;

        foreach (var impactor in impactors)
        {
            if (impactor)
            {
                impactor.StopGroundImpact(this);
            }
        }
    }

    public void SetSpecificAllowed(MeshGroundImpactorType specificAllowed)
    {
        this.specificAllowed = specificAllowed;

        foreach (var impactor in impactors)
        {
            if (impactor)
            {
                impactor.StopGroundImpact(this);
            }
        }
    }

    public void SetMeshHeight(float meshHeight)
    {
        if (material)
        {
            // Keeps the shader's mesh height between 0 and 5.
            meshHeight = Mathf.Clamp(meshHeight, 0f, 5f);
            material.SetFloat(MeshHeightID, meshHeight);
        }
    }

    /// <summary>
    /// Changes the bumpy mode and, when asked, rewrites the current texture. Turning bumpy on gives
    /// flattened texels new random values; turning it off snaps every texel to pure black or white
    /// at the 0.5 threshold.
    /// </summary>
    public void SetBumpy(bool bBumpy, float bumpyNess = .49f, bool bApplyToTexture = false)
    {
        this.bBumpy = bBumpy;
        this.bumpyNess = bumpyNess;

        if (bApplyToTexture && texture)
        {
            Color[] colors = texture.GetPixels();
            if (bBumpy)
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    if (colors[i].r < .5f)
                    {
                        colors[i] = GetRndBumpyPixel();
                    }
                }
            }
            else
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    if (colors[i].r < .5f)
                    {
                        colors[i] = Color.black;
                    }
                    else
                    {
                        colors[i] = Color.white;
                    }
                }
            }

            texture.SetPixels(colors);
        }
    }

    public float GetRaisedPercent()
    {
        return raisedPercent;
    }

    public float GetFlatternedPercent()
    {
        return flatternedPercent;
    }

    #region Private Utilities

    /// <summary>
    /// Grey between 0 and bumpyNess, because a random value above bumpyNess is clamped to it. With
    /// bumpyNess 0.3, for example, every result lies from 0 to 0.3.
    /// </summary>
    public Color GetRndBumpyPixel()
    {
        return Mathf.Clamp(UnityEngine.Random.value, 0f, bumpyNess) * Color.white;
    }

    /// <summary>
    /// Falls back to General when no WobblySurfaceMaterial is attached.
    /// </summary>
    public WobblySurface GetWobblySurface()
    {
        if (!wobblySurfaceMaterial)
        {
            return WobblySurface.General;
        }

        return wobblySurfaceMaterial.GetWobblySurface();
    }

    #endregion
}

/// <summary>
/// One impact point of an impactor. impactScale multiplies both the disc radius in texels and the
/// raycast length.
/// </summary>
[Serializable]
public class MeshGroundImpactor
{
    public Transform transform;
    [Range(1, 10)] public int impactScale = 1;
}

/// <summary>
/// Tracks which grounds this component is touching and reports when contact starts and finishes.
/// The server syncs that state to clients.
/// </summary>
public class MeshGroundDisplacementImpactor : MonoBehaviour
{
    private const float TerrainScale = .08f; //8cms, 0.08m
    private const float ServerImpactUpdateInterval = 2f;

    private byte RPC_CLIENT_START_FINISH_IMPACT;

    public Action onStartedGroundImpact;
    public Action onFinishedGroundImpact;

    [SerializeField]
    private MeshGroundImpactorType impactorType = MeshGroundImpactorType.None; //only if specific allowed
    [SerializeField]
    private MeshGroundImpactor[] impactors;

    private Rigidbody rigidbody;

    private List<MeshGroundDisplacement> impactingGrounds = new List<MeshGroundDisplacement>();
    private Coroutine finishedImpactCoroutine;
    private HawkNetworkObject networkObject;
    private bool bImpacting = false;
    private bool bServerLastSyncedImpacting = false;
    private float lastSyncedImpactTime = 0f;

    private WaitForSeconds finishedImpactDelay = new WaitForSeconds(.3f);

    private void Awake()
    {
        // Rigidbody on this object or a parent. Its sleep state decides whether grounds process
        // this impactor.
        rigidbody = gameObject.GetComponentElseParent<Rigidbody>();

        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            // Hooks into the network behaviour's lifecycle. networkObject stays null until
            // NetworkStart, and until then Update does nothing.
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_START_FINISH_IMPACT = networkObject.RegisterRPC(ClientStartFinishImpact);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void Update()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            ServerUpdateImpacting();
        }
    }

    /// <summary>
    /// Sends the impacting state only when it differs from the last one sent and at least 2 s have
    /// passed since the previous send.
    /// </summary>
    private void ServerUpdateImpacting()
    {
        if(bImpacting == bServerLastSyncedImpacting)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        if (Time.time - lastSyncedImpactTime >= ServerImpactUpdateInterval)
        {
            lastSyncedImpactTime = Time.time;
            bServerLastSyncedImpacting = bImpacting;
            //Start/Fin impact RPC
            networkObject.SendRPC(RPC_CLIENT_START_FINISH_IMPACT, RPCRecievers.All, bImpacting);
        }
    }

    private void OnStartedGroundImpact()
    {
        bImpacting = true;

        onStartedGroundImpact?.Invoke();
    }

    private void OnFinishedGroundImpact()
    {
        bImpacting = false;

        onFinishedGroundImpact?.Invoke();
    }

    /// <summary>
    /// Counts distinct grounds. The started callback fires only for the first one, and any pending
    /// delayed finish is cancelled.
    /// </summary>
    public void StartGroundImpact(MeshGroundDisplacement groundDisplacement)
    {
        if (!impactingGrounds.Contains(groundDisplacement))
        {
            impactingGrounds.Add(groundDisplacement);

            if (finishedImpactCoroutine != null)
            {
                StopCoroutine(finishedImpactCoroutine);
            }

            if (impactingGrounds.Count == 1)
            {
                OnStartedGroundImpact();
            }
        }
    }

    /// <summary>
    /// The finish is delayed 0.3 s and then rechecked, so leaving one ground and touching another
    /// within that time does not end contact.
    /// </summary>
    public void StopGroundImpact(MeshGroundDisplacement groundDisplacement)
    {
        if (impactingGrounds.Remove(groundDisplacement))
        {
            if (impactingGrounds.Count == 0)
            {
                if (finishedImpactCoroutine != null)
                {
                    StopCoroutine(finishedImpactCoroutine);
                }

                finishedImpactCoroutine = StartCoroutine(StopGroundImpact_Coroutine());
            }
        }
    }

    private IEnumerator StopGroundImpact_Coroutine()
    {
        yield return finishedImpactDelay;

        if (impactingGrounds.Count == 0)
        {
            OnFinishedGroundImpact();
        }
    }

    /// <summary>
    /// Clients take the impacting state from the server, while the server keeps the state it
    /// derives locally.
    /// </summary>
    private void ClientStartFinishImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            OnStartedGroundImpact();
        }
        else
        {
            OnFinishedGroundImpact();
        }
    }

    public MeshGroundImpactor[] GetImpactors()
    {
        return impactors;
    }

    public MeshGroundImpactorType GetImpactorType()
    {
        return impactorType;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public bool IsImpacting()
    {
        return bImpacting;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        if (impactors != null)
        {
            for(int i = 0; i < impactors.Length; i++)
            {
                var impactorData = impactors[i];
                if (impactorData != null)
                {
                    if (impactorData.transform)
                    {
                        // The radius is ImpactArea times scale times 0.08, which is 0.48 units at
                        // scale 1.
                        Gizmos.DrawWireSphere(impactorData.transform.position, MeshGroundDisplacement.ImpactArea * impactorData.impactScale * TerrainScale);
                    }
                }
            }
        }
    }
}
