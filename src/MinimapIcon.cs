/*
 * Marks a world object for the minimap. It holds the sprite, category, scale, per-player
 * visibility and clamp bitmasks, and per-player scale offsets. It packs these into a
 * MinimapIconData snapshot when the renderer it registers with in OnEnable asks for it. Setters
 * mark the snapshot dirty. GetMinimapIconData rebuilds it when dirty, when always-dirty is set, or
 * when the icon transform has changed, and a baked icon that is clean returns the snapshot without
 * checking its transform. Per-player masks come from PlayerVisibilityRenderer.GetPlayerMask; they
 * are combined with OR to show or clamp and with AND-NOT to hide or unclamp.
 */
using UnityEngine;
using Rewired;

public class MinimapIcon : MonoBehaviour
{
    [SerializeField]
    protected Sprite iconSprite;
    [SerializeField]
    protected MinimapCategory minimapCategory;
    [SerializeField]
    protected bool bClampToMinimap;
    [SerializeField]
    protected bool bUseCameraRotation = true;
    [SerializeField]
    protected float iconScale = 1.0f;
    [SerializeField]
    protected Transform overrideIconTransform;
    [SerializeField, HawkReadOnly]
    protected bool bBaked;
    [SerializeField]
    protected MinimapIconMapInfoData infoData;
    [SerializeField]
    protected int orderid;

    /// <summary>
    /// Holds the sprite's rectangle as a fraction of its texture: x and y are the offset, and z and
    /// w are the width and height.
    /// </summary>
    Vector4 spriteUV;
    PlayerVisibility visibility = PlayerVisibility.All;
    /// <summary>
    /// A cached snapshot returned by GetMinimapIconData and refreshed only when that method finds a
    /// reason to.
    /// </summary>
    MinimapIconData threadData;
    bool bAlwaysDirty;
    bool bGlobalVisible = true;

    /// <summary>
    /// This starts true so that the first GetMinimapIconData call builds the snapshot.
    /// </summary>
    bool bDataDirty = true;

    float defaultIconScale;
    bool bOverrideCategoryVisiblity;
    /// <summary>
    /// A per-player bitmask; Awake sets it to All only when bClampToMinimap is set in the
    /// inspector.
    /// </summary>
    PlayerVisibility clampedMinimap;

    float[] playerScaleOffsets;
    MinimapIconMapInfo overrideInfo;

    protected virtual void Awake()
    {
        // Captures the inspector scale so that SetIconScaleToDefault can restore it after runtime
        // changes.
        defaultIconScale = iconScale;

        if (bClampToMinimap)
        {
            clampedMinimap = PlayerVisibility.All;
        }

        if (!overrideIconTransform)
        {
            overrideIconTransform = transform;
        }

        // Holds one entry per Rewired player, each starting at 1.0.
        playerScaleOffsets = new float[ReInput.players.allPlayerCount];
        for(int i = 0; i < playerScaleOffsets.Length; i++)
        {
            playerScaleOffsets[i] = 1.0f;
        }

        SetIcon(iconSprite, minimapCategory);
    }

    protected virtual void Start()
    {

    }

    protected virtual void OnEnable()
    {
        if(MinimapIconRenderer.Instance)
        {
            MinimapIconRenderer.Instance.AssignIcon(this);
        }
    }

    protected virtual void OnDisable()
    {
        if(MinimapIconRenderer.InstanceExists)
        {
            MinimapIconRenderer.Instance.UnassignIcon(this);
        }
    }

    void OnValidate()
    {
        // Routing inspector edits through SetIconScale marks the snapshot dirty.
        SetIconScale(iconScale);
    }

    public void SetGlobalVisible(bool bGlobalVisible)
    {
        this.bGlobalVisible = bGlobalVisible;
        bDataDirty = true;
    }

    public void ShowAll()
    {
        visibility = PlayerVisibility.All;
        bDataDirty = true;
    }

    public void HideAll()
    {
        visibility = PlayerVisibility.None;
        bDataDirty = true;
    }

    public void SetPlayerIconScaleOffset(int localid, float scale)
    {
        // localid indexes the array sized in Awake; this setter does not mark the snapshot dirty.
        playerScaleOffsets[localid] = scale;
    }

    public void SetPlayerIconScaleOffset(PlayerController playerController, float scale)
    {
        int localPlayerid = playerController.GetLocalPlayerid();
        SetPlayerIconScaleOffset(localPlayerid, scale);
    }

    public void ResetPlayerIconScaleOffset(int localid)
    {
        SetPlayerIconScaleOffset(localid, 1.0f);
    }

    public void ResetPlayerIconScaleOffset(PlayerController playerController)
    {
        SetPlayerIconScaleOffset(playerController, 1.0f);
    }

    public void Show(PlayerController playerController)
    {
        PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // OR adds this player's bits and leaves other players' bits untouched.
        visibility |= playerMask;
        bDataDirty = true;
    }

    public void Hide(PlayerController playerController)
    {
        PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // AND with the inverted mask clears only this player's bits.
        visibility &= ~playerMask;
        bDataDirty = true;
    }

    public bool IsGlobalVisible()
    {
        return bGlobalVisible;
    }

    public bool IsVisible(PlayerController playerController)
    {
        PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // This is true if any of the player's bits overlap the visibility mask.
        return (visibility & playerMask) != 0;
    }

    public PlayerVisibility GetPlayerVisibility()
    {
        return visibility;
    }

    public Sprite GetIconSprite()
    {
        return iconSprite;
    }

    public Vector4 GetIconSpriteUV()
    {
        return spriteUV;
    }

    public MinimapCategory GetMinimapCategory()
    {
        return minimapCategory;
    }

    public PlayerVisibility GetClampToMinimap()
    {
        return clampedMinimap;
    }

    public Transform GetIconTransform()
    {
        return overrideIconTransform;
    }

    public virtual MinimapIconData GetMinimapIconData()
    {
        // A baked icon whose data is clean skips reading its transform entirely, so moving it has
        // no effect until some setter marks it dirty.
        if(bBaked && !bDataDirty)
        {
            return threadData;
        }

        Transform iconTransform = GetIconTransform();
        if (iconTransform)
        {
            if (bDataDirty || bAlwaysDirty || iconTransform.hasChanged)
            {
                // Clearing hasChanged lets the next movement be detected, and any other code
                // reading the same transform flag also sees it cleared.
                iconTransform.hasChanged = false;
                bDataDirty = false;
                threadData.position = iconTransform.position;
                threadData.yRotation = iconTransform.eulerAngles.y;
                threadData.spriteUV = GetIconSpriteUV();
                threadData.playerVisibility = GetPlayerVisibility();
                threadData.category = GetMinimapCategory();
                threadData.clampedMinimap = GetClampToMinimap();
                threadData.bUsingCameraRotation = IsUsingCameraRotation();
                threadData.iconScale = GetIconScale();
                threadData.bOverrideCategoryVisiblity = IsOverrideCategoryVisibility();
                // The array itself is assigned here, not its individual values.
                threadData.playerScaleOffsets = playerScaleOffsets;
                threadData.orderid = orderid;
                threadData.bGlobalVisible = bGlobalVisible;
            }
        }

        return threadData;
    }

    public Vector3 GetIconPosition()
    {
        return threadData.position;
    }

    public void SetAlwaysDirty(bool bAlwaysDirty)
    {
        this.bAlwaysDirty = bAlwaysDirty;
    }

    public bool IsOverrideCategoryVisibility()
    {
        return bOverrideCategoryVisiblity;
    }

    public void SetOverrideCategoryVisiblity(bool bOverrideCategoryVisiblity)
    {
        this.bOverrideCategoryVisiblity = bOverrideCategoryVisiblity;
        bDataDirty = true;
    }

    public float GetIconScale()
    {
        return iconScale;
    }

    public void SetIconScaleToRadius(float radius)
    {
        // Scale equals radius divided by 15: a radius of 15 gives 1.0, and a radius of 30 gives
        // 2.0.
        SetIconScale(1.0f / 30.0f * radius * 2.0f);
    }

    public void SetIconScale(float iconScale)
    {
        this.iconScale = iconScale;
        bDataDirty = true;
    }

    public void SetBaked(bool bBaked)
    {
        // This does not mark the snapshot dirty, so a clean snapshot stays in use until another
        // setter runs.
        this.bBaked = bBaked;
    }

    public void SetOrderid(int orderid)
    {
        this.orderid = orderid;
        bDataDirty = true;
    }

    public void SetIconScaleToDefault()
    {
        SetIconScale(defaultIconScale);
    }

    public void SetIconTransform(Transform iconTransform)
    {
        // This does not mark the snapshot dirty; the snapshot picks up the new transform only once
        // it is rebuilt for another reason.
        overrideIconTransform = iconTransform;
    }

    public void SetIcon(Sprite iconSprite, MinimapCategory minimapCategory)
    {
        this.iconSprite = iconSprite;
        this.minimapCategory = minimapCategory;

        // A null sprite leaves the previous UVs in place.
        if (iconSprite)
        {
            var rect = iconSprite.rect;
            // For example, a 32×32 sprite at (64, 0) in a 256×128 texture gives UV (0.25, 0,
            // 0.125, 0.25).
            rect.x /= iconSprite.texture.width;
            rect.width /= iconSprite.texture.width;
            rect.y /= iconSprite.texture.height;
            rect.height /= iconSprite.texture.height;

            spriteUV.x = rect.x;
            spriteUV.y = rect.y;
            spriteUV.z = rect.width;
            spriteUV.w = rect.height;
        }

        bDataDirty = true;
    }

    public virtual void SetVisibility(PlayerVisibility visibility)
    {
        this.visibility = visibility;
        bDataDirty = true;
    }

    public virtual bool IsVisibleToSomeone()
    {
        return visibility != PlayerVisibility.None;
    }

    public void SetClampToMinimap(bool bClampToMinimap, PlayerController playerController)
    {
        PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        if (bClampToMinimap)
        {
            // Only this player's clamp bit changes, while the bool field bClampToMinimap is left
            // as it was.
            clampedMinimap |= playerMask;
        }
        else
        {
            clampedMinimap &= ~playerMask;
        }
        bDataDirty = true;
    }

    public void SetOverrideInfoData(MinimapIconMapInfo overrideInfo)
    {
        this.overrideInfo = overrideInfo;
    }

    public void SetInfoData(MinimapIconMapInfoData infoData)
    {
        this.infoData = infoData;
    }

    public MinimapIconMapInfo GetInfoData()
    {
        // An override set through SetOverrideInfoData takes priority over the serialized infoData
        // asset.
        if (overrideInfo != null)
            return overrideInfo;
        else if (infoData != null)
            return infoData.GetInfoData();

        return null;
    }

    public void SetClampToMinimap(bool bClampToMinimap)
    {
        // Unlike the per-player overload, this overwrites the whole clamp mask for every player.
        this.bClampToMinimap = bClampToMinimap;
        if (bClampToMinimap)
        {
            clampedMinimap = PlayerVisibility.All;
        }
        else
        {
            clampedMinimap = PlayerVisibility.None;
        }
        bDataDirty = true;
    }

    public void SetUseCameraRotation(bool bUseCameraRotation)
    {
        this.bUseCameraRotation = bUseCameraRotation;
        bDataDirty = true;
    }

    public bool IsUsingCameraRotation()
    {
        return bUseCameraRotation;
    }
}
