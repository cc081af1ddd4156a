/*
 * Plays a scripted cutscene when a player interacts and every configured requirement holds. It
 * gathers the players inside a radius and starts a cutscene through the world mission manager. It
 * then optionally moves the camera, plays each animation in turn while waiting for each one to
 * finish, ends the cutscene and applies the completion variable setters. When networked, the
 * interaction goes to the host, which relays a request to all peers. Each peer plays the cutscene
 * locally, accepting the request only when the host sent it.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

public class MissionCommonComponentActionInteractAnimation : ActionInteract, IHawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC ids filled in by RegisterRPCs; the networked path in OnInteract and ServerRequest needs
    /// them registered first.
    /// </summary>
    private byte RPC_CLIENT_REQUEST;
    private byte RPC_SERVER_REQUEST;

    [SerializeField] private MissionCommonComponentRequirement[] requirements;
    [SerializeField] private MissionCommonComponentAnimation[] animations;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private bool bAllowRespawning;
    [SerializeField] private bool bAllowMovement;
    [SerializeField] private MissionCommonVarSetter[] completedVarSetters;
    [SerializeField] private PlayerControllersRadius cutsceneRadius;

    [SerializeField] private bool bIsNetworked;

    private HawkNetworkObject networkObject;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_REQUEST = networkObject.RegisterRPC(ClientRequest);
        RPC_SERVER_REQUEST = networkObject.RegisterRPC(ServerRequest);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {

    }

    protected override void OnInteract(PlayerController playerController)
    {
        // PlayCutscene checks the requirements again because the networked path reaches it through
        // ClientRequest, not through here.
        if (IsRequirementsMet())
        {
            if (!bIsNetworked)
                PlayCutscene();
            else
                networkObject.SendRPC(RPC_SERVER_REQUEST, RPCRecievers.Host);
        }
    }

    private void PlayCutscene()
    {
        if (!IsRequirementsMet())
            return;

        // If nobody is inside the radius, no cutscene starts and no completion setters run.
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
        if (controllers.Count > 0)
            StartCoroutine(Cutscene(controllers));
    }

    private IEnumerator Cutscene(List<PlayerController> controllers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, bAllowRespawning, bAllowMovement);

        if (cameraFocus)
            yield return cameraFocus.SetToCamera(controllers);

        if (animations != null)
        {
            for (int i = 0; i < animations.Length; i++)
            {
                animations[i].PlayState();
                // The coroutine waits here before the loop advances, so the lambda reads the
                // current i and the animations run strictly one after another.
                yield return new WaitUntil(() => { return !animations[i].IsAnimationPlaying(); });
            }
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        // Completion setters run only after EndCutscene and use their default save argument.
        if (completedVarSetters != null && controllers.Count > 0)
        {
            for (int i = 0; i < completedVarSetters.Length; i++)
                completedVarSetters[i].Apply();
        }
    }

    private bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                    return false;
            }
        }

        return true;
    }

    private void ServerRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!bIsNetworked)
            return;

        // The host relays the request to all peers, itself included, so every peer runs
        // PlayCutscene.
        networkObject.SendRPC(RPC_CLIENT_REQUEST, RPCRecievers.All);
    }

    private void ClientRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        // Requests whose sender is not the host are ignored, and so is every request when the
        // component is not networked.
        if (!bIsNetworked || !info.sender.IsHost)
            return;

        PlayCutscene();
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController) || !IsRequirementsMet())
            return false;

        if (animations != null)
        {
            for (int i = 0; i < animations.Length; i++)
            {
                // Entry is refused while any animation is still playing, so a running cutscene
                // cannot be started again partway through.
                if (animations[i].IsAnimationPlaying())
                    return false;
            }
        }

        return true;
    }
}
