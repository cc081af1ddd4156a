/*
 * Tints a prop's renderers with one colour through a shared MaterialPropertyBlock under the
 * "_ReplaceColor" shader property, and mirrors that colour from the server to clients. Awake seeds
 * the current colour from the serialized default, and Start applies it without replicating. Each
 * later SetPrimaryColour call notifies listeners, pushes the block to every renderer and, on the
 * server, sends the colour by RPC. When the attached WorldDynamicObject reports a replacement, the
 * current colour is copied onto the replacing object's PropColour and that object is flagged as
 * replaced.
 */
using System;
using HawkNetworking;
using UnityEngine;
using Object = UnityEngine.Object;

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class PropColour : HawkNetworkSubBehaviour, ISerializationCallbackReceiver
{
    [SerializeField]
    protected Color defaultPrimaryColor = Color.white;
    /// <summary>
    /// RPC id assigned in RegisterRPCs; SetPrimaryColour sends with it, so registration must come
    /// before the server replicates a colour.
    /// </summary>
    protected byte RPC_CLIENT_SET_PRIMARY_COLOUR;
    public Action<Color> onColourChanged;
    
    [SerializeField]
    protected Renderer[] renderers;
    
    /// <summary>
    /// Current colour; reset to the serialized default both in Awake and whenever serialized data
    /// is reloaded.
    /// </summary>
    protected Color primaryColor;

    protected MaterialPropertyBlock materialProperty;
    protected WorldDynamicObject worldDynamicObject;

    /// <summary>
    /// Set on an object that took over from another; subclasses read it to skip choosing a colour
    /// of their own.
    /// </summary>
    protected bool bHasBeenReplaced = false;
    
    /// <summary>
    /// Resolved once for the class and shared by all instances.
    /// </summary>
    private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID("_ReplaceColor");

    protected virtual void Awake()
    {
        worldDynamicObject = GetComponent<WorldDynamicObject>();
        
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
        
        primaryColor = defaultPrimaryColor;
    }

    protected virtual void Start()
    {
        SetPrimaryColour(primaryColor, false);
    }
    
    public void OnBeforeSerialize(){}

    /// <summary>
    /// Keeps primaryColor in step with defaultPrimaryColor each time serialized data is loaded,
    /// including Inspector edits.
    /// </summary>
    public void OnAfterDeserialize()
    {
        primaryColor = defaultPrimaryColor;
    }
    
    /// <summary>
    /// Runs on this object when it is being replaced and hands its colour to the replacing object.
    /// </summary>
    protected virtual void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour foundNetworkBehaviour = replacementObject.GetNetworkBehaviour();

        if (foundNetworkBehaviour)
        {
            PropColour propColour = foundNetworkBehaviour.GetComponent<PropColour>();

            if (propColour)
            {
                // Replicates the colour, so if the replacement runs on the server its clients
                // receive the inherited colour too.
                propColour.SetPrimaryColour(primaryColor, true);
                propColour.bHasBeenReplaced = true;
            }
        }
    }
    
    /// <summary>
    /// Re-applies the default colour whenever a value changes in the Inspector; no RPC is sent
    /// unless a server network object exists.
    /// </summary>
    protected virtual void OnValidate()
    {
        SetPrimaryColour(defaultPrimaryColor); 
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_PRIMARY_COLOUR = networkObject.RegisterRPC(ClientSetPrimaryColour);
    }

    public virtual void SetPrimaryColour(Color color, bool bServerReplicate = true)
    {
        primaryColor = color;
        
        // Listeners are notified before the renderer check, so they follow the colour even when no
        // renderers are assigned.
        onColourChanged?.Invoke(color);
        
        if (renderers == null)
            return;

        // The block is created on first use rather than in Awake, so whichever call comes first
        // has one.
        materialProperty ??= new MaterialPropertyBlock();

        materialProperty?.SetColor(COLOR_PROPERTY_ID, color);
        
        ApplyProperty();

        // Only the server sends; a client applying a received colour passes true here but fails
        // the IsServer test, so it never echoes the colour back.
        if (networkObject != null && networkObject.IsServer() && bServerReplicate)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PRIMARY_COLOUR, true, RPCRecievers.ServerPlus, color);
        }
    }

    protected void ApplyProperty()
    {
        if (renderers == null)
            return;

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];

            if (renderer)
            {
                // Every renderer gets the same block, which replaces any block already set on that
                // renderer.
                renderer.SetPropertyBlock(materialProperty);
            }
        }
    }
    
    protected virtual void ClientSetPrimaryColour(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the colour before sending, and ServerPlus delivers the RPC to
        // the server as well, so it is ignored there.
        if (networkObject.IsServer())
        {
            return;
        }
        
        SetPrimaryColour(reader.ReadColor());
    }

    public void MarkHasBeenReplaced()
    {
        bHasBeenReplaced = true;
    }

    public Color GetDefaultPrimaryColor() => defaultPrimaryColor;
    public Color GetPrimaryColor() => primaryColor;
}
