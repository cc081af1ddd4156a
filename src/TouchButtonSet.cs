/*
 * A touch button with an on/off state. On the server, a press picks a target value, flipped when
 * bToggleWhenPressed is set and kept otherwise. It pushes that value to every IWobblySetBool on
 * objects registered under wobblySetBoolGUID, then applies it here. SetOn swaps the material, may
 * play a sound, broadcasts from the server, raises events, and can disable pressing while off.
 * NetworkPost applies the serialized initial state silently if nothing set it earlier.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class TouchButtonSetEvent : UnityEvent<bool> { }

[DisallowMultipleComponent]
public class TouchButtonSet : TouchInteractButton, IWobblySetBool
{
    private byte RPC_CLIENT_SET_BOOL;

    /// <summary>
    /// Serialized initial state, then the current state.
    /// </summary>
    [SerializeField]
    private bool bOn = true;
    [SerializeField]
    private string wobblySetBoolGUID;

    [SerializeField]
    public TouchButtonSetEvent onButtonSetChanged;
    [SerializeField]
    public TouchButtonSetEvent onButtonOnOffChanged;

    [SerializeField]
    protected bool bToggleWhenPressed = true;
    [SerializeField]
    protected bool bAllowPlayersToPressWhenOff = true;

    [SerializeField]
    private MeshRenderer buttonRenderer;
    [SerializeField]
    private Material onMaterial;
    [SerializeField]
    private Material offMaterial;
    [EventRef]
    [SerializeField]
    private string onSound;
    [EventRef]
    [SerializeField]
    private string offSound;

    /// <summary>
    /// Lets the first SetOn run even when the value matches bOn, and tells NetworkPost whether a
    /// state was already applied, for example by RPC.
    /// </summary>
    bool bAlreadySet;
    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_BOOL = networkObject.RegisterRPC(ClientSetBool);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (!bAlreadySet)
        {
            // No sounds and no sync, since each peer applies its own serialized value.
            SetOn(bOn, false, false);
        }
    }

    public override void ButtonPressed()
    {
        base.ButtonPressed();

        // Only the server drives targets; clients see the outcome through the RPC.
        if (!UnitySingleton<GUIDComponentManager>.Instance || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        var boolTo = bOn;
        if (bToggleWhenPressed)
        {
            // Example: bOn true in toggle mode sends false to targets and to this button; in set
            // mode true is reasserted.
            boolTo = !bOn;
        }

        if (System.Guid.TryParse(wobblySetBoolGUID, out System.Guid toggleGuid))
        {
            foreach (var toggleComponent in UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(toggleGuid))
            {
                foreach (var toggle in toggleComponent.GetComponents<IWobblySetBool>())
                {
                    toggle.Set(boolTo);
                }
            }
        }
        
        // In set mode the value is unchanged, so SetOn returns early; onButtonSetChanged is
        // therefore raised below.
        SetOn(boolTo, true);

        if (!bToggleWhenPressed)
        {
            onButtonSetChanged?.Invoke(boolTo);
        }
    }

    void ClientSetBool(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var bIsOn = reader.ReadBoolean();
        SetOn(bIsOn);
    }

    public void SetOn(bool bOn, bool bPlaySounds = true, bool bSyncNetwork = true)
    {
        if (this.bOn == bOn && bAlreadySet)
        {
            return;
        }
        this.bOn = bOn;
        bAlreadySet = true;

        SetOn_Renderer(bOn, bPlaySounds);

        // Clients calling SetOn change only their own state; only the server broadcasts.
        if (networkObject != null && networkObject.IsServer() && bSyncNetwork)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_BOOL, true, RPCRecievers.All, bOn);
        }

        // In toggle mode every real change raises this, whether it comes from a press, RPC, Set or
        // Toggle.
        if (bToggleWhenPressed)
        {
            onButtonSetChanged?.Invoke(bOn);
        }

        // Off disables pressing only when bAllowPlayersToPressWhenOff is false; every other case
        // re-enables the button.
        if (!bAllowPlayersToPressWhenOff && !bOn)
        {
            SetButtonEnabled(false);
        }
        else
        {
            SetButtonEnabled(true);
        }
    }

    void SetOn_Renderer(bool bOn, bool bPlaySounds)
    {
        if (buttonRenderer)
        {
            var mat = bOn ? onMaterial : offMaterial;
            // Material-change event and sound fire only on an actual material change, and never
            // without a renderer.
            if (mat != buttonRenderer.sharedMaterial)
            {
                buttonRenderer.sharedMaterial = mat;
                onButtonOnOffChanged?.Invoke(bOn);
                if (bPlaySounds)
                {
                    if (bOn)
                    {
                        if (!string.IsNullOrEmpty(onSound))
                        {
                            RuntimeManager.PlayOneShot(onSound, transform.position);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(offSound))
                        {
                            RuntimeManager.PlayOneShot(offSound, transform.position);
                        }
                    }
                }
            }
        }
    }

    public void Set(bool bValue)
    {
        SetOn(bValue);
    }

    public override void SetButtonEnabled(bool bButtonEnabled)
    {
        base.SetButtonEnabled(bButtonEnabled);
    }

    public void Toggle()
    {
        SetOn(!bOn);
    }

    public bool IsOn()
    {
        return bOn;
    }
}
