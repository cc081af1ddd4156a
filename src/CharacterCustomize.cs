/*
 * Dresses a skinned character in up to four pooled clothing pieces (hat, top, bottom, outfit),
 * tints it, fades it near a gameplay camera and keeps this in step over the network. Slot changes
 * go through SetClothingPiece, which binds the piece to the character's bones and calls
 * DirtyClothes. A coroutine then folds any number of changes into one pass: it shows or hides
 * pieces, has the server broadcast the clothes data, and rebakes the LODGroup's first LOD with the
 * clothing renderers. Colour and render cutoff are written into one MaterialPropertyBlock applied
 * to the skinned mesh. The server holds the deciding state: clients send custom-mask requests to
 * it, and it pushes colours, masks, clothes and the allow-customs flag to clients, replaying masks
 * and clothes to each newly connected non-host player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent, ExecuteInEditMode, ExecuteAlways]
public class CharacterCustomize : HawkNetworkSubBehaviour
{
    [SerializeField] private SkinnedMeshRenderer skinnedMesh;
    /// <summary>
    /// When set, OnEnable and OnDisable add or remove the camera pre-cull callback that fades the
    /// character by camera distance.
    /// </summary>
    [SerializeField] private bool bAllowUseCharacterCutoff;
    [SerializeField] private int lod0Index;
    /// <summary>
    /// When false, the server sends no clothes RPCs and incoming clothes RPCs are ignored.
    /// </summary>
    [SerializeField] private bool bIsNetworked = true;
    /// <summary>
    /// Rate of the colour transition per second of Time.deltaTime; at 1.0 a full transition takes
    /// about one second.
    /// </summary>
    private const float SmoothCharacterColor = 1.0f;
    
    /// <summary>
    /// Bone GameObject name to bone Transform, filled once from the skinned mesh and passed to each
    /// piece so it can bind to this skeleton by name.
    /// </summary>
    private Dictionary<string, Transform> bonesMap = new Dictionary<string, Transform>();

    /// <summary>
    /// Live list of attached pieces; AttachClothing adds and UnattachClothing removes. Enable,
    /// disable, layer and allow-customs changes are all pushed through it.
    /// </summary>
    private List<ClothingPiece> attachedClothing = new List<ClothingPiece>(4);
    /// <summary>
    /// One mask per clothing slot, indexed by the numeric ClothingSelectionType value; the client
    /// handler ignores indices outside 0 to 3.
    /// </summary>
    private byte[] customMasks = new byte[4];

    /// <summary>
    /// Tint read from the shared material in Awake; a timed colour change returns to this value.
    /// </summary>
    private Color defaultCharacterColor;
    private Color previousCharacterColor;
    private Color currentCharacterColor;
    private bool bLerpCharacterColor;
    /// <summary>
    /// Blend factor from previousCharacterColor to currentCharacterColor; it starts at 0 and the
    /// coroutine raises it by delta time until it passes 1.
    /// </summary>
    private float lerpCharacterColor;
    private float timeTillDefaultColor;

    private ClothingPiece clothingOutfit;
    private ClothingPiece clothingHat;
    private ClothingPiece clothingTop;
    private ClothingPiece clothingBottom;

    /// <summary>
    /// Set while a clothes refresh is pending; OnEnable restarts the refresh if it is still set.
    /// </summary>
    private bool bClothesDirty;
    /// <summary>
    /// Stops the dirty coroutine waiting for a network object and stops it broadcasting clothes;
    /// set just before teardown.
    /// </summary>
    private bool bDontSyncClothes;
    private bool bAllowedCustoms = true;
    /// <summary>
    /// Each handle that has switched customs off; customs come back on only when this list is empty
    /// again.
    /// </summary>
    private List<object> notAllowedCustomsHandles = new List<object>();
    private LODGroup lodGroup;
    private static Array ClothingSelectionTypeArray;
    private MaterialPropertyBlock materialProperty;

    private Action<ClothingPiece> onClothesModifiedAction;
    /// <summary>
    /// Kept in a field so one delegate instance is handed to every threaded serialize call instead
    /// of a new one each time.
    /// </summary>
    private OnThreadSerialized serializedClothesNetworkCallback;

    public Action<CharacterCustomize> onClothesChanged;
    
    private byte RPC_CLIENT_CHANGED_COLOR;
    private byte RPC_CLIENT_CHANGED_CLOTHES;
    private byte RPC_CLIENT_SET_CUSTOM_MASK;
    private byte RPC_SERVER_SET_CUSTOM_MASK;
    private byte RPC_CLIENT_SET_ALLOW_CUSTOMS;
    private Renderer characterLOD1;
    private static int _CutoffID = Shader.PropertyToID("_Cutoff");
    private static int _TintID = Shader.PropertyToID("_Tint");
    /// <summary>
    /// Shared scratch lists for all instances; they hold data only for the length of a single bake
    /// call.
    /// </summary>
    private static List<Renderer> StaticRendererCacheLocal = new List<Renderer>();
    private static List<Renderer> StaticRendererCache = new List<Renderer>();
    /// <summary>
    /// Squared distances: 6.25 is 2.5 units squared and 12.25 is 3.5 units squared, so the fade
    /// runs between those two camera distances.
    /// </summary>
    private const float FadeEndSqr = 6.25f;
    private const float FadeStartSqr = 12.25f;
    private bool bDestroyed;
    private static WobblyNetworkManager NetworkManager;
    private static GameplayCameraManager CameraManager;
    private static ClothingManager ClothingManager;
    private Coroutine dirtyClothesCoroutine;
    private Coroutine updateLODAndBoundsCoroutine;
    private Coroutine updateCharacterColorCoroutine;
    private LOD[] defaultLODs;
    private LOD[] currentLODs;
    /// <summary>
    /// Timestep of the last accepted clothes RPC; any RPC whose stamp is not strictly greater is
    /// dropped.
    /// </summary>
    private ulong previousStamp = 0;

    public CharacterCustomize()
    {
        // One delegate instance is reused for every add and remove on a piece's onClothesModified.
        this.onClothesModifiedAction = OnClothesModified;
    }

    void Awake()
    {
        this.materialProperty = new MaterialPropertyBlock();

        if (skinnedMesh)
        {
            // The tint comes from the shared material, not the property block, so it is the colour
            // the character has before any override.
            defaultCharacterColor = skinnedMesh.sharedMaterial.GetColor(_TintID);
        }

        currentCharacterColor = defaultCharacterColor;
        previousCharacterColor = defaultCharacterColor;
        
        // Cached in a static field, so the enum is read only once for all instances.
        if (ClothingSelectionTypeArray == null)
            ClothingSelectionTypeArray = Enum.GetValues(typeof(ClothingSelectionType));

        if (Application.isPlaying && skinnedMesh)
        {
            SkinnedMeshEnableDisable skinnedMeshEnableDisable = skinnedMesh.gameObject.GetComponent<SkinnedMeshEnableDisable>();
            if (skinnedMeshEnableDisable != null)
            {
                skinnedMeshEnableDisable.onEnable += this.OnCharacterEnable;
                skinnedMeshEnableDisable.onDisable += this.OnCharacterDisable;

                // Calls the handler that matches the component's current state at once, so clothes
                // visibility and subscriptions start in step with it.
                if (skinnedMeshEnableDisable.enabled)
                {
                    this.OnCharacterEnable();
                }
                else
                {
                    this.OnCharacterDisable();
                }
            }
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // When the network object is destroyed, OnPreDestroy returns the clothes to the pool and
        // destroys this GameObject.
        networkObject.onDestroy.AddCallback(this.OnPreDestroy);
        this.serializedClothesNetworkCallback = this.SerializedClothesNetworkCallback;
    }
    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The byte IDs returned here are what SendRPC uses later; they are set only once
        // RegisterRPCs has run.
        RPC_CLIENT_CHANGED_COLOR = networkObject.RegisterRPC(ClientCharacterColorChanged);
        RPC_CLIENT_CHANGED_CLOTHES = networkObject.RegisterRPC(ClientCharacterClothesChanged);
        RPC_CLIENT_SET_CUSTOM_MASK = networkObject.RegisterRPC(ClientSetCustomMask);
        RPC_SERVER_SET_CUSTOM_MASK = networkObject.RegisterRPC(ServerSetCustomMask);
        RPC_CLIENT_SET_ALLOW_CUSTOMS = networkObject.RegisterRPC(ClientSetAllowedCustoms);
    }

    void OnCharacterDisable()
    {
        // Enabling or disabling the skinned mesh's GameObject is routed to this component's own
        // enable logic, so clothes hide and show with the mesh.
        this.OnDisable(); 
    }

    void OnCharacterEnable()
    {
        this.OnEnable();
    }

    public void RemoveAllClothes()
    {
        // Unity's overloaded null check: returns early when the component has already been
        // destroyed.
        if (!this)
        {
            return;
        }
        
        // Clearing the list first means the Remove inside UnattachClothing finds nothing; each
        // piece is still unbound and pooled or destroyed.
        this.attachedClothing.Clear();
        this.UnattachClothing(this.clothingHat);
        this.UnattachClothing(this.clothingTop);
        this.UnattachClothing(this.clothingBottom);
        this.UnattachClothing(this.clothingOutfit);
        
        this.clothingHat = null;
        this.clothingTop = null;
        this.clothingBottom = null;
        this.clothingOutfit = null;
    }

    void OnEnable()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        if (updateLODAndBoundsCoroutine != null)
        {
            updateLODAndBoundsCoroutine = StartCoroutine(UpdateCharacterLODsAndBounds());
        }

        if (updateCharacterColorCoroutine != null)
        {
            updateCharacterColorCoroutine = StartCoroutine(UpdateCharacterColor());
        }
        
        // A coroutine stops when its GameObject goes inactive but its handle field stays set;
        // clearing it lets DirtyClothes start a fresh refresh.
        if (bClothesDirty)
        {
            this.dirtyClothesCoroutine = null;
            this.DirtyClothes();
        }

        if (CameraManager == null)
        {
            CameraManager = GameplayCameraManager.Instance;
        }

        if (bAllowUseCharacterCutoff && CameraManager != null)
        {
            // Removing before adding keeps the callback from being registered twice across
            // repeated enables.
            CameraManager.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            CameraManager.onCameraPreCull.AddCallback(OnCameraPreCull);
        }

        // Pieces hidden by OnDisable are shown again; destroyed entries are skipped.
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            if (attachedClothing[i] != null && !attachedClothing[i].IsDestroyed())
            {
                attachedClothing[i].Show();
            }
        }

        if (NetworkManager == null)
        {
            NetworkManager = WobblyNetworkManager.Instance;
        }

        if (ClothingManager == null)
        {
            ClothingManager = ClothingManager.Instance;
        }
        
        // Any earlier subscription is removed first, so the handler is never subscribed twice.
        NetworkManager.onServerPlayerConnected -= this.OnServerPlayerConnected;
        NetworkManager.onServerPlayerConnected += this.OnServerPlayerConnected;
    }

    void OnDisable()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        
        if (bAllowUseCharacterCutoff && CameraManager != null)
        {
            CameraManager.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
        
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            if (attachedClothing[i] != null && !attachedClothing[i].IsDestroyed())
            {
                attachedClothing[i].Hide();
            }
        }
        
        if (NetworkManager != null)
        {
            NetworkManager.onServerPlayerConnected -= this.OnServerPlayerConnected;
        }
    }

    void OnDestroy()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Clearing the mesh makes ApplyPropertyBlock and the pre-cull fade return early after
        // destruction.
        this.skinnedMesh = null;

        // Lets OnPreDestroy tell that Unity has already destroyed this object, so it does not tear
        // it down a second time.
        this.bDestroyed = true;
    }

    private void PopulateBonesMap()
    {
        if (!skinnedMesh)
        {
            return;
        }

        // Runs only once; later calls keep the map built from the first bone list.
        if (this.bonesMap.Count != 0)
        {
            return;
        }

        for (int i = 0; i < skinnedMesh.bones.Length; i++)
        {
            // Dictionary.Add throws if two bones share a GameObject name.
            this.bonesMap.Add(skinnedMesh.bones[i].gameObject.name, skinnedMesh.bones[i]);
        }
    }

    private void OnPreDestroy(HawkNetworkObject networkObject)
    {
        if (!this.bDestroyed)
        {
            // Set first so a pending dirty coroutine stops waiting and does not broadcast while
            // the clothes are being removed.
            this.bDontSyncClothes = true;
            this.RemoveAllClothes();
            Destroy(gameObject);
        }
    }

    void BakeLODs()
    {
        // The LODGroup's original LODs are read once from the root bone and kept as the base that
        // every bake rebuilds from.
        if (defaultLODs == null)
        {
            Transform rootBone = this.skinnedMesh.rootBone;
            this.lodGroup = rootBone.gameObject.GetComponent<LODGroup>();
            if (!lodGroup)
            {
                Debug.LogError(rootBone.gameObject.name + " has no lodgroup", this.gameObject);
                return;
            }
            defaultLODs = lodGroup.GetLODs();
        }

        if (currentLODs == null)
        {
            // LOD is a struct, so this copies each level's settings; the renderers array of each
            // level is still shared with defaultLODs until a bake assigns a new one.
            currentLODs = new LOD[Mathf.Max(1, defaultLODs.Length)];
            for (int i = 0; i < defaultLODs.Length; i++)
            {
                currentLODs[i] = defaultLODs[i];
            }
        }

        BakeLOD0_Internal();
        // The rebuilt array must be written back with SetLODs; changing currentLODs alone does not
        // affect the LODGroup.
        lodGroup.SetLODs(currentLODs);
    }

    private void BakeLOD0_Internal()
    {
        //Bake LOD0
        {
            // Only hat, top and bottom renderers are added to LOD0; an outfit's renderers are not
            // included here.
            StaticRendererCache.Clear();

            if (this.clothingHat)
            {
                // Unity's list overload refills the local list with the renderers under this
                // piece, which are then appended to the combined cache.
                this.clothingHat.GetComponentsInChildren(StaticRendererCacheLocal);
                StaticRendererCache.AddRange(StaticRendererCacheLocal);
            }

            if (this.clothingTop)
            {
                this.clothingTop.GetComponentsInChildren(StaticRendererCacheLocal);
                StaticRendererCache.AddRange(StaticRendererCacheLocal);
            }

            if (this.clothingBottom)
            {
                this.clothingBottom.GetComponentsInChildren(StaticRendererCacheLocal);
                StaticRendererCache.AddRange(StaticRendererCacheLocal);
            }

            // Example: default LOD0 with 2 renderers plus a hat with 1 and a top with 3 gives an
            // array of 6, with the character's renderers first.
            Renderer[] renderers = new Renderer[StaticRendererCache.Count + defaultLODs[0].renderers.Length];
            int index = 0;
            for (int i = 0; i < defaultLODs[0].renderers.Length; ++i)
            {
                renderers[index++] = defaultLODs[0].renderers[i];
            }

            for (int i = 0; i < StaticRendererCache.Count; ++i)
            {
                renderers[index++] = StaticRendererCache[i];
            }

            // A fresh array replaces the level's renderers, so defaultLODs keeps its original list
            // and the next bake starts again from it.
            this.currentLODs[0].renderers = renderers;
        }
    }

    private void BakeLOD1_Internal()
    {
        // Builds LOD1 from baked meshes: each piece's skinned renderers are baked against the
        // character root bone, followed by one baked copy of the character itself.
        StaticRendererCache.Clear();
        if (this.clothingHat)
        {
            this.BakeMeshRendersInClothingPiece(this.clothingHat, StaticRendererCache);
            this.clothingHat.ApplyProperty();
        }

        if (this.clothingTop)
        {
            this.BakeMeshRendersInClothingPiece(this.clothingTop, StaticRendererCache);
            this.clothingTop.ApplyProperty();
        }

        if (this.clothingBottom)
        {
            this.BakeMeshRendersInClothingPiece(this.clothingBottom, StaticRendererCache);
            this.clothingBottom.ApplyProperty();
        }

        if (!characterLOD1)
        {
            // The character's baked mesh is made once and reused on every later bake.
            characterLOD1 = UnitySingleton<SkinnedMeshBakerManager>.Instance.CreateBakedSkinnedMesh(skinnedMesh, skinnedMesh.rootBone, true);
        }
        StaticRendererCache.Add(characterLOD1);

        int count = StaticRendererCache.Count;
        // If the group has only one default level, LOD1 holds just the baked clothing and
        // character renderers.
        bool bHasLOD1 = defaultLODs.Length > 1;
        if (bHasLOD1)
        {
            count += defaultLODs[1].renderers.Length;
        }

        Renderer[] renderers = new Renderer[count];
        int index = 0;
        if (bHasLOD1)
        {
            for (int i = 0; i < defaultLODs[1].renderers.Length; ++i)
            {
                renderers[index++] = defaultLODs[1].renderers[i];
            }
        }

        for (int i = 0; i < StaticRendererCache.Count; ++i)
        {
            renderers[index++] = StaticRendererCache[i];
        }

        this.currentLODs[1].renderers = renderers;
    }

    private void BakeMeshRendersInClothingPiece(ClothingPiece clothingPiece, List<Renderer> baked)
    {
        // Clearing the piece's earlier baked renderers first keeps repeated bakes from piling up
        // copies.
        clothingPiece.ClearBakedRenderers();
        StaticRendererCacheLocal.Clear();
        clothingPiece.GetComponentsInChildren(StaticRendererCacheLocal);
        SkinnedMeshBakerManager bakeManager = UnitySingleton<SkinnedMeshBakerManager>.Instance;
        for (int i = 0; i < StaticRendererCacheLocal.Count; ++i)
        {
            // Only SkinnedMeshRenderers are baked; other renderers under the piece are left out of
            // the result.
            if (StaticRendererCacheLocal[i] is SkinnedMeshRenderer skinned)
            {
                Renderer renderer = bakeManager.CreateBakedSkinnedMesh(skinned, skinnedMesh.rootBone, true);
                baked.Add(renderer);
                clothingPiece.AddBakedRenderers(renderer);
            }
        }
    }

    private ClothingPiece AttachClothing(ClothingPiece clothingPieceInstance)
    {
        if (!clothingPieceInstance)
            return null;

        // The piece is recorded before binding, so enable, layer and customs changes reach it.
        this.attachedClothing.Add(clothingPieceInstance);

        if (bonesMap.Count == 0)
            PopulateBonesMap();

        if (clothingPieceInstance)
        {
            // Binds the piece to this skeleton through the name map and gives it the character
            // mesh's layer.
            clothingPieceInstance.AttachBones(this, skinnedMesh.gameObject.layer, skinnedMesh.rootBone, bonesMap);

            // Any change on the piece calls DirtyClothes, which schedules a refresh and resync.
            clothingPieceInstance.onClothesModified.AddCallback(onClothesModifiedAction);
            clothingPieceInstance.SetAllowedCustom(bAllowedCustoms);
            // Starts the piece with a cutoff of 0; the next camera pre-cull sets the real value.
            clothingPieceInstance.UpdatePropertyBlock(0f);
            // New pieces match the character's visibility: hidden if this component is disabled or
            // the object is inactive.
            if (enabled && gameObject.activeInHierarchy)
            {
                clothingPieceInstance.Show();
            }
            else
            {
                clothingPieceInstance.Hide();
            }
        }

        return clothingPieceInstance;
    }

    private void UnattachClothing(ClothingPiece clothingPieceInstance)
    {
        if (!clothingPieceInstance)
            return;

        clothingPieceInstance.ClearBakedRenderers();
        attachedClothing.Remove(clothingPieceInstance);
        // With a ClothingManager the piece is unbound, unsubscribed and returned to the pool for
        // reuse; without one it is destroyed.
        if (ClothingManager != null)
        {
            clothingPieceInstance.DeattachBones();
            clothingPieceInstance.onClothesModified.RemoveCallback(onClothesModifiedAction);
            UnitySingleton<ClothingPoolingManager>.Instance.MakeAvaliable(clothingPieceInstance);
        }
        else
        {
            Destroy(clothingPieceInstance.gameObject);
        }
    }

    public void SetLayer(int layer)
    {
        if (skinnedMesh)
        {
            skinnedMesh.gameObject.layer = layer;
        }
        
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            if (attachedClothing[i])
            {
                attachedClothing[i].SetLayer(layer);
            }
        }
    }

    /// <summary>
    /// Blends the tint over about a second when smoothing is on, then waits out
    /// timeTillDefaultColor; only on the server, and only when that wait was above 0, does it start
    /// a smooth change back to the default colour.
    /// </summary>
    IEnumerator UpdateCharacterColor()
    {
        if (bLerpCharacterColor)
        {
            while (lerpCharacterColor <= 1)
            {
                yield return null;
                lerpCharacterColor += Time.deltaTime * SmoothCharacterColor;

                if (materialProperty != null)
                {
                    // Color.Lerp clamps its factor, so a last step that overshoots 1 still gives
                    // the exact target colour.
                    materialProperty.SetColor(_TintID, Color.Lerp(previousCharacterColor, currentCharacterColor, lerpCharacterColor));
                }
                
                ApplyPropertyBlock();
            }
        }

        yield return new WaitForSeconds(timeTillDefaultColor);

        this.updateCharacterColorCoroutine = null;
        if (timeTillDefaultColor > 0 && networkObject.IsServer())
        {
            // Called with the default arguments, so the time until default is 0 and the default
            // colour stays.
            this.SetCharacterColor(defaultCharacterColor, true);
        }
    }

    /// <summary>
    /// Several DirtyClothes calls in one frame share this single coroutine, so the refresh and
    /// broadcast run once per batch.
    /// </summary>
    IEnumerator DirtyClothesUpdate()
    {
        //Wait until network start if it has a network object
        do
        {
            // Always yields at least one frame, then keeps waiting until a network object exists
            // unless syncing has been switched off.
            yield return null; //Active coroutine
        }
        while (this.networkObject == null && !this.bDontSyncClothes);
        
        bClothesDirty = false;
        OnClothesChanged();
        
        if (!bDontSyncClothes && networkObject.IsServer())
        {
            this.ServerCharacterClothesChanged();
        }

        // Any bake still pending is replaced so only the newest clothing set is baked.
        if (this.updateLODAndBoundsCoroutine != null)
        {
            StopCoroutine(this.updateLODAndBoundsCoroutine);
        }

        updateLODAndBoundsCoroutine = StartCoroutine(UpdateCharacterLODsAndBounds());
        this.dirtyClothesCoroutine = null;
    }

    /// <summary>
    /// The bake runs one frame after the request and bounds are recalculated two frames after the
    /// bake.
    /// </summary>
    IEnumerator UpdateCharacterLODsAndBounds()
    {
        yield return null;

        BakeLODs();

        yield return null;

        yield return null;

        if (lodGroup)
        {
            lodGroup.RecalculateBounds();
        }
    }

    public void ApplyPropertyBlock()
    {
        if (this.skinnedMesh == null)
        {
            return;
        }
        
        // The whole block, tint and cutoff together, is applied to the character mesh on each
        // call.
        this.skinnedMesh.SetPropertyBlock(this.materialProperty);
    }

    public void RndClothing(ClothingSelectionType selectionType, ClothingScriptableObject overrideClothesData = null)
    {
        ClothingPiece clothingPiece = null;
        if (overrideClothesData)
        {
            clothingPiece = ClothingManager.GetRandomClothing(selectionType, overrideClothesData);
        }
        else
        {
            clothingPiece = ClothingManager.GetRandomClothing(selectionType);
        }

        // The random piece is a template; SetClothingPiece takes a pooled instance of it.
        SetClothingPiece(selectionType, clothingPiece);
    }

    public void RemoveClothing(ClothingSelectionType selectionType)
    {
        SetClothingPiece(selectionType, null);
    }

    public void SetClothingPiece(ClothingSelectionType clothingSelection, ClothingPiece clothingPiece, ClothingPieceData? data = null)
    {
        //if clothing exist then remove it
        ClothingPiece currentClothing = this.GetCurrentClothing(clothingSelection);
        // The old piece is returned to the pool or destroyed before the slot is refilled.
        if (currentClothing != null)
        {
            this.UnattachClothing(currentClothing);
        }

        //replace and attach new clothing
        currentClothing = UnitySingleton<ClothingPoolingManager>.Instance.PopOrAllocClothing(clothingPiece);
        this.SetCurrentClothing(clothingSelection, currentClothing);
        this.AttachClothing(currentClothing);

        //restore whatever data came in and mark dirty
        if (currentClothing != null && data != null)
        {
            // Saved piece data, such as from the network, is applied after attaching so it acts on
            // the live instance.
            currentClothing.ImportClothingPieceData(data.Value);
        }
        this.DirtyClothes();
    }

    /// <summary>
    /// Sets clothing color
    /// </summary>
    /// <param name="color"></param>
    /// <param name="bSmoothTransition"></param>
    /// <param name="timeTillDefault">Time until it goes to default color. (0 means it will stay forever)</param>
    public void SetCharacterColor(Color color, bool bSmoothTransition = true, float timeTillDefault = 0)
    {
        // Color changes need a network object; before NetworkStart the call does nothing.
        if (this.networkObject == null)
        {
            return;
        }
        
        this.timeTillDefaultColor = timeTillDefault;
        
        // Starts from the colour on screen right now: with red to blue at a factor of 0.5 the new
        // start is the halfway colour, so an interrupted transition does not jump.
        previousCharacterColor = Color.Lerp(previousCharacterColor, currentCharacterColor, lerpCharacterColor);
        currentCharacterColor = color;

        lerpCharacterColor = 0;
        if (!bSmoothTransition)
        {
            if (materialProperty != null)
            {
                materialProperty.SetColor(_TintID, color);
            }
            ApplyPropertyBlock();
        }

        // Only the server broadcasts; clients reach this method from the RPC and change only their
        // own look.
        if (this.networkObject.IsServer())
        {
            this.networkObject.SendRPC(RPC_CLIENT_CHANGED_COLOR, true, RPCRecievers.All, color, bSmoothTransition);
        }

        bLerpCharacterColor = bSmoothTransition;

        if (updateCharacterColorCoroutine != null)
        {
            this.StopCoroutine(this.updateCharacterColorCoroutine);
        }

        // Restarting the coroutine drops any earlier timer, so only the newest timeTillDefault
        // counts.
        this.updateCharacterColorCoroutine = StartCoroutine(UpdateCharacterColor());
    }

    public Color GetCharacterColor()
    {
        if (this.materialProperty == null)
        {
            return Color.white;
        }
        
        // Reads the tint from the property block, which during a transition is the blended colour,
        // not the target.
        return this.materialProperty.GetColor(_TintID);
    }

    private void SetCurrentClothing(ClothingSelectionType type, ClothingPiece clothing)
    {
        switch (type)
        {
            case ClothingSelectionType.Hat:
                this.clothingHat = clothing;
                break;
            case ClothingSelectionType.Top:
                this.clothingTop = clothing;
                break;
            case ClothingSelectionType.Bottom:
                this.clothingBottom = clothing;
                break;
            case ClothingSelectionType.Outfit:
                this.clothingOutfit = clothing;
                break;
        }
    }

    private ClothingPiece GetCurrentClothing(ClothingSelectionType type)
    {
        switch (type)
        {
            case ClothingSelectionType.Hat:
                return clothingHat;
            case ClothingSelectionType.Top:
                return clothingTop;
            case ClothingSelectionType.Bottom:
                return clothingBottom;
            case ClothingSelectionType.Outfit:
                return clothingOutfit;
        }

        return null;
    }

    public ClothingPiece GetClothingTop()
    {
        return this.clothingTop;
    }
    
    public ClothingPiece GetClothingBottom()
    {
        return this.clothingBottom;
    }

    public ClothingPiece GetClothingHat()
    {
        return this.clothingHat;
    }

    public ClothingPiece GetClothingOutfit()
    {
        return this.clothingOutfit;
    }

    public List<ClothingPiece> GetAttachedClothing()
    {
        return this.attachedClothing;
    }

    public bool IsWearing(ClothingScriptableObject clothingScriptable)
    {
        return ClothingManager.IsWearing(this, clothingScriptable);
    }
    
    public bool IsWearing(ClothingPiece[] clothingPieces)
    {
        // True when every attached piece matches some entry by GUID; with nothing attached it
        // returns true. Example: a hat and top attached but only the hat listed gives false.
        List<ClothingPiece> attachedClothing = this.GetAttachedClothing();
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            bool bFound = false;
            for (int j = 0; j < clothingPieces.Length; j++)
            {
                ClothingPiece clothingPiece = clothingPieces[j];
                if (clothingPiece && clothingPiece.GetGuid() == attachedClothing[i].GetGuid())
                {
                    bFound = true;
                }
            }

            if (!bFound)
            {
                return false;
            }
        }
        
        return true;
    }

    public bool IsWearing(ClothingPiece clothingPiece)
    {
        ClothingPiece current = this.GetClothingPiece(clothingPiece.GetClothingSelectionType());
        // Also true when the slot for that piece's type is empty.
        return !current || !clothingPiece || current.GetGuid() == clothingPiece.GetGuid();
    }

    public bool IsWearingOutfit()
    {
        // Unity's implicit object-to-bool test, so a destroyed outfit counts as not worn.
        return this.clothingOutfit;
    }
    
    public ClothingPiece GetClothingPiece(ClothingSelectionType selectionType)
    {
        switch (selectionType)
        {
            case ClothingSelectionType.Hat:
                return this.clothingHat;
            case ClothingSelectionType.Top:
                return this.clothingTop;
            case ClothingSelectionType.Bottom:
                return this.clothingBottom;
            case ClothingSelectionType.Outfit:
                return this.clothingOutfit;
        }

        return null;
    }

    public PlayerClothesData GetClothesData()
    {
        // Empty slots keep the default piece data.
        PlayerClothesData clothesData = new PlayerClothesData();
        if (this.clothingHat)
        {
            clothesData.ClothingHat = this.clothingHat.ExportClothingPieceData();
        }

        if (this.clothingTop)
        {
            clothesData.ClothingTop = this.clothingTop.ExportClothingPieceData();
        }
        
        if (this.clothingBottom)
        {
            clothesData.ClothingBottom = this.clothingBottom.ExportClothingPieceData();
        }

        if (this.clothingOutfit)
        {
            clothesData.ClothingOutfit = this.clothingOutfit.ExportClothingPieceData();
        }

        return clothesData;
    }

    public void SetClothesData(PlayerClothesData clothesData)
    {
        // Every slot is replaced in turn; each call marks the clothes dirty, and the dirty
        // coroutine folds the four into one refresh.
        this.SetClothingPiece(ClothingSelectionType.Hat, ClothingManager.GetClothing(clothesData.ClothingHat.clothingPrefabGUID), clothesData.ClothingHat);
        this.SetClothingPiece(ClothingSelectionType.Top, ClothingManager.GetClothing(clothesData.ClothingTop.clothingPrefabGUID), clothesData.ClothingTop);
        this.SetClothingPiece(ClothingSelectionType.Bottom, ClothingManager.GetClothing(clothesData.ClothingBottom.clothingPrefabGUID), clothesData.ClothingBottom);
        this.SetClothingPiece(ClothingSelectionType.Outfit, ClothingManager.GetClothing(clothesData.ClothingOutfit.clothingPrefabGUID), clothesData.ClothingOutfit);
    }

    public void SetClothesData(ClothingSelectionType selectionType, ClothingPieceData clothingPieceData)
    {
        this.SetClothingPiece(selectionType, ClothingManager.GetClothing(clothingPieceData.clothingPrefabGUID), clothingPieceData);
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return this.networkObject;
    }

    public void SetAllowCustoms(object handle, bool bAllowedCustoms)
    {
        // Only the server decides; clients learn the result through the allow-customs RPC.
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        if (!bAllowedCustoms)
        {
            // Handles act as locks: while any one has switched customs off they stay off.
            if (!this.notAllowedCustomsHandles.Contains(handle))
            {
                this.notAllowedCustomsHandles.Add(handle);
            }
        }
        else
        {
            // Also clears null handles. Example: A and B switch customs off, then A switches them
            // on; B remains, so this returns and customs stay off.
            this.notAllowedCustomsHandles.RemoveAll(x => x == null || handle == x);
            if (this.notAllowedCustomsHandles.Count != 0)
            {
                return;
            }
        }

        // Skips the local update and RPC when the resulting state would not change.
        if (this.bAllowedCustoms == bAllowedCustoms)
        {
            return;
        }

        this.SetAllowCustoms_Internal(bAllowedCustoms);

        this.networkObject.SendRPC(RPC_CLIENT_SET_ALLOW_CUSTOMS, true, RPCRecievers.All, bAllowedCustoms);
    }

    private void SetAllowCustoms_Internal(bool bAllowedCustoms)
    {
        if (this.bAllowedCustoms == bAllowedCustoms)
        {
            return;
        }

        this.bAllowedCustoms = bAllowedCustoms;
        // Only pieces attached right now are updated; AttachClothing gives later pieces the
        // current flag.
        foreach (var clothingPiece in this.attachedClothing)
        {
            if (clothingPiece)
            {
                clothingPiece.SetAllowedCustom(bAllowedCustoms);
            }
        }
    }

    private void OnServerPlayerConnected(HawkConnection connection)
    {
        //We didnt create this object
        if (connection.IsHost || this.networkObject == null)
        {
            return;
        }

        // Sends the stored mask for each of the four slots, then the full clothes data, straight
        // to the new connection.
        for (byte i = 0; i < this.customMasks.Length; ++i)
        {
            this.networkObject.SendRPC(RPC_CLIENT_SET_CUSTOM_MASK, connection, i, this.customMasks[i]);
        }
        
        this.ServerCharacterClothesChanged(connection);
    }

    void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (skinnedMesh == null || skinnedMesh.rootBone == null)
        {
            return;
        }
        
        bool bUsingCutoff = gameplayCamera.IsUsingCharacterCutoff();
        float cutoff = 0;
        // With cutoff off the value stays 0, so the fade is cleared for cameras that don't use it.
        if (bUsingCutoff)
        {
            float distSqr = (skinnedMesh.rootBone.position - gameplayCamera.transform.position).sqrMagnitude;

            if (distSqr <= FadeStartSqr)
            {
                // Linear fade: 0 at 12.25 and 1 at 6.25 squared distance. Example: distSqr 9.25
                // gives 1 - 3/6 = 0.5; 11.9 gives about 0.06, which drops to 0 below.
                cutoff = 1.0f - (distSqr - FadeEndSqr) / (FadeStartSqr - FadeEndSqr);
                cutoff = Mathf.Clamp01(cutoff);
                // Values under 0.1 are treated as no cutoff at all.
                if (cutoff < 0.1f)
                {
                    cutoff = 0;
                }
            }
        }
        this.SetCurrentRenderCutOff(cutoff);
    }

    private void OnClothesChanged()
    {
        //no hat is rendered if outfit
        if (clothingOutfit)
        {
            // Outfit slot set: hat, top and bottom stay attached but are hidden, and are shown
            // again once the outfit is removed.
            if (this.clothingHat)
            {
                this.clothingHat.Hide();
            }
            
            if (this.clothingTop)
            {
                this.clothingTop.Hide();
            }
            
            if (this.clothingBottom)
            {
                this.clothingBottom.Hide();
            }
        }
        else
        {
            if (this.clothingHat)
            {
                this.clothingHat.Show();
            }
            
            if (this.clothingTop)
            {
                this.clothingTop.Show();
            }
            
            if (this.clothingBottom)
            {
                this.clothingBottom.Show();
            }
        }
        
        // Listeners hear of the change after visibility is set and before the server broadcast.
        this.onClothesChanged?.Invoke(this);
    }

    private void OnClothesModified(ClothingPiece clothingPiece)
    {
        DirtyClothes();
    }

    private void DirtyClothes()
    {
        bClothesDirty = true;
        // A refresh starts only while the object is active; otherwise the dirty flag waits for
        // OnEnable.
        if (this.dirtyClothesCoroutine == null && gameObject.activeInHierarchy)
        {
            this.dirtyClothesCoroutine = StartCoroutine(DirtyClothesUpdate());
        }
    }

    public void ClientSetCustomMask(ClothingSelectionType clothingSelectionType, byte customMask)
    {
        if (this.networkObject == null)
        {
            return;
        }

        // Only the owner or the server may ask for a mask change.
        if (!this.networkObject.IsOwner() && !this.networkObject.IsServer())
        {
            return;
        }
        
        // Sent to clients and server alike, but the receiving handler returns at once on any peer
        // that is not the server.
        this.networkObject.SendRPC(RPC_SERVER_SET_CUSTOM_MASK, RPCRecievers.AllClients | RPCRecievers.Server, (byte)clothingSelectionType, customMask);
    }

    private void ServerSetCustomMask(ClothingSelectionType clothingSelectionType, byte customMask)
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (!this.networkObject.IsServer())
        {
            return;
        }

        // The server stores the mask so it can replay it to players who connect later.
        this.customMasks[(byte)clothingSelectionType] = customMask;
        this.networkObject.SendRPC(RPC_CLIENT_SET_CUSTOM_MASK, RPCRecievers.All, (byte)clothingSelectionType, customMask);
    }

    private void ServerCharacterClothesChanged(HawkConnection target)
    {
        if (!networkObject.IsServer() || bIsNetworked == false)
        {
            return;
        }
        
        // Targeted send for a single connection: data is serialized at once with the current
        // timestep so the receiver's stamp check accepts it.
        ulong timeStep = HawkNetworkManager.DefaultInstance.GetTimestep();

        if (target != null)
        {
            networkObject.SendRPC(RPC_CLIENT_CHANGED_CLOTHES, target, timeStep, GetClothesData().SerializeNonAlloc());
        }
    }

    private void ServerCharacterClothesChanged()
    {
        if (!networkObject.IsServer() || bIsNetworked == false)
        {
            return;
        }

        ulong timeStep = HawkNetworkManager.DefaultInstance.GetTimestep();
        // Broadcast path: serialization runs on a worker thread and the callback sends the result
        // to all clients.
        GetClothesData().SerializeThread(this.serializedClothesNetworkCallback, true);
    }
    private void SerializedClothesNetworkCallback(ArraySegment<byte> data)
    {
        // The timestep is read when the data is sent, not when serialization started.
        ulong timeStep = HawkNetworkManager.DefaultInstance.GetTimestep();
        this.networkObject.SendRPC(RPC_CLIENT_CHANGED_CLOTHES, RPCRecievers.AllClients, timeStep, data);
    }

    private void ClientCharacterColorChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        //Local Call
        if (this.networkObject.IsServer())
        {
            return;
        }
        
        Color color = reader.ReadColor();
        bool bSmoothTransition = reader.ReadBoolean();
        // No time-until-default is sent, so clients keep this colour until the server sends
        // another.
        this.SetCharacterColor(color, bSmoothTransition);
    }

    private void ClientCharacterClothesChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        //do not accept from non servers
        if (!info.sender.IsHost)
        {
            return;
        }

        if (bIsNetworked == false)
        {
            return;
        }

        ulong timeStep = reader.ReadUInt64();

        // Drops stale or repeated data: after stamp 10, stamps 10 and 8 are ignored and 11 is
        // accepted.
        if (previousStamp >= timeStep)
        {
            return;
        }

        previousStamp = timeStep;
        
        PlayerClothesData clothesData = reader.ReadBytesAndSize().Deserialize<PlayerClothesData>();
        this.SetClothesData(clothesData);
    }

    private void ClientSetCustomMask(HawkNetReader reader, HawkRPCInfo info)
    {
        ClothingSelectionType clothingSelectionType = (ClothingSelectionType)reader.ReadByte();
        byte customMask = reader.ReadByte();

        int clothingTypeAsInt = (int)clothingSelectionType;

        // A slot byte outside the mask array, for example 7, is ignored.
        if (clothingTypeAsInt < 0 || clothingTypeAsInt >= this.customMasks.Length)
        {
            return;
        }

        // The mask is stored even when the slot is empty; it reaches the current piece only if one
        // is attached.
        this.customMasks[clothingTypeAsInt] = customMask;

        ClothingPiece clothingPiece = this.GetClothingPiece(clothingSelectionType);
        if (clothingPiece)
        {
            clothingPiece.SetCustomMask(customMask);
        }
    }

    private void ServerSetCustomMask(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        //Host if invalid
        if (info.sender != networkObject.GetOwner() && !info.sender.IsHost)
        {
            return;
        }
        
        ClothingSelectionType clothingSelectionType = (ClothingSelectionType)reader.ReadByte();
        byte customMask = reader.ReadByte();

        ClothingPiece clothingPiece = this.GetClothingPiece(clothingSelectionType);

        if (!clothingPiece)
        {
            return;
        }
        
        // The piece in that slot decides whether the mask is valid; invalid masks are dropped with
        // no reply.
        if (!clothingPiece.ServerValidateCustomMask(customMask))
        {
            return;
        }

        this.ServerSetCustomMask(clothingSelectionType, customMask);
    }

    private void ClientSetAllowedCustoms(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bAllowedCustoms = reader.ReadBoolean();
        // Clients take the flag as sent; the server-side handle list is not involved here.
        this.SetAllowCustoms_Internal(bAllowedCustoms);
    }

    public void SetCurrentRenderCutOff(float cutoff)
    {
        if (this.materialProperty != null)
        {
            // The same cutoff goes to the character's block and to every slot, the outfit
            // included, so body and clothes fade together.
            this.materialProperty.SetFloat(_CutoffID, cutoff);
            this.ApplyPropertyBlock();
        }

        if (this.clothingHat != null)
        {
            this.clothingHat.UpdatePropertyBlock(cutoff);
        }

        if (this.clothingTop != null)
        {
            this.clothingTop.UpdatePropertyBlock(cutoff);

        }

        if (this.clothingBottom != null)
        {
            this.clothingBottom.UpdatePropertyBlock(cutoff);

        }

        if (this.clothingOutfit != null)
        {
            this.clothingOutfit.UpdatePropertyBlock(cutoff);
        }
    }

    public Bounds GetSkinnedBounds()
    {
        // The bounds are those of the skinned mesh only, without the clothing.
        return this.skinnedMesh.bounds;
    }

    public bool IsNetworked()
    {
        return this.bIsNetworked;
    }

    public void SetIsNetworked(bool bIsNetworked)
    {
        // Affects only later clothes RPCs; nothing is sent or resent when the flag changes.
        this.bIsNetworked = bIsNetworked;
    }

    public MaterialPropertyBlock GetMaterialPropertyBlock()
    {
        // Returns the live block; changes show on the mesh after the next ApplyPropertyBlock.
        return this.materialProperty;
    }
}
