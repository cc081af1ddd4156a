/*
 * Lets a hat interaction switch a pillar on, which drives the linked hover platform through the
 * pillar's Animator, and switches it off after a delay. The server subscribes to the
 * AncientTrialHatInteractor, allows activation only while the platform exists and is not
 * animating, and mirrors the on state to the other peers by RPC. Animation events on the pillar
 * call SetHovering on the platform, which acts only on the server.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(AncientTrialHatInteractor))]
[RequireComponent(typeof(Animator))]
public class AncientTrialHoverPlatformBeamPillar : HawkNetworkBehaviour
{
    [SerializeField]
    private string hoverPlatformGUIDStr;
    [SerializeField]
    private float turnOffTime = 5f;
    private byte RPC_CLIENT_SET_ON;
    private bool bOn;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            var interactor = GetComponent<AncientTrialHatInteractor>();
            interactor.onServerActivated += OnServerActivated;
            interactor.isAllowedToActivate.AddCallback(IsAllowedToActivate);
        }
    }

    /// <summary>
    /// The off timer covers the platform's rise plus turnOffTime: with a 3 s rise and a turnOffTime
    /// of 5, the pillar turns off 8 s after activation. No timer is scheduled when no platform is
    /// found.
    /// </summary>
    private void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        SetOn(true);
        
        AncientTrialHoverPlatform platform = GetHoverPlatform();
        if (platform)
        {
            float riseDuration = platform.GetRiseDuration();
            StartCoroutine(TurnOff());
            IEnumerator TurnOff()
            {
                yield return new WaitForSeconds(turnOffTime + riseDuration);
                SetOn(false);
            }
        }
    }

    private bool IsAllowedToActivate(AncientTrialHatInteractor interactor)
    {
        AncientTrialHoverPlatform platform = GetHoverPlatform();
        if (platform && !platform.IsAnimating())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks up the platform on every call through the first GUIDComponent for
    /// hoverPlatformGUIDStr. Returns null if the string does not parse or no component is found.
    /// </summary>
    private AncientTrialHoverPlatform GetHoverPlatform()
    {
        if (Guid.TryParse(hoverPlatformGUIDStr, out Guid missionGUID))
        {
            GUIDComponent comp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(missionGUID);
            if (comp)
            {
                return comp.GetComponent<AncientTrialHoverPlatform>();
            }
        }

        return null;
    }

    public void AnimationEvent_SetHoveringOn_On()
    {
        AnimationEvent_SetHoveringOn(true);
    }
    
    public void AnimationEvent_SetHoveringOn_Off()
    {
        AnimationEvent_SetHoveringOn(false);
    }
    
    public void AnimationEvent_SetHoveringOn(bool bOn)
    {
        AncientTrialHoverPlatform platform = GetHoverPlatform();
        if (platform)
        {
            platform.SetHovering(bOn);
        }
    }

    /// <summary>
    /// Only the server changes the state, and an unchanged value sends nothing. The other peers get
    /// the RPC while the server applies the value itself.
    /// </summary>
    private void SetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bOn == bOn)
        {
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.Others, bOn);
        SetOn_Internal(bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bOn", bOn);
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // Keeps the server from reapplying a value that it set itself.
        if (networkObject.IsServer())
        {
            return;
        }

        bool bOn = reader.ReadBoolean();
        SetOn_Internal(bOn);
    }
}
