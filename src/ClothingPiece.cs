/*
 * Skins a clothing prefab onto a character and drives its rendering and customisation state. Awake
 * records the clothing's own bones and every child transform. AttachBones swaps the renderer's
 * bones for the character's bones of the same name, parents the clothing bones under them and
 * fires onClothesReady; DeattachBones or OnDestroy undoes this and fires onClothesDestroy. The
 * primary colour and alpha cutoff live in one MaterialPropertyBlock, which ApplyProperty pushes to
 * the skinned, external and baked renderers on the flagged material slots. An 8-bit custom mask
 * can be changed locally, or by the owner or server and then sent through the CharacterCustomize;
 * subclasses report their slot type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
[ExecuteInEditMode]
[RequireComponent(typeof(GUIDComponent))]
public abstract partial class ClothingPiece : MonoBehaviour, ISerializationCallbackReceiver
{
    // Delegates
    public delegate void OnClothingCustomMaskUpdated(byte customMask);

    /// <summary>
    /// Receives the piece and the character it was attached to or detached from.
    /// </summary>
    public delegate void OnClothingState(ClothingPiece clothingPiece, CharacterCustomize characterCustomize);

    /// <summary>
    /// Receives the value passed to SetAllowedCustom.
    /// </summary>
    public delegate void OnClothingAllowedCustomChanged(bool bAllowedCustom);

    // Property Constants
    private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID(COLOR_PROPERTY);
    /// <summary>
    /// These IDs are resolved once from the constants below, so colour and cutoff writes skip the
    /// string lookup.
    /// </summary>
    private static readonly int CUTOFF_PROPERTY_ID = Shader.PropertyToID(CUTOFF_PROPERTY);

    // Property String
    private const string COLOR_PROPERTY = "_ReplaceColor";
    private const string CUTOFF_PROPERTY = "_Cutoff";

    // Hawk Event
    public HawkFuncBool<byte, byte> onServerValidateClothingCustomMask = new HawkFuncBool<byte, byte>();

    public HawkAction<ClothingPiece> onClothesModified = new HawkAction<ClothingPiece>();

    /// <summary>
    /// Receives the whole mask after each change made by SetCustomBit or SetCustomMask.
    /// </summary>
    public OnClothingCustomMaskUpdated onCustomMaskUpdated;

    public OnClothingState onClothesReady; // When character attached the clothes
    public OnClothingState onClothesDestroy; // When character detached the clothes
    public OnClothingAllowedCustomChanged onClothingAllowedCustomChanged;

    /// <summary>
    /// Optional; without it no bones are captured, AttachBones does nothing and UpdatePropertyBlock
    /// is skipped.
    /// </summary>
    [SerializeField] protected SkinnedMeshRenderer skinnedMeshRenderer;
    [SerializeField] protected Sprite iconSprite;
    /// <summary>
    /// Extra renderers that Show, Hide and ApplyProperty also update; in Show and Hide, an
    /// exception from a null array or entry is logged rather than thrown.
    /// </summary>
    [SerializeField] protected Renderer[] externalRenderers;
    [SerializeField] protected bool bIsAllowedToChangePrimaryColor = true;
    [SerializeField] protected Color defaultPrimaryColor = Color.white;
    /// <summary>
    /// Read as bit flags that choose which of material slots 0 to 3 receive the property block.
    /// </summary>
    [SerializeField] protected ClothingMaterialIndex materialPropertyIndex = ClothingMaterialIndex.Material_0;

    /// <summary>
    /// Every transform under this object, its own included, gathered in Awake so layer changes and
    /// destruction still reach bones after they are reparented onto the character.
    /// </summary>
    private List<Transform> allChildren = new List<Transform>();

    protected MaterialPropertyBlock propertyBlock;
    protected Color primaryColor = Color.white;

    /// <summary>
    /// The renderer's bones as authored; the lookup maps each name to its transform and needs
    /// unique names, since Dictionary.Add throws on a repeated name.
    /// </summary>
    private List<Transform> orignalBones = new List<Transform>();
    private Dictionary<string, Transform> orignalBonesLookUp = new Dictionary<string, Transform>();

    /// <summary>
    /// Clothing bones currently parented under character bones, kept so DeattachBones can return
    /// them.
    /// </summary>
    private List<Transform> attachedBones = new List<Transform>();

    /// <summary>
    /// Renderers registered from outside through AddBakedRenderers; ClearBakedRenderers destroys
    /// their objects.
    /// </summary>
    private List<Renderer> bakedRenderers = new List<Renderer>();
    protected GUIDComponent guidComponent;

    protected CharacterCustomize characterCustomize;

    /// <summary>
    /// Eight independent flags, bits 0 to 7.
    /// </summary>
    private byte customMask = Byte.MinValue;
    private bool bAllowedCustom;

    /// <summary>
    /// Set on destroy or quit; once true, property writes and bone detaching stop.
    /// </summary>
    private bool bHasUnityDestoryed;

    /// <summary>
    /// Pairs the ready and destroy notifications so that each fires once per attachment.
    /// </summary>
    private bool bClothingReady;
    private bool bHasSkinnedMesh;

    public virtual void Awake()
    {
        propertyBlock = new MaterialPropertyBlock();

        if (skinnedMeshRenderer)
        {
            // Seeding the block from the renderer keeps properties already set there before the
            // colour is layered on.
            skinnedMeshRenderer.GetPropertyBlock(propertyBlock);
            orignalBones.AddRange(skinnedMeshRenderer.bones);
            bHasSkinnedMesh = true;
        }

        for (int i = 0; i < orignalBones.Count; i++)
        {
            Transform bone = orignalBones[i];

            orignalBonesLookUp.Add(bone.name, bone);
        }


        // Find every unity objects as destroy callback
        gameObject.GetComponentsInChildren(true, allChildren);
    }

    protected virtual void Start()
    {
        // Applies the colour kept from deserialization, or from a SetPrimaryColor call made before
        // Awake, now that the block exists.
        SetPrimaryColor(primaryColor);
    }

    protected virtual void OnValidate()
    {
        // Each inspector edit in the editor reapplies the default colour as a preview.
        SetPrimaryColor(defaultPrimaryColor);
    }

    public virtual void Default()
    {
        SetPrimaryColor(defaultPrimaryColor);
    }

    protected virtual bool ServerValidateCustomMask(byte currentMask, byte newMask)
    {
        return true;
    }

    /// <summary>
    /// Passes only when the subclass hook and then the event both accept the change from the
    /// current mask; the event is not consulted if the hook refuses.
    /// </summary>
    public bool ServerValidateCustomMask(byte newMask)
    {
        if (!ServerValidateCustomMask(customMask, newMask))
        {
            return false;
        }

        return onServerValidateClothingCustomMask.Invoke(customMask, newMask);
    }

    void OnClothingReady(CharacterCustomize characterCustomize)
    {
        // A second ready call without a destroy in between only logs a warning.
        if (!bClothingReady)
        {
            bClothingReady = true;
            onClothesReady?.Invoke(this, characterCustomize);
        }
        else
        {
            Debug.LogWarning("You must call clothing destroy before using clothing ready again");
        }
    }

    void OnClothingDestroy(CharacterCustomize characterCustomize)
    {
        // A destroy call without a prior ready call only logs a warning.
        if (bClothingReady)
        {
            bClothingReady = false;

            onClothesDestroy?.Invoke(this, characterCustomize);
        }
        else
        {
            Debug.LogWarning("You must call clothing ready before using clothing destroy again");
        }
    }

    /// <summary>
    /// Does nothing without a bone map or a skinned renderer. Each clothing bone whose name is in
    /// bonesMap has its renderer slot taken by the character bone and is itself parented under that
    /// bone at zero offset; unmatched bones keep their own transforms. Example: clothing bones
    /// Hips, Spine and Cape with a map holding Hips and Spine gives the slots [character Hips,
    /// character Spine, Cape].
    /// </summary>
    public void AttachBones(CharacterCustomize characterCustomize, int layer, Transform rootBone,
        Dictionary<string, Transform> bonesMap)
    {
        if (bonesMap == null || !skinnedMeshRenderer)
        {
            return;
        }

        this.characterCustomize = characterCustomize;

        SetLayer(layer);

        // Works on a copy so that orignalBones keeps the authored bones for later attachments.
        Transform[] bonesArray = orignalBones.ToArray();

        try
        {
            for (int index = 0; index < bonesArray.Length; index++)
            {
                String boneName = bonesArray[index].name;

                if (orignalBonesLookUp.TryGetValue(boneName, out Transform oriBoneInfo) &&
                    bonesMap.TryGetValue(boneName, out Transform characterBone))
                {
                    // Records the clothing bone before its slot is overwritten.
                    attachedBones.Add(bonesArray[index]);

                    bonesArray[index] = characterBone;

                    oriBoneInfo.parent = bonesArray[index];
                    oriBoneInfo.localPosition = Vector3.zero;
                    oriBoneInfo.localRotation = Quaternion.identity;
                }
            }
        }
        catch (Exception e)
        {
            // An exception partway leaves the bones replaced up to that point, and the renderer
            // still receives the array below.
            Debug.LogError(gameObject.name + " Something went wrong " + e, gameObject);
        }

        skinnedMeshRenderer.gameObject.layer = layer;
        skinnedMeshRenderer.rootBone = rootBone;
        skinnedMeshRenderer.bones = bonesArray;

        // Ready fires only when a character was given; with none the bones are still rebound.
        if (characterCustomize)
        {
            OnClothingReady(characterCustomize);
        }
    }

    /// <summary>
    /// Returns each attached clothing bone to this object's transform, then reports destroy;
    /// skipped once Unity has destroyed the object, since those transforms may already be gone.
    /// </summary>
    public void DeattachBones()
    {
        if (bHasUnityDestoryed)
        {
            return;
        }

        int count = attachedBones.Count;
        for (int i = 0; i < count; i++)
        {
            attachedBones[i].parent = transform;
        }

        attachedBones.Clear();

        // A plain C# null test rather than Unity's overloaded one, so a destroyed but still
        // referenced CharacterCustomize still gets the callback.
        if (!(characterCustomize is null))
        {
            OnClothingDestroy(characterCustomize);
        }
    }

    public void Show()
    {
        try
        {
            if (skinnedMeshRenderer)
            {
                skinnedMeshRenderer.enabled = true;
            }

            for (int nI = 0; nI < externalRenderers.Length; ++nI)
            {
                externalRenderers[nI].enabled = true;
            }
        }
        catch (Exception exception)
        {
            Debug.LogError(exception);
        }
    }

    public void Hide()
    {
        try
        {
            if (skinnedMeshRenderer)
            {
                skinnedMeshRenderer.enabled = false;
            }

            for (int nI = 0; nI < externalRenderers.Length; ++nI)
            {
                externalRenderers[nI].enabled = false;
            }
        }
        catch (Exception exception)
        {
            Debug.LogError(exception);
        }
    }

    public void ApplyProperty()
    {
        try
        {
            // The skinned renderer is targeted only when it supplied bones in Awake.
            if (orignalBones.Count > 0)
            {
                ApplyProperty(skinnedMeshRenderer);
            }

            if (externalRenderers != null)
            {
                foreach (var externalRenderer in externalRenderers)
                {
                    ApplyProperty(externalRenderer);
                }
            }

            if (bakedRenderers != null)
            {
                foreach (var bakedRenderer in bakedRenderers)
                {
                    ApplyProperty(bakedRenderer);
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogError(exception, gameObject);
        }
    }

    /// <summary>
    /// Skipped for a null renderer and after destruction. Example: with Material_0 and Material_2
    /// set, the same block goes to slots 0 and 2 only.
    /// </summary>
    private void ApplyProperty(Renderer renderer)
    {
        if (!(renderer is null) && !IsDestroyed())
        {
            if ((materialPropertyIndex & ClothingMaterialIndex.Material_0) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 0);
            }

            if ((materialPropertyIndex & ClothingMaterialIndex.Material_1) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 1);
            }


            if ((materialPropertyIndex & ClothingMaterialIndex.Material_2) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 2);
            }


            if ((materialPropertyIndex & ClothingMaterialIndex.Material_3) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 3);
            }
        }
    }


    /// <summary>
    /// Returns the ClothingPiece already on the mod object; otherwise adds the Hat, Top or Bottom
    /// subclass that matches the mod's type and copies its GUID and inspector settings across.
    /// </summary>
    public static ClothingPiece Mod_ConvertPrefab(ModWobblyLife.ModClothingPiece modClothing)
    {
        ClothingPiece piece = modClothing.GetComponent<ClothingPiece>();

        if (!piece)
        {
            switch (modClothing.GetClothingSelectionType())
            {
                case ModWobblyLife.ModClothingSelectionType.Hat:
                    piece = modClothing.gameObject.AddComponent<ClothingHat>();
                    break;
                case ModWobblyLife.ModClothingSelectionType.Top:
                    piece = modClothing.gameObject.AddComponent<ClothingTop>();
                    break;
                case ModWobblyLife.ModClothingSelectionType.Bottom:
                    piece = modClothing.gameObject.AddComponent<ClothingBottom>();
                    break;
            }


            // GUID Conversion
            ModWobblyLife.ModGUIDComponent modGUIDComponent = modClothing.GetComponent<ModWobblyLife.ModGUIDComponent>();
            GUIDComponent guidComponent = piece.GetComponent<GUIDComponent>();

            // When both components exist, the mod's GUID is copied so the converted piece keeps
            // the same identity.
            if (modGUIDComponent && guidComponent)
            {
                guidComponent.SetGUID(modGUIDComponent.GetGUID());
            }

            // Stats initialize
            piece.skinnedMeshRenderer = modClothing.GetSkinnedMeshRenderer();
            piece.iconSprite = modClothing.GetIconSprite();
            piece.materialPropertyIndex = (ClothingMaterialIndex)modClothing.GetMaterialPropertyIndex();
            piece.bIsAllowedToChangePrimaryColor = modClothing.IsAllowedToChangePrimaryColor();
            piece.defaultPrimaryColor = modClothing.GetDefaultPrimaryColor();
        }

        return piece;
    }

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        // Each load resets the runtime colour to the default, which Start then applies.
        primaryColor = defaultPrimaryColor;
    }

    /// <summary>
    /// Skipped outside play mode. Marks the piece destroyed first, so later ApplyProperty and
    /// DeattachBones calls stop, then fires destroy if attached, then destroys every gathered
    /// child, including bones now parented under the character that would not otherwise go with
    /// this object.
    /// </summary>
    private void OnDestroy()
    {
        // Avoid unnecessary update when game has quit
        if (!Application.isPlaying)
        {
            return;
        }

        bHasUnityDestoryed = true;

        if (characterCustomize)
        {
            OnClothingDestroy(characterCustomize);
        }

        foreach (Transform child in allChildren)
        {
            if (child)
            {
                Destroy(child.gameObject);
            }
        }
    }

    private void OnApplicationQuit()
    {
        // Also marked on quit, so bone detaching and property writes stop during shutdown.
        bHasUnityDestoryed = true;
    }

    protected virtual void OnCustomizeMaskChanged(byte customizeMask)
    {
        onCustomMaskUpdated?.Invoke(customizeMask);
    }

    public ClothingPieceData ExportClothingPieceData()
    {
        // A prefab asset has no valid scene, so it exports its default colour; a scene instance
        // exports its current colour.
        return new ClothingPieceData
        {
            clothingPrefabGUID = GetGuid(),
            clothingPrimaryColor = gameObject.scene.IsValid() ? primaryColor : defaultPrimaryColor
        };
    }

    public void ImportClothingPieceData(ClothingPieceData message)
    {
        SetPrimaryColor(message.clothingPrimaryColor);
    }

    /// <summary>
    /// Only the network owner or the server may change bits; other callers and unattached pieces
    /// return silently. Example: bit 3 on mask 0b0001 gives flag 0b1000 and mask 0b1001, which goes
    /// to listeners and is then sent through the character with this piece's slot type. A bit
    /// outside 0 to 7 logs an error.
    /// </summary>
    public void SetCustomBit(int bit, bool bOn)
    {
        if (!characterCustomize ||
            characterCustomize.GetNetworkObject() == null ||
            (!characterCustomize.GetNetworkObject().IsOwner() && !characterCustomize.GetNetworkObject().IsServer()))
        {
            return;
        }

        if (bit >= 0b00 && bit <= 0b111)
        {
            // An unchanged bit sends nothing.
            if (GetCustomBit(bit) == bOn)
            {
                return;
            }

            byte flag = (byte)(0b1 << bit);

            if (bOn)
            {
                customMask |= flag;
            }
            else
            {
                // ~flag widens to int, so the cast back to byte is needed.
                customMask &= (byte)~flag;
            }

            OnCustomizeMaskChanged(customMask);
            characterCustomize.ClientSetCustomMask(GetClothingSelectionType(), customMask);
        }
        else
        {
            Debug.LogError("Customize Bit should be no smaller than 0 to 7");
        }
    }


    /// <summary>
    /// Tests a bit on any given mask; a bit outside 0 to 7 logs an error and reads as false.
    /// </summary>
    public bool GetCustomBit(byte customMask, int bit)
    {
        if (bit >= 0b00 && bit <= 0b111)
        {
            byte flag = (byte)(0b1 << bit);
            return (customMask & flag) != 0;
        }


        Debug.LogError("Customize Bit should be no smaller than 0 to 31");
        return false;
    }

    public bool GetCustomBit(int bit)
    {
        return GetCustomBit(customMask, bit);
    }

    /// <summary>
    /// Sets the whole mask locally, with no ownership check or network send, and notifies listeners
    /// only when it differs.
    /// </summary>
    public void SetCustomMask(byte customMask)
    {
        if (this.customMask == customMask)
        {
            return;
        }

        this.customMask = customMask;
        OnCustomizeMaskChanged(customMask);
    }

    public void SetLayer(int layer)
    {
        if (skinnedMeshRenderer)
        {
            skinnedMeshRenderer.gameObject.layer = layer;
        }

        // Entries already destroyed are skipped.
        for (int i = 0; i < allChildren.Count; i++)
        {
            if (allChildren[i])
            {
                allChildren[i].gameObject.layer = layer;
            }
        }
    }

    public byte GetCustomMask()
    {
        return customMask;
    }

    public SkinnedMeshRenderer GetSkinnedMeshRenderer()
    {
        return skinnedMeshRenderer;
    }

    public bool IsDestroyed()
    {
        return bHasUnityDestoryed;
    }

    public CharacterCustomize GetCharacterCustomize()
    {
        return characterCustomize;
    }

    /// <summary>
    /// Destroys the GameObject of each baked renderer that still exists, then forgets all of them.
    /// </summary>
    public void ClearBakedRenderers()
    {
        for (int i = 0; i < bakedRenderers.Count; i++)
        {
            if (bakedRenderers[i])
            {
                Destroy(bakedRenderers[i].gameObject);
            }
        }

        bakedRenderers.Clear();
    }

    public void AddBakedRenderers(Renderer renderer)
    {
        bakedRenderers.Add(renderer);
    }

    public bool HasBakedRenderers()
    {
        return bakedRenderers.Count > 0;
    }

    public void RndPrimaryColor()
    {
        // Random hue at full saturation; the brightness is drawn between 0.7 and the default
        // colour's alpha, and alpha stays 1.
        SetPrimaryColor(UnityEngine.Random.ColorHSV(0, 1, 1, 1, 0.7f, defaultPrimaryColor.a));
    }

    /// <summary>
    /// Refreshes the block from the skinned renderer, sets the cutoff and current colour, then
    /// pushes it to every renderer; does nothing without a skinned renderer or before Awake.
    /// </summary>
    public void UpdatePropertyBlock(float cutoff)
    {
        if (bHasSkinnedMesh && propertyBlock != null)
        {
            skinnedMeshRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(CUTOFF_PROPERTY_ID, cutoff);
            propertyBlock.SetColor(COLOR_PROPERTY_ID, primaryColor);

            ApplyProperty();
        }
    }

    /// <summary>
    /// Before Awake (in the editor) only the colour is stored; Start applies it.
    /// </summary>
    public void SetPrimaryColor(Color color)
    {
        primaryColor = color;

        if (propertyBlock != null)
        {
            propertyBlock.SetColor(COLOR_PROPERTY_ID, color);
            ApplyProperty();
        }
    }

    public Color GetPrimaryColor()
    {
        return primaryColor;
    }

    /// <summary>
    /// The base returns None; each subclass returns its slot, which SetCustomBit sends along with
    /// the mask.
    /// </summary>
    public virtual ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.None;
    }

    /// <summary>
    /// Raises the event on every call, even when the value is unchanged.
    /// </summary>
    public void SetAllowedCustom(bool bAllowedCustom)
    {
        this.bAllowedCustom = bAllowedCustom;
        onClothingAllowedCustomChanged?.Invoke(bAllowedCustom);
    }

    public bool IsAllowedCustom()
    {
        return bAllowedCustom;
    }

    public Sprite GetIconSprite()
    {
        return iconSprite;
    }

    public bool IsAllowedToChangePrimaryColor()
    {
        return bIsAllowedToChangePrimaryColor;
    }

    public MaterialPropertyBlock GetPropertyBlock()
    {
        return propertyBlock;
    }

    /// <summary>
    /// Finds the component lazily and caches it; returns Guid.Empty when there is none.
    /// </summary>
    public Guid GetGuid()
    {
        // Editor may not call awake
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Uses the same lazy lookup; returns null when there is no component.
    /// </summary>
    public string GetGUIDString()
    {
        // Editor may not call awake
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        if (guidComponent)
        {
            return guidComponent.GetGUIDString();
        }

        return null;
    }
}

/// <summary>
/// Clothing piece that reports the Top slot; all other behaviour comes from the base.
/// </summary>
public class ClothingTop : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Top;
    }
}
